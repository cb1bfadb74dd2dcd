/*
 * Describes one user by id and email, plus the company codes and area names the user may access.
 * Both lists are created empty on first read, so callers can add to them directly. Assigning
 * either list copies the given items into a new list.
 */
using System.Collections.Generic;

namespace Sage.ES.S200c.PowerBI
{
    public class User
    {
        List<int> _companies;
        List<string> _areas;

        public int Id { get; set; }
        public string Email { get; set; }

        public IList<int> Companies
        {
            get
            {
                if (_companies == null)
                {
                    _companies = new List<int>();
                }

                return _companies;
            }

            set
            {
                _companies = new List<int>(value);
            }
        }

        public IList<string> Areas
        {
            get
            {
                if (_areas == null)
                {
                    _areas = new List<string>();
                }

                return _areas;
            }

            set
            {
                _areas = new List<string>(value);
            }
        }
    }
}
