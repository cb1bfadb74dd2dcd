using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using Sage.ES.S200c.Common;
using Sage.ES.S200c.PowerBI;
using Xunit;

namespace SageESS200c.Tests
{
    /// <summary>
    /// The SQL Server stand-in of stubs/, on a free port, with the library's schema.sql.
    /// </summary>
    public class StandIn : IDisposable
    {
        readonly string _database = Path.GetTempFileName();
        readonly System.Net.Sockets.TcpListener _listener;

        public StandIn()
        {
            _listener = SqlServerStandIn.Start(new[] { "0", _database, "sa", "secret", Path.Combine(AppContext.BaseDirectory, "sql", "schema.sql") });
        }

        public string Server => "127.0.0.1," + ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Dispose()
        {
            _listener.Stop();
        }
    }

    public class ConnectorTests : IClassFixture<StandIn>
    {
        readonly StandIn _server;

        public ConnectorTests(StandIn server)
        {
            _server = server;
            Files.Write(Files.Installations(Files.Installation(server.Server, "ERP", "sa;secret")));
            Sql("DELETE FROM lsysusuarios; DELETE FROM lsysPowerBIAreas; DELETE FROM lsysUsuariosPowerBIAreas; DELETE FROM lsysAplicaciones; DELETE FROM lsysIni; DELETE FROM lsysPowerBILicenses; DELETE FROM lsysEmpresasUsuario; DELETE FROM lsysEmpresasPerfil; DELETE FROM lsysPerfilesUsuario; DELETE FROM Empresas");
        }

        /// <summary>
        /// Runs one statement through the stand-in, with the values as @p0, @p1, ...
        /// </summary>
        object Sql(string sql, params object[] values)
        {
            using (var db = new SqlConnection("Data Source=" + _server.Server + ";Initial Catalog=ERP;User ID=sa;Password=secret"))
            {
                var cmd = new SqlCommand(sql, db);
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("p" + i, values[i]);
                db.Open();
                return cmd.ExecuteScalar();
            }
        }

        void Config(string item, string value)
        {
            // Each call adds a row and never replaces one, so ReverseSecurity is added on top of
            // SecurityByUser.
            Sql("INSERT INTO lsysIni (sysGrupo, sysUsuario, sysFicheroIni, sysSeccion, sysItem, sysContenidoIni) VALUES (0, 0, 'General', 'Config', @p0, @p1)", item, value);
        }

        void SeedUsersAndCompanies()
        {
            // Rows are id, Power BI email and access flag; user 4's flag is 0, so despite its
            // Sales area it is expected to be left out.
            foreach (var user in new object[][] { new object[] { 1, "admin@x.com", 1 }, new object[] { 2, "ana@x.com", 1 }, new object[] { 3, "bea@x.com", 2 }, new object[] { 4, "off@x.com", 0 } })
                Sql("INSERT INTO lsysusuarios (sysUsuario, sysPowerBIEmail, sysPowerBIAccess) VALUES (@p0, @p1, @p2)", user);
            Sql("INSERT INTO lsysPowerBIAreas (sysPowerBIArea, sysAplicacionSW) VALUES (@p0, @p1)", "Sales", "PBI01");
            Sql("INSERT INTO lsysPowerBIAreas (sysPowerBIArea, sysAplicacionSW) VALUES (@p0, @p1)", "Finance", "PBI02");
            foreach (var area in new object[][] { new object[] { 3, "Sales" }, new object[] { 1, "Sales" }, new object[] { 3, "Finance" }, new object[] { 2, "Sales" }, new object[] { 4, "Sales" } })
                Sql("INSERT INTO lsysUsuariosPowerBIAreas (sysUsuario, sysPowerBIArea) VALUES (@p0, @p1)", area);
            // Company 0 is seeded but never appears in the expected lists, which hold only 1, 2
            // and 3.
            foreach (int company in new[] { 0, 1, 2, 3 })
                Sql("INSERT INTO Empresas (CodigoEmpresa) VALUES (@p0)", company);
            // User 2 gets group 3 through its own list and group 2 through profile 5; the role
            // test checks which one each setting picks.
            Sql("INSERT INTO lsysEmpresasUsuario (sysUsuario, sysGrupo) VALUES (@p0, @p1)", 2, 3);
            Sql("INSERT INTO lsysPerfilesUsuario (sysPerfil, sysUsuario) VALUES (@p0, @p1)", 5, 2);
            Sql("INSERT INTO lsysEmpresasPerfil (sysPerfil, sysGrupo) VALUES (@p0, @p1)", 5, 2);
        }

        static Dictionary<int, string> Companies(List<User> users)
        {
            return users.ToDictionary(user => user.Id, user => string.Join(",", user.Companies));
        }

        [Fact]
        public void ConnectionStringOfActiveInstallationOrEmpty()
        {
            Assert.Equal("Data Source=" + _server.Server + ";Initial Catalog=ERP", new Connector().ConnectionString());

            Files.Write(null);
            Assert.Equal("", new Connector().ConnectionString());
        }

        [Fact]
        public void InstallationIdentityWithoutLicenceFile()
        {
            var connector = new Connector();
            Assert.Equal("INST1", connector.GetInstallationID());
            Assert.Equal("ERP", connector.GetNameApp());
            Assert.Equal("", connector.GetCustomerCode());
        }

