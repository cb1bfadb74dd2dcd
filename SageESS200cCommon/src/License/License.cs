/*
 * Reads and writes a fixed-width text license whose first six characters (format tag plus NUL)
 * choose one of several layouts. An optional "1\0" marker after the tag selects the wide
 * normalized layout. ParseLicense cuts the header fields by offset and passes the remaining text
 * to ParseApplications, which splits it into equal-width application entries. ToString(bool)
 * rebuilds the same layouts by padding and truncating each field. The SageLicense classes form a
 * separate XML tree (config, installation, attributes, subscriptions, properties). Each list in
 * that tree is exposed as an interface list for COM and as a concrete array for XmlSerializer.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace Sage.ES.S200c.Common.License
{
    #region License

    internal class License : ILicense
    {
        private string _server;
        private string _catalog;
        private string _version;
        private string _hardwareID;
        private string _password;
        private LicenseFormatVersion _formatVersion;
        /// <summary>
        /// Set only by ParseLicense; it records whether characters 6 and 7 of the parsed buffer
        /// were "1" followed by NUL.
        /// </summary>
        private bool _normalized;
        /// <summary>
        /// Raw application text left over after the header. It is set only by ParseLicense and
        /// stays null on a new License.
        /// </summary>
        private string _applications;
        
        private LicenseApplicationCollection _list;

        internal License()
        {
            _server = "";
            _catalog = "";
            _version = "";
            _hardwareID = "";
            _password = "";
            _formatVersion = LicenseFormatVersion.LC0_0;
            _normalized = false;
            _list = new LicenseApplicationCollection();
        }

        public string Server
        {
            get { return _server; }
            // Setters trim their values, so padded fixed-width fields are stored without spaces. A
            // null value throws NullReferenceException here and in the matching setters below.
            set { _server = value.Trim(); }
        }

        public string Catalog
        {
            get { return _catalog; }
            set { _catalog = value.Trim(); }
        }

        public string Version
        {
            get { return _version; }
            set { _version = value.Trim(); }
        }

        public string HardwareID
        {
            get { return _hardwareID; }
            set { _hardwareID = value.Trim(); }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value.Trim(); }
        }

        public LicenseFormatVersion FormatVersion
        {
            get { return _formatVersion; }
            set { _formatVersion = value; }
        }

        public bool Normalized
        {
            get { return _normalized; }
        }

        public string Applications
        {
            get { return _applications; }
        }

        public void GetAvailableVersion(out string minValue, out string maxValue)
        {
            minValue = "1";
            // A string of 9s as long as the version field. For example, LC1_1 gives "9999" and
            // LC2_0 gives "999".
            maxValue = new string('9', GetAvailableVersionLength());
        }

        public int GetAvailableVersionLength()
        {
            // The wide width is chosen from FormatVersion (LC1_1 or LC2_1 only), not from the
            // Normalized flag.
            return LicenseApplication.GetAvailableVersionLength((FormatVersion == LicenseFormatVersion.LC1_1) || (FormatVersion == LicenseFormatVersion.LC2_1));
        }

        public void GetAvailableNumLicenses(out string minValue, out string maxValue)
        {
            minValue = "1";
            // For example, "999999" for LC1_1 or LC2_1 and "9999" for every other format.
            maxValue = new string('9', GetAvailableNumLicensesLength());
        }

        public int GetAvailableNumLicensesLength()
        {
            return LicenseApplication.GetAvailableNumLicensesLength((FormatVersion == LicenseFormatVersion.LC1_1) || (FormatVersion == LicenseFormatVersion.LC2_1));
        }

        public string GetFormatVersion()
        {
            return GetFormatVersion(FormatVersion, true);
        }

        public static string GetFormatVersion(LicenseFormatVersion value, bool shortDescription)
        {
            // The enum name with underscores turned into dots, so LC2_0 becomes "LC2.0". The short
            // form drops "LC" and gives "2.0".
            string formatVersion = Enum.GetName(typeof(LicenseFormatVersion), value).Replace("_", ".");
            if (!shortDescription) return formatVersion;
            return formatVersion.Replace("LC", "");
        }

        public ILicenseApplicationCollection GetApplications()
        {
            return _list;
        }

        public ILicenseApplication GetApplication(string code)
        {
            if (_list == null) return null;
            // Matches Code without regard to case and returns the first match, or null when none
            // matches.
            return _list.Find(delegate(LicenseApplication item) { return string.Compare(item.Code, code, true) == 0; });
        }

        public static License ParseLicense(string buffer)
        {
            License license = new License();
            int index = -1;

            // A buffer shorter than eight characters throws ArgumentOutOfRangeException on these
            // two Substring calls.
            string signature = buffer.Substring(0, 6);
            license._normalized = string.Compare(buffer.Substring(6, 2), "1" + '\0', true) == 0;

            if (license._normalized)
            {
                // A tag such as "LC2.1\0" loses its NUL and becomes "LC2_1" before the
                // case-insensitive enum parse. A name that isn't in the enum throws
                // ArgumentException. Fields start at 8, right after the tag and the "1\0" marker.
                license.FormatVersion = (LicenseFormatVersion)Enum.Parse(typeof(LicenseFormatVersion), signature.Replace("\0", "").Replace(".", "_"), true);
                index = 8;
            }
            else
            {
                // Compared against "LC2.0\0".
                if (string.Compare(signature, GetFormatVersion(LicenseFormatVersion.LC2_0, false) + '\0', true) == 0)
                {
                    index = 6;

                    license.FormatVersion = LicenseFormatVersion.LC2_0;
                    // LC2.0 layout: server 64 at 6, catalog 64 at 70, version 5 at 134, hardware
                    // id 50 at 139, password 50 at 189, applications from 239.
                    license.Server = buffer.Substring(index, 64);
                    license.Catalog = buffer.Substring(index + 64, 64);
                    license.Version = buffer.Substring(index + 128, 5);
                    license.HardwareID = buffer.Substring(index + 133, 50);
                    license.Password = buffer.Substring(index + 183, 50);
                    license._applications = buffer.Substring(index + 233);
                    // Set back to -1 so the normalized block below doesn't overwrite these fields.
                    index = -1;
                }
                else if (string.Compare(signature, GetFormatVersion(LicenseFormatVersion.LC1_0, false) + '\0', true) == 0)
                {
                    // LC1.0 layout: hardware id 50 at 6, password 50 at 56, applications from 106.
                    license.FormatVersion = LicenseFormatVersion.LC1_0;
                    license.HardwareID = buffer.Substring(6, 50);
                    license.Password = buffer.Substring(56, 50);
                    license._applications = buffer.Substring(106);
                }
                else
                {
                    // A buffer with no known tag is read as a headerless layout (hardware id at 0,
                    // password at 50, applications from 100) and labelled LC1_0.
                    license.HardwareID = buffer.Substring(0, 50);
                    license.Password = buffer.Substring(50, 50);
                    license._applications = buffer.Substring(100);
                    license.FormatVersion = LicenseFormatVersion.LC1_0;
                }
            }
            // Reached only on the normalized path with index 8: server 128 at 8 and catalog 128 at
            // 136, version 10 at 264, hardware id 128 at 274, password 128 at 402, applications
            // from 530. The catalog slot is always skipped, but it is kept only for LC2_0 and
            // LC2_1.
            if (index >= 0)
            {
                license.Server = buffer.Substring(index, 128);
                license.Catalog = (license.FormatVersion == LicenseFormatVersion.LC2_0) || (license.FormatVersion == LicenseFormatVersion.LC2_1) ? buffer.Substring(index + 128, 128) : "";
                license.Version = buffer.Substring(index + 256, 10);
                license.HardwareID = buffer.Substring(index + 266, 128);
                license.Password = buffer.Substring(index + 394, 128);
                license._applications = buffer.Substring(index + 522);
            }
            ((LicenseApplicationCollection)license.GetApplications()).AddRange(ParseApplications(license._applications, license._normalized));
            return license;
        }

        public static LicenseApplicationCollection ParseApplications(string applications, bool normalized)
        {
            LicenseApplicationCollection collection = new LicenseApplicationCollection();
            if (!string.IsNullOrEmpty(applications))
            {
                int availableVersionLength = LicenseApplication.GetAvailableVersionLength(normalized);
                int availableNumLicensesLength = LicenseApplication.GetAvailableNumLicensesLength(normalized);
                // Code is always 10 characters, so a block is 20 characters when normalized
                // (10+4+6) and 17 otherwise (10+3+4).
                int blockLength = 10 + availableVersionLength + availableNumLicensesLength;
                int remainder = applications.Length % blockLength;
                if (remainder > 0)
                    applications += new string(' ', blockLength - remainder);
                for (int index = 0; index < applications.Length; index += blockLength)
                {
                    LicenseApplication application = new LicenseApplication();
                    application.Code = applications.Substring(index, 10);
                    // Names aren't stored in the license text; InitializeNames fills them in.
                    application.Name = "";
                    application.Version = applications.Substring(index + 10, availableVersionLength);
                    application.NumLicenses = applications.Substring(index + 10 + availableVersionLength, availableNumLicensesLength);
                    collection.Add(application);
                }
            }
            return collection;
        }

        public string ToString(bool normalized)
        {
            string buffer = "";
            if (!normalized)
            {
                // Only LC2_0 gets the short LC2.0 layout. Each field is trimmed, padded and cut to
                // its width, so longer values are silently truncated.
                if (FormatVersion == LicenseFormatVersion.LC2_0)
                {
                    buffer += "LC2.0" + '\0';
                    buffer += Server.Trim().PadRight(64, ' ').Substring(0, 64);
                    buffer += Catalog.Trim().PadRight(64, ' ').Substring(0, 64);
                    buffer += Version.Trim().PadRight(5, ' ').Substring(0, 5);
                    buffer += HardwareID.Trim().PadRight(50, ' ').Substring(0, 50);
                    buffer += Password.Trim().PadRight(50, ' ').Substring(0, 50);
                    buffer += GetApplications().ToString(false).Trim();
                }
                else
                {
                    // LC0_0 is also written with the "LC1.0" tag, so parsing the result gives
                    // LC1_0.
                    if ((FormatVersion == LicenseFormatVersion.LC1_0) || (FormatVersion == LicenseFormatVersion.LC0_0))
                    {
                        buffer += "LC1.0" + '\0';
                        buffer += HardwareID.Trim().PadRight(50, ' ').Substring(0, 50);
                        buffer += Password.Trim().PadRight(50, ' ').Substring(0, 50);
                        buffer += GetApplications().ToString(false).Trim();
                    }
                    else
                    {
                        // Any other format (such as LC1_1 or LC2_1) can't be written in a short
                        // layout and is switched to the normalized block below.
                        normalized = true;
                    }
                }
            }
            if (normalized)
            {
                // Header is the full tag plus NUL, then "1\0", eight characters in all; for
                // example, "LC2.1\0" + "1\0". This matches the offsets ParseLicense reads from.
                buffer = GetFormatVersion(FormatVersion, false) + '\0' + "1" + '\0';
                buffer += Server.Trim().PadRight(128, ' ').Substring(0, 128);
                // Formats without a catalog still get 128 spaces here, so that the later fields
                // stay at the offsets the parser expects.
                buffer += ((FormatVersion == LicenseFormatVersion.LC2_0) || (FormatVersion == LicenseFormatVersion.LC2_1) ? Catalog.Trim().PadRight(128, ' ').Substring(0, 128) : new string(' ', 128));
                buffer += Version.Trim().PadRight(10, ' ').Substring(0, 10);
                buffer += HardwareID.Trim().PadRight(128, ' ').Substring(0, 128);
                buffer += Password.Trim().PadRight(128, ' ').Substring(0, 128);
                buffer += GetApplications().ToString(true).Trim();
            }
            return buffer;
        }
    }

    #endregion

    #region LicenseApplication

    public class LicenseApplication : ILicenseApplication
    {
        private string _code;
        private string _name;
        private string _version;
        private string _numLicenses;
        /// <summary>
        /// Defaults to DateTime.MaxValue and is neither parsed from nor written to the license
        /// text.
        /// </summary>
        private DateTime _endDate;

        internal LicenseApplication()
        {
            _code = "";
            _name = "";
            _version = "";
            _numLicenses = "";
            _endDate = DateTime.MaxValue;
        }

        public string Code
        {
            get { return _code; }
            set { _code = value.Trim(); }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value.Trim(); }
        }

        public string Version
        {
            get { return _version; }
            set { _version = value.Trim(); }
        }

        public string NumLicenses
        {
            get { return _numLicenses; }
            set { _numLicenses = value.Trim(); }
        }

        internal DateTime EndDate
        {
            get { return _endDate; }
            set { _endDate = value; }
        }

        internal static int GetAvailableVersionLength(bool normalized)
        {
            // Version width: 4 in the normalized layout, 3 otherwise.
            return normalized ? 4 : 3;
        }

        internal static int GetAvailableNumLicensesLength(bool normalized)
        {
            // License-count width: 6 in the normalized layout, 4 otherwise.
            return normalized ? 6 : 4;
        }
    }

    internal class LicenseApplicationCollection : List<LicenseApplication>, ILicenseApplicationCollection
    {
        public void Add(ILicenseApplication item)
        {
            // Casts to the concrete type, so any other ILicenseApplication implementation throws
            // InvalidCastException.
            base.Add((LicenseApplication)item);
        }

        public bool Contains(string code)
        {
            foreach (LicenseApplication item in this)
            {
                // Code comparison ignores case here and in IndexOf, and the first match wins.
                if (string.Compare(code, item.Code, true) == 0)
                    return true;
            }
            return false;
        }

        public int IndexOf(string code)
        {
            for (int i = 0; i < Count; i++)
                if (string.Compare(code, this[i].Code, true) == 0) return i;
            return -1;
        }

        public ILicenseApplication Item(int index)
        {
            // Returns null for an out-of-range index instead of throwing.
            if ((index < 0) || (index >= Count))
                return null;
            return this[index];
        }

        public void InitializeNames(IApplicationItemCollection applications)
        {
            int index;
            foreach (LicenseApplication item in this)
            {
                index = applications.IndexOf(item.Code);
                // Copies the Description of the item with the same code, found through
                // applications.IndexOf. An unknown code gets an empty name. The argument must be
                // an ApplicationItemCollection or the cast throws.
                item.Name = (index == -1) ? "" : ((ApplicationItemCollection)applications)[index].Description;
            }
        }

        public string ToString(bool normalized)
        {
            string buffer = "";
            int availableVersionLength = LicenseApplication.GetAvailableVersionLength(normalized);
            int availableNumLicensesLength = LicenseApplication.GetAvailableNumLicensesLength(normalized);
            foreach (LicenseApplication item in this)
            {
                // Each entry is written as fixed-width fields: normalized, Code "ABC", Version
                // "12" and NumLicenses "5" become "ABC" plus 7 spaces, "12" plus 2 spaces, and "5"
                // plus 5 spaces, 20 characters in all.
                buffer += item.Code.PadRight(10, ' ').Substring(0, 10);
                buffer += item.Version.PadRight(availableVersionLength, ' ').Substring(0, availableVersionLength);
                buffer += item.NumLicenses.PadRight(availableNumLicensesLength, ' ').Substring(0, availableNumLicensesLength);
            }
            return buffer;
        }
    }

    #endregion

    #region SageLicense

    [XmlRoot("config", IsNullable = false)]
    public class SageLicense : ISageLicense
    {
        #region ISageLicense Members

        [XmlAttribute("username")] 
        public string UserName { get; set; }

        [XmlAttribute("timestamp")] 
        public DateTime TimeStamp { get; set; }

        [XmlAttribute("expiration")] 
        public DateTime ExpirationDate { get; set; }        
        
        [XmlAttribute("tk")] 
        public string Tk { get; set; }

        [XmlAttribute("importable")] 
        public bool Importable { get; set; }

        [XmlIgnore] 
        public ISageLicenseInstallation Installation { get { return InstallationSerialized; } set { InstallationSerialized = (SageLicenseInstallation)value; } }

        [XmlElement("installation")]
        [ComVisible(false)]
        public SageLicenseInstallation InstallationSerialized { get; set; }
        #endregion

    }

    public class SageLicenseInstallation : ISageLicenseInstallation
    {
        private List<ISageLicenseAttribute> _attributes;
        private List<ISageLicenseSubscription> _subscriptions;

        public SageLicenseInstallation()
        {
            // Lists start empty so the serialized setters below can append to them.
            _attributes = new List<ISageLicenseAttribute>();
            _subscriptions = new List<ISageLicenseSubscription>();
        }

        #region ISageLicenseInstallation Members

        [XmlAttribute("guid")]
        public string Guid { get; set; }

        [XmlAttribute("from")] 
        public DateTime Date { get; set; }

        [XmlIgnore] 
        public List<ISageLicenseAttribute> Attributes { [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_DISPATCH, SafeArrayUserDefinedSubType = typeof(SageLicenseAttribute))] get { return _attributes; } set { _attributes = value; } }

        [XmlArray("attributes")]
        [XmlArrayItem("attribute")]
        [ComVisible(false)]
        public SageLicenseAttribute[] AttributesSerialized
        {
            // Each interface item is cast to its concrete type for XmlSerializer; this needs every
            // element to be a SageLicenseAttribute, and the same holds for subscriptions and
            // properties below.
            get { return _attributes.ConvertAll(item => (SageLicenseAttribute)item).ToArray(); }
            // Appends to the current list rather than replacing it, and a null array throws
            // ArgumentNullException from AddRange.
            set { _attributes.AddRange(value); }
        }

        [XmlIgnore] 
        public List<ISageLicenseSubscription> Subscriptions { [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_DISPATCH, SafeArrayUserDefinedSubType = typeof(SageLicenseSubscription))] get { return _subscriptions; } set { _subscriptions = value; } }

        [XmlArray("subscriptions")]
        [XmlArrayItem("subscription")]
        [ComVisible(false)]
        public SageLicenseSubscription[] SubscriptionsSerialized
        {
            get { return _subscriptions.ConvertAll(item => (SageLicenseSubscription)item).ToArray(); }
            set { _subscriptions.AddRange(value); }
        }
        #endregion

        #region Helpers

        public ISageLicenseAttribute GetAttribute(string name)
        {
            if (_attributes == null) return null;
            // Matches the name without regard to case and returns the first match, or null.
            return _attributes.Find(delegate(ISageLicenseAttribute attribute) {
            return string.Compare(attribute.Name, name, true) == 0;
            });
        }
        #endregion

    }

    public class SageLicenseAttribute : ISageLicenseAttribute
    {
        [XmlAttribute("name")] 
        public string Name { get; set; }

        [XmlAttribute("value")] 
        public string Value { get; set; }
    }

    public class SageLicenseSubscription : ISageLicenseSubscription
    {
        private List<ISageLicenseProperty> _properties;

        public SageLicenseSubscription()
        {
            _properties = new List<ISageLicenseProperty>();
        }

        #region ISageLicenseSubscription Members

        [XmlAttribute("name")] 
        public string Name { get; set; }

        [XmlAttribute("code")] 
        public string Code { get; set; }

        [XmlAttribute("from")] 
        public DateTime StartDate { get; set; }

        [XmlAttribute("to")] 
        public DateTime EndDate { get; set; }

        [XmlIgnore] 
        public List<ISageLicenseProperty> Properties { [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_DISPATCH, SafeArrayUserDefinedSubType = typeof(SageLicenseProperty))] get { return _properties; } set { _properties = value; } }

        [XmlArray("properties")]
        [XmlArrayItem("property")]
        [ComVisible(false)]
        public SageLicenseProperty[] PropertiesSerialized
        {
            get { return _properties.ConvertAll(item => (SageLicenseProperty)item).ToArray(); }
            set { _properties.AddRange(value); }
        }
        #endregion

        #region Helpers

        public int GetLicenses()
        {
            // Starts at 0, so the result is never below 0. With no properties, it is 0.
            var qty = 0;

            foreach (var property in Properties)
            {
                // Every property value must be a whole number: a null value counts as 0, and
                // non-numeric text throws FormatException. For example, values "5", "10" and "3"
                // give 10.
                var propValue = Convert.ToInt32(property.Value);
                qty = Math.Max(qty, propValue);
            }

            return qty;
        }
        #endregion

    }

    public class SageLicenseProperty : ISageLicenseProperty
    {
        #region ISageLicenseProperty Members

        [XmlAttribute("code")] 
        public string Code { get; set; }

        [XmlAttribute("value")] 
        public string Value { get; set; }

        [XmlAttribute("type")] 
        public string ValueType { get; set; }
        #endregion

    }
    #endregion
}
