/*
 * Contracts for a licence and its installation, whose named attributes and dated subscriptions
 * give seat counts per application code, plus an application list searched by code.
 */
using System;
using System.Collections.Generic;

namespace Sage.ES.S200c.Common.License
{
    /// <summary>
    /// Names read by GetFormatVersion and ParseLicense: LC2_0 is written "LC2.0".
    /// </summary>
    public enum LicenseFormatVersion
    {
        LC0_0,
        LC1_0,
        LC1_1,
        LC2_0,
        LC2_1
    }

    public interface ILicense
    {
    }

    public interface ILicenseApplication
    {
        /// <summary>
        /// Text, not a number: Services puts a subscription's seat count here, or "-1" when the
        /// code has no current subscription.
        /// </summary>
        string NumLicenses { get; set; }
    }

    public interface ILicenseApplicationCollection
    {
        string ToString(bool normalized);
    }

    public interface IApplicationItemCollection
    {
        int IndexOf(string code);
    }

    /// <summary>
    /// An application code with the description that LicenseApplicationCollection.InitializeNames
    /// gives as its name.
    /// </summary>
    public class ApplicationItem
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }

    public class ApplicationItemCollection : List<ApplicationItem>, IApplicationItemCollection
    {
        /// <summary>
        /// Compares codes ignoring case and gives the first match's index, so "pbi01" finds
        /// "PBI01"; no match or an empty list gives -1, and a null code matches only a null Code.
        /// </summary>
        public int IndexOf(string code)
        {
            for (int i = 0; i < Count; i++)
                if (string.Compare(code, this[i].Code, true) == 0) return i;
            return -1;
        }
    }

    public interface ISageLicense
    {
        string UserName { get; set; }
        DateTime TimeStamp { get; set; }
        /// <summary>
        /// Services treats the whole licence as expired once this date is before today, whatever
        /// the subscriptions say.
        /// </summary>
        DateTime ExpirationDate { get; set; }
        string Tk { get; set; }
        bool Importable { get; set; }
        ISageLicenseInstallation Installation { get; set; }
    }

    public interface ISageLicenseInstallation
    {
        string Guid { get; set; }
        DateTime Date { get; set; }
        List<ISageLicenseAttribute> Attributes { get; set; }
        List<ISageLicenseSubscription> Subscriptions { get; set; }
        ISageLicenseAttribute GetAttribute(string name);
    }

    public interface ISageLicenseAttribute
    {
        string Name { get; set; }
        string Value { get; set; }
    }

    public interface ISageLicenseSubscription
    {
        string Name { get; set; }
        string Code { get; set; }
        /// <summary>
        /// Services counts a subscription as current from StartDate through EndDate, both days
        /// included, comparing dates only.
        /// </summary>
        DateTime StartDate { get; set; }
        DateTime EndDate { get; set; }
        List<ISageLicenseProperty> Properties { get; set; }
        int GetLicenses();
    }

    public interface ISageLicenseProperty
    {
        string Code { get; set; }
        string Value { get; set; }
        string ValueType { get; set; }
    }
}
