/*
 * Tests for Services, which read connection details, login and licence data from Installations.xml
 * and License.xml. Each test first writes those files into AppContext.BaseDirectory through
 * Files.Write, then builds a new Services and checks its results, so file writes must come before
 * the Services call. Two tests deserialize SageInstallations and SageLicense directly with
 * XmlSerializer to check the XML mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using Sage.ES.S200c.Common;
using Sage.ES.S200c.Common.Installation;
using Sage.ES.S200c.Common.License;
using Xunit;

// Services reads its files from the test program's folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SageESS200c.Tests
{
    public static class Files
    {
        /// <summary>
        /// Writes Installations.xml and License.xml where Services reads them; null removes the file.
        /// </summary>
        public static void Write(string installations, string license = null)
        {
            // Pairs each file name with its text so one loop handles both; File.Delete does not
            // throw when the file is already absent.
            foreach (var file in new[] { ("Installations.xml", installations), ("License.xml", license) })
            {
                string path = Path.Combine(AppContext.BaseDirectory, file.Item1);
                if (file.Item2 == null) File.Delete(path); else File.WriteAllText(path, file.Item2);
            }
        }

        /// <summary>
        /// The login is "user;password" and is stored only through Services.SetValue in the Hash
        /// attribute; the test at 74 expects "sa;p;w" to give user "sa" and password "p;w", so the
        /// split is at the first semicolon.
        /// </summary>
        public static string Installation(string server, string catalog, string login, bool active = true, string id = "INST1", string application = "ERP")
        {
            // bool.ToString gives "True" or "False"; lowering it yields the "true"/"false" form
            // XmlSerializer parses.
            return $"<Installation Application=\"{application}\" Server=\"{server}\" Catalog=\"{catalog}\" Id=\"{id}\" Subscription=\"{active.ToString().ToLower()}\" Hash=\"{new Services().SetValue(login)}\" />";
        }

        public static string Installations(params string[] items)
        {
            return "<Installations>" + string.Join("", items) + "</Installations>";
        }
    }

    public class ServicesTests
    {
        /// <summary>
        /// Dates are relative to today in the sortable "s" format, e.g. Day(-1) is yesterday at
        /// midnight, so the tests do not age.
        /// </summary>
        static string Day(int days) => DateTime.Today.AddDays(days).ToString("s");

        /// <summary>
        /// Every subscription gets properties users=5 and extra=12; the test at 128 expects the
        /// seat count 12, the larger of the two.
        /// </summary>
        static string Licence(string expiration, params (string code, string from, string to)[] subscriptions)
        {
            string items = "";
            foreach (var s in subscriptions)
            {
                items += $"<subscription name=\"{s.code} name\" code=\"{s.code}\" from=\"{s.from}\" to=\"{s.to}\"><properties><property code=\"users\" value=\"5\" /><property code=\"extra\" value=\"12\" /></properties></subscription>";
            }

            return $"<config username=\"u\" expiration=\"{expiration}\"><installation guid=\"g\" from=\"{Day(-900)}\"><attributes><attribute name=\"CustomerCode\" value=\"C042\" /></attributes><subscriptions>{items}</subscriptions></installation></config>";
        }

        /// <summary>
        /// Returns one NumLicenses string per requested code, in the order the codes were given.
        /// </summary>
        static List<string> NumLicenses(params string[] codes)
        {
            return new Services().GetLicenses(new List<string>(codes)).ConvertAll(item => item.NumLicenses);
        }

        [Fact]
        public void FirstActiveInstallationGivesConnectionIdentityAndLogin()
        {
            // The first element is inactive and skipped; the second and third are both active, and
            // the second must win.
            Files.Write(Files.Installations(
                Files.Installation("off", "OFF", "x;y", active: false),
                Files.Installation("sql,1433", "ERP1", "sa;p;w", id: "ID-2", application: "App2"),
                Files.Installation("later", "LATER", "z;z", id: "ID-3")));

            var services = new Services();
            // The connection string holds only Server and Catalog, never the login.
            Assert.Equal("Data Source=sql,1433;Initial Catalog=ERP1", services.GetConnectionString2());
            Assert.Equal("ID-2", services.GetInstallationID());
            Assert.Equal("App2", services.GetNameApp());
            Assert.Equal("sa", services.GetUserID());
            var password = services.GetPassword();
            // The password comes back as a read-only SecureString; NetworkCredential converts it
            // back to plain text for the comparison.
            Assert.True(password.IsReadOnly());
            Assert.Equal("p;w", new NetworkCredential("", password).Password);
        }

        [Fact]
        public void NoFileOrNoActiveInstallationThrows()
        {
            // A single null argument deletes both files, because license also defaults to null.
            Files.Write(null);
            Assert.Throws<FileNotFoundException>(() => new Services().GetConnectionString2());

            Files.Write(Files.Installations(Files.Installation("s", "c", "u;p", active: false)));
            var error = Assert.Throws<InvalidOperationException>(() => new Services().GetInstallationID());
            Assert.Contains("No active installation", error.Message);
        }

        [Fact]
        public void InstallationsXmlMapsSubscriptionToActive()
        {
            var serializer = new XmlSerializer(typeof(SageInstallations));
            var read = (SageInstallations)serializer.Deserialize(new StringReader(Files.Installations(Files.Installation("s", "c", "u;p"))));
            // The Subscription attribute is mapped onto the Active property.
            Assert.True(read.Items[0].Active);
            Assert.Equal("s", read.Items[0].Server);

            var written = new StringWriter();
            // Serializing writes Active back out under the Subscription attribute name.
            serializer.Serialize(written, read);
            Assert.Contains("Subscription=\"true\"", written.ToString());
        }

        [Fact]
        public void LicenceRefusalsGiveMinusOne()
        {
            // No License.xml exists here, so every code gives "-1" and the customer code is empty
            // rather than an error.
            Files.Write(Files.Installations(Files.Installation("s", "c", "u;p")));
            Assert.Equal(new[] { "-1", "-1" }, NumLicenses("PBI", "OTHER"));
            Assert.Equal("", new Services().GetCustomerCode());

            // Expired licence, though the subscription's period holds today.
            Files.Write(Files.Installations(Files.Installation("s", "c", "u;p")), Licence(Day(-1), ("PBI", Day(-30), Day(30))));
            // The licence expiration is checked in addition to each subscription's own period.
            Assert.Equal(new[] { "-1" }, NumLicenses("PBI"));
            Assert.Equal("C042", new Services().GetCustomerCode());

            // Licence in force: one subscription ended, one not started, one code it lacks.
            Files.Write(Files.Installations(Files.Installation("s", "c", "u;p")), Licence(Day(30), ("OLD", Day(-60), Day(-1)), ("SOON", Day(1), Day(60))));
            // A code gives a count only while today lies between its from and to dates and the
            // code is present.
            Assert.Equal(new[] { "-1", "-1", "-1" }, NumLicenses("OLD", "SOON", "MISSING"));
            // Removes both files so no later test sees this licence.
            Files.Write(null);
        }

        [Fact]
        public void LicenceXmlGivesAttributesAndLargestPropertyAsSeats()
        {
            var licence = (SageLicense)new XmlSerializer(typeof(SageLicense)).Deserialize(new StringReader(Licence(Day(-1), ("PBI", Day(-30), Day(-2)))));
            // "customercode" finds the attribute written as "CustomerCode", so the name lookup
            // ignores case.
            Assert.Equal("C042", licence.Installation.GetAttribute("customercode").Value);
            // An absent attribute gives null rather than throwing.
            Assert.Null(licence.Installation.GetAttribute("Missing"));
            Assert.Equal(12, licence.Installation.Subscriptions[0].GetLicenses());
        }
    }
}
