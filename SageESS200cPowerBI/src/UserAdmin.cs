/*
 * Carries the admin email as Name and its credential as Key.
 */
namespace Sage.ES.S200c.PowerBI
{
    public class UserAdmin
    {
        public string Name { get; set; }
        public string Key { get; set; }
    }
}
