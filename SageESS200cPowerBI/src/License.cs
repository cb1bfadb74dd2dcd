/*
 * Pairs a license type description with its licensed user count.
 */
namespace Sage.ES.S200c.PowerBI
{
    public class License
    {
        public string Type { get; set; }
        public int Users { get; set; }
    }
}