        [Fact]
        public void UsersWithAccessGroupedWithUnlicensedAreasDropped()
        {
            SeedUsersAndCompanies();

            var users = new Connector().GetUsers();

            // Users come in id order, and user 4, whose access flag is 0, is missing.
            Assert.Equal(new[] { 1, 2, 3 }, users.Select(user => user.Id));
            Assert.Equal(new[] { "admin@x.com", "ana@x.com", "bea@x.com" }, users.Select(user => user.Email));
            // No licence exists in these tests, so Sales and Finance, mapped to PBI01 and PBI02,
            // are dropped from every user.
            Assert.All(users, user => Assert.Empty(user.Areas));
        }

        [Fact]
        public void CompaniesByAdminRoleOwnListFallbackAndReverse()
        {
            SeedUsersAndCompanies();

            // By role: user 2 has role 5; user 3 has nothing and falls back to all companies.
            Assert.Equal(new Dictionary<int, string> { { 1, "1,2,3" }, { 2, "2" }, { 3, "1,2,3" } }, Companies(new Connector().GetUsers()));

            Config("SecurityByUser", "1");
            // With SecurityByUser on, user 2 takes group 3 from its own list instead of group 2
            // from profile 5; user 1 keeps all companies.
            Assert.Equal(new Dictionary<int, string> { { 1, "1,2,3" }, { 2, "3" }, { 3, "1,2,3" } }, Companies(new Connector().GetUsers()));

            Config("ReverseSecurity", "1");
            // Adding ReverseSecurity changes only user 3, who has neither list and now gets no
            // companies instead of all of them.
            Assert.Equal(new Dictionary<int, string> { { 1, "1,2,3" }, { 2, "3" }, { 3, "" } }, Companies(new Connector().GetUsers()));
        }

        [Fact]
        public void LicenceTypesUnlicensedWithoutLicenceFile()
        {
            Sql("INSERT INTO lsysPowerBILicenses (sysAplicacionSW, sysDescripcion) VALUES (@p0, @p1)", "PBI01", "Sales analytics");

            var license = new Connector().GetLicense();

            Assert.False(license.IsActive);
            // The PBI01 row alone makes no licence: without a licence the result is inactive and
            // lists no types.
            Assert.Empty(license.Licenses);
        }

        [Fact]
        public void AdminUserStoredEncodedAndUpdatedInPlace()
        {
            var connector = new Connector();
            Assert.Equal("", connector.GetAdmUser().Name);
            Assert.Equal("", connector.GetAdmUser().Key);

            connector.SetAdmUser(new UserAdmin { Name = "first@x.com", Key = "k1" });
            connector.SetAdmUser(new UserAdmin { Name = "boss@x.com", Key = "k2" });

            var admin = new Connector().GetAdmUser();
            Assert.Equal("boss@x.com", admin.Name);
            Assert.Equal("k2", admin.Key);
            // The key is stored under Credenciales as Services.SetValue encodes it, so the stored
            // text is Base64 of UTF-8, not k2 itself.
            Assert.Equal(new Services().SetValue("k2"), Sql("SELECT sysContenidoIni FROM lsysIni WHERE sysItem = @p0", "Credenciales"));
            // Two rows after two calls show the second call updated the stored rows rather than
            // adding more.
            Assert.Equal(2, Convert.ToInt32(Sql("SELECT COUNT(*) FROM lsysIni")));
        }

        [Fact]
        public void AppRegistrationStoredEncodedAndReadBack()
        {
            var connector = new Connector();
            Assert.Equal("", connector.GetClientID());

            connector.SetClientID("client");
            connector.SetTenantID("tenant");
            connector.SetClientSecret("secret");
            connector.SetClientSecret("secret2");

            Assert.Equal("client", connector.GetClientID());
            Assert.Equal("tenant", connector.GetTenantID());
            Assert.Equal("secret2", connector.GetClientSecret());
            Assert.Equal(new Services().SetValue("tenant"), Sql("SELECT sysContenidoIni FROM lsysIni WHERE sysItem = @p0", "TenantId"));
            // One row each for client ID, tenant ID and secret: setting the secret twice left a
            // single row holding secret2.
            Assert.Equal(3, Convert.ToInt32(Sql("SELECT COUNT(*) FROM lsysIni")));
        }

        [Fact]
        public void VersionIsHighestOrEmpty()
        {
            Assert.Equal("", new Connector().GetVersion());

            // The highest version is inserted between the others, so neither the first nor the
            // last row would pass as the answer.
            foreach (string version in new[] { "2.1", "2.3", "1.9" })
                Sql("INSERT INTO lsysAplicaciones (sysversionDatos) VALUES (@p0)", version);
            Assert.Equal("2.3", new Connector().GetVersion());
        }

        [Fact]
        public void RefusedLoginGivesEmptyResults()
        {
            SeedUsersAndCompanies();
            Sql("INSERT INTO lsysAplicaciones (sysversionDatos) VALUES (@p0)", "2.3");
            Files.Write(Files.Installations(Files.Installation(_server.Server, "ERP", "sa;wrong")));

            var connector = new Connector();
            connector.SetClientID("client");
            // Every call gives its empty value instead of throwing, and the client ID set just
            // before is not read back.
            Assert.Empty(connector.GetUsers());
            Assert.Equal("", connector.GetVersion());
            Assert.Equal("", connector.GetClientID());
            Assert.False(connector.GetLicense().IsActive);
        }
    }
}
