/*
 * Contracts for installation records; Services takes the first whose Active is true and
 * Base64-decodes its Hash into the user;password login.
 */
using System.Collections.Generic;

namespace Sage.ES.S200c.Common.Installation
{
    public interface ISageInstallations
    {
        List<ISageInstallation> Items { get; set; }
    }

    public interface ISageInstallation
    {
        string Application { get; set; }
        string Server { get; set; }
        string Catalog { get; set; }
        string Id { get; set; }
        bool Active { get; set; }
        string Hash { get; set; }
    }
}
