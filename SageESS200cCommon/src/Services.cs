using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Xml.Serialization;
using Sage.ES.S200c.Common.Installation;
using Sage.ES.S200c.Common.License;

namespace Sage.ES.S200c.Common
{
    /// <summary>
    /// Gives the active installation of Installations.xml and the licences of License.xml, both
    /// read from the folder of the running program on first use.
    /// </summary>
    public class Services
    {
        ISageInstallation _installation = null;
        SageLicense _license = null;
        bool _licenseRead = false;

        /// <summary>
        /// The first installation whose Active (XML attribute Subscription) is true. Throws when
        /// there is no file or no active installation.
        /// </summary>
        ISageInstallation Installation
        {
            get
            {
                if (_installation == null)
                {
                    string path = Path.Combine(AppContext.BaseDirectory, "Installations.xml");
                    if (!File.Exists(path))
                    {
                        throw new FileNotFoundException("No installations file at " + path, path);
                    }

                    var installations = (SageInstallations)Read(typeof(SageInstallations), path);
                    _installation = installations.Items.Find(item => item.Active);
                    if (_installation == null)
                    {
                        throw new InvalidOperationException("No active installation in " + path);
                    }
                }

                return _installation;
            }
        }

        /// <summary>
        /// The licence's installation, or null when there is no License.xml.
        /// </summary>
        ISageLicenseInstallation LicenseInstallation
        {
            get
            {
                if (!_licenseRead)
                {
                    string path = Path.Combine(AppContext.BaseDirectory, "License.xml");
                    if (File.Exists(path))
                    {
                        _license = (SageLicense)Read(typeof(SageLicense), path);
                    }

                    _licenseRead = true;
                }

                return _license == null ? null : _license.Installation;
            }
        }

        static object Read(Type type, string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return new XmlSerializer(type).Deserialize(stream);
            }
        }

        /// <summary>
        /// The login is stored in Hash as "user;password", encoded by SetValue.
        /// </summary>
        string[] Login()
        {
            return GetValue(Installation.Hash).Split(new[] { ';' }, 2);
        }

        public string GetConnectionString2()
        {
            return "Data Source=" + Installation.Server + ";Initial Catalog=" + Installation.Catalog;
        }

        public string GetUserID()
        {
            return Login()[0];
        }

        /// <summary>
        /// Read-only, as SqlCredential requires.
        /// </summary>
        public SecureString GetPassword()
        {
            var password = new SecureString();
            foreach (char c in Login()[1])
            {
                password.AppendChar(c);
            }

            password.MakeReadOnly();
            return password;
        }

        public string GetInstallationID()
        {
            return Installation.Id;
        }

        public string GetNameApp()
        {
            return Installation.Application;
        }

        /// <summary>
        /// The licence's CustomerCode attribute, or "" without a licence or attribute.
        /// </summary>
        public string GetCustomerCode()
        {
            var attribute = LicenseInstallation == null ? null : LicenseInstallation.GetAttribute("CustomerCode");
            return attribute == null || attribute.Value == null ? "" : attribute.Value;
        }

        /// <summary>
        /// One entry per code, in the same order. NumLicenses is the seat count of a subscription of
        /// that code whose period holds today, in a licence that has not expired; otherwise "-1".
        /// </summary>
        public List<ILicenseApplication> GetLicenses(List<string> codes)
        {
            var licenses = new List<ILicenseApplication>();
            DateTime today = DateTime.Today;
            bool expired = LicenseInstallation == null || _license.ExpirationDate.Date < today;

            foreach (string code in codes)
            {
                var application = new LicenseApplication { Code = code, NumLicenses = "-1" };
                var subscription = expired ? null : LicenseInstallation.Subscriptions.Find(item =>
                    string.Compare(item.Code, code, true) == 0 && item.StartDate.Date <= today && today <= item.EndDate.Date);

                if (subscription != null)
                {
                    application.Name = subscription.Name ?? "";
                    application.EndDate = subscription.EndDate;
                    application.NumLicenses = subscription.GetLicenses().ToString();
                }

                licenses.Add(application);
            }

            return licenses;
        }

        public string SetValue(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        public string GetValue(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
    }
}
