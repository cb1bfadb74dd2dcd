/*
 * Pairs an application license code with its description.
 */
namespace Sage.ES.S200c.PowerBI
{
    class PowerIDLicense
    {
        public string Code { get; set; }
        public string Descripcion { get; set; }
    }
}
