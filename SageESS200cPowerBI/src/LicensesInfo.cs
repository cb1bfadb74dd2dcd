/*
 * Holds the active flag and the license list. The list is created on first read, and assigning a
 * list copies its items into a new list.
 */
using System.Collections.Generic;

namespace Sage.ES.S200c.PowerBI
{
    public class LicensesInfo
    {
        List<License> _licenses;
        public bool IsActive { get; set; }

        public IList<License> Licenses
        {
            get
            {
                if (_licenses == null)
                {
                    _licenses = new List<License>();
                }

                return _licenses;
            }

            set
            {
                _licenses = new List<License>(value);
            }
        }
    }
}
