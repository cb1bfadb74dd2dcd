/*
 * Reads and writes user-access data and settings in a SQL Server database. Each public method
 * first calls GetConnectionString, which loads the connection string and credential from the
 * Services helper once and caches them. Each then opens its own connection and catches any
 * exception, printing the message to the console and returning an empty or default result instead
 * of throwing. GetUsers groups the joined user and area rows into User objects and then hands them
 * to GetCompanies, which fills in company codes. Settings live in lsysIni rows keyed by item name:
 * getters pass the stored text through Services.GetValue, and setters pass it through SetValue
 * before an update-or-insert.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Security;
using System.Text;

namespace Sage.ES.S200c.PowerBI
{
    public class Connector
    {
        /// <summary>
        /// Null until GetConnectionString first runs, and it is the flag that decides whether the
        /// connection string and credential still need loading for this instance.
        /// </summary>
        string _connectionString = null;
        string _userID = "";
        SecureString _userPWD = null;
        /// <summary>
        /// Built from _userID and _userPWD and passed to every SqlConnection this class opens.
        /// </summary>
        SqlCredential _cred = null;

        /// <summary>
        /// Returns the cached connection string, or "" if loading it throws.
        /// </summary>
        public string ConnectionString()
        {
            try
            {
                return GetConnectionString();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return "";
        }

        /// <summary>
        /// The list is declared outside the try, so after a failure the caller gets whatever was
        /// collected so far, for example users whose company lists are only partly filled.
        /// </summary>
        public List<User> GetUsers()
        {
            List<User> users = new List<User>(); 

            try
            {
                GetConnectionString();
                using (SqlConnection db = new SqlConnection(_connectionString, _cred))
                {
                    SqlCommand cmd = db.CreateCommand();
                    // The inner joins leave out users with no area rows. The query returns one row
                    // per user and area, and ordering by user id keeps each user's rows together,
                    // which the grouping loop below depends on.
                    cmd.CommandText = "SELECT lsysusuarios.sysUsuario, sysPowerBIEmail, lsysPowerBIAreas.sysPowerBIArea, sysAplicacionSW FROM lsysusuarios JOIN lsysUsuariosPowerBIAreas ON lsysUsuariosPowerBIAreas.sysUsuario = lsysusuarios.sysUsuario JOIN lsysPowerBIAreas ON lsysUsuariosPowerBIAreas.sysPowerBIArea = lsysPowerBIAreas.sysPowerBIArea WHERE sysPowerBIAccess <> 0 ORDER BY lsysusuarios.sysUsuario";
                    db.Open();

                    // A lastID of -1 means no user has been started yet.
                    int id, lastID = -1;
                    User user = null;

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The user id is read with GetInt16, so the column must be a smallint.
                            id = reader.GetInt16(0);

                            // For rows (5,a), (5,b), (7,c): user 5 is created on the first row and
                            // gets a and b. When id 7 arrives, user 5 is added and user 7 is
                            // created. User 7 is added after the loop.
                            if (lastID != id)
                            {
                                if (lastID != -1)
                                {
                                    users.Add(user);
                                }

                                lastID = id;
                                // The email comes from the first row of each user's group.
                                user = new User { Id = id, Email = reader.GetString(1) };
                            }

                            // Each row costs one licence lookup. A user whose areas are all
                            // unlicensed is still added, with an empty Areas list.
                            if (CheckLicense(reader.GetString(3)))
                            {
                                user.Areas.Add(reader.GetString(2));
                            }
                        }

                        // Adds the last user, which the loop never reaches, and skips this when
                        // there were no rows at all.
                        if (lastID != -1)
                        {
                            users.Add(user);
                        }
                    }
                }

                // Opens a second connection, separate from the one used above.
                GetCompanies(users);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return users;
        }
      
        /// <summary>
        /// IsActive becomes true as soon as one returned entry is not "-1". A non-numeric count
        /// makes int.Parse throw, and the method then returns the licenses added up to that point.
        /// </summary>
        public LicensesInfo GetLicense()
        {
            LicensesInfo license = new LicensesInfo();

            try
            {
                var powerIDLicenses = GetLicenseTypes();
                var codLicences = new List<string>();

                foreach (var p in powerIDLicenses)
                {
                    codLicences.Add(p.Code);
                }

                var sage = new Sage.ES.S200c.Common.Services();
                var licences = sage.GetLicenses(codLicences);
                // Each result is paired with the license type at the same index, so the Services
                // result must come back in the order of the requested codes.
                for (int i = 0; i < licences.Count; i++)
                {
                    if (licences[i].NumLicenses != "-1")
                    {
                        license.IsActive = true;

                        license.Licenses.Add(new License {Type = powerIDLicenses[i].Descripcion, Users = int.Parse( licences[i].NumLicenses) });
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return license;
        }

        /// <summary>
        /// GetConfigValue returns null for a missing setting, and both values are normalised to ""
        /// in that case.
        /// </summary>
        public UserAdmin GetAdmUser()
        {
            string email = "";
            string credential = "";

            try
            {
                GetConnectionString();
                using (SqlConnection db = new SqlConnection(_connectionString, _cred))
                {
                    db.Open();
                    email = GetConfigValue(db, "Email");
                    credential = GetConfigValue(db, "Credenciales");
                }

                if (email == null) email = "";
                // An empty or missing credential is returned as "" without calling GetValue.
                if (!String.IsNullOrEmpty(credential)) 
                { 
                    var sage = new Sage.ES.S200c.Common.Services();
                    credential = sage.GetValue(credential);
                } else
                {
                    credential = "";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return new UserAdmin
            {
                Name = email,
                Key = credential
            };
        }
            
        /// <summary>
        /// The two writes are separate statements, so if the second fails the Email write stays in
        /// place. Name is stored as given, while Key goes through SetValue.
        /// </summary>
        public void SetAdmUser(UserAdmin user)
        {
            try
            {
                GetConnectionString();
                using (SqlConnection db = new SqlConnection(_connectionString, _cred))
                {
                    db.Open();
                    SetConfigValue(db, "Email", user.Name);
                    var sage = new Sage.ES.S200c.Common.Services();
                    SetConfigValue(db, "Credenciales", sage.SetValue(user.Key));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public string GetVersion()
        {
            string version = "";

            try
            {
                GetConnectionString();
                using (SqlConnection db = new SqlConnection(_connectionString, _cred))
                {
                    // Gets Data version from database
                    SqlCommand cmd = db.CreateCommand();
                    // MAX always returns one row. With an empty table that row is NULL, GetString
                    // then throws, and the method returns "".
                    cmd.CommandText = "SELECT MAX(sysversionDatos) FROM lsysAplicaciones";
                    db.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    { 
                        if (reader.Read())
                        {
                            version = reader.GetString(0);
                        } 
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return version;
        }

        /// <summary>
        /// GetTenantID and GetClientSecret follow the same steps: read the item, pass non-empty
        /// text through GetValue, and otherwise return "".
        /// </summary>
        public string GetClientID()
        {
            string clientID = "";

            try
            {
                GetConnectionString();
                using (SqlConnection db = new SqlConnection(_connectionString, _cred))
                {
                    db.Open();
                    clientID = GetConfigValue(db, "ClientId");
                }

                if (!String.IsNullOrEmpty(clientID))
                {
                    var sage = new Sage.ES.S200c.Common.Services();
                    clientID = sage.GetValue(clientID);
                }
                else
                {
                    clientID = "";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return clientID;
        }

        /// <summary>
        /// SetTenantID and SetClientSecret follow the same steps: pass the value through SetValue,
        /// then update or insert the item.
        /// </summary>
        public void SetClientID(string clientID)
        {
            try
            {
                GetConnectionString();
                using (SqlConnection db = new SqlConnection(_connectionString, _cred))
                {
                    db.Open();
                    var sage = new Sage.ES.S200c.Common.Services();
                    SetConfigValue(db, "ClientId", sage.SetValue(clientID));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public string GetTenantID()
        {
            string tenantID = "";

            try
            {
                GetConnectionString();
                using (SqlConnection db = new SqlConnection(_connectionString, _cred))
                {
                    db.Open();
                    tenantID = GetConfigValue(db, "TenantId");
                }

                if (!String.IsNullOrEmpty(tenantID))
                {
                    var sage = new Sage.ES.S200c.Common.Services();
                    tenantID = sage.GetValue(tenantID);
                }
                else
                {
                    tenantID = "";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return tenantID;
        }

        public void SetTenantID(string tenantID)
        {
            try
            {
                GetConnectionString();
                using (SqlConnection db = new SqlConnection(_connectionString, _cred))
                {
                    db.Open();
                    var sage = new Sage.ES.S200c.Common.Services();
                    SetConfigValue(db, "TenantId", sage.SetValue(tenantID));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public string GetClientSecret()
        {
            string clientSecret = "";

            try
            {
                GetConnectionString();
                using (SqlConnection db = new SqlConnection(_connectionString, _cred))
                {
                    db.Open();
                    clientSecret = GetConfigValue(db, "ClientSecret");
                }

                if (!String.IsNullOrEmpty(clientSecret))
                {
                    var sage = new Sage.ES.S200c.Common.Services();
                    clientSecret = sage.GetValue(clientSecret);
                }
                else
                {
                    clientSecret = "";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return clientSecret;
        }

        public void SetClientSecret(string clientSecret)
        {
            try
            {
                GetConnectionString();
                using (SqlConnection db = new SqlConnection(_connectionString, _cred))
                {
                    db.Open();
                    var sage = new Sage.ES.S200c.Common.Services();
                    SetConfigValue(db, "ClientSecret", sage.SetValue(clientSecret));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// The next three methods delegate to Services and return "" if the call throws.
        /// </summary>
        public string GetInstallationID()
        {
            try
            {
                var sage = new Sage.ES.S200c.Common.Services();
                return sage.GetInstallationID();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return "";
        }

        public string GetCustomerCode()
        {
            try
            {
                var sage = new Sage.ES.S200c.Common.Services();
                return sage.GetCustomerCode();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return "";
        }

        public string GetNameApp()
        {
            try
            {
                var sage = new Sage.ES.S200c.Common.Services();
                return sage.GetNameApp();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Only the first call reaches Services. Later calls reuse the cached string and
        /// credential, so later changes on the Services side are not picked up by this instance.
        /// </summary>
        private string GetConnectionString()
        {
            if (_connectionString == null)
            {
                var sage = new Sage.ES.S200c.Common.Services();

                _connectionString = sage.GetConnectionString2();

                _userPWD = sage.GetPassword();
                _userID = sage.GetUserID();
                _cred = new SqlCredential(_userID, _userPWD);
            }

            return _connectionString;
        }

        /// <summary>
        /// A code counts as licensed only when Services returns at least one entry and the first
        /// entry's count is not "-1".
        /// </summary>
        private bool CheckLicense(string code)
        {
            var sage = new Sage.ES.S200c.Common.Services();
            var licences = sage.GetLicenses(new List<string>(){code});

            return (licences.Count > 0 && licences[0].NumLicenses != "-1");
        }

        /// <summary>
        /// The connection must already be open. Returns null when no row matches. TOP 1 has no
        /// ORDER BY, so if there are duplicate rows, which one is read is not fixed.
        /// </summary>
        private string GetConfigValue(SqlConnection db, string property)
        {
            string result = null;

            SqlCommand  cmd = db.CreateCommand();
            cmd.CommandText = @"SELECT TOP 1 sysContenidoIni FROM [lsysIni] WHERE 
                                    sysGrupo = 0 AND sysUsuario = 0 AND sysFicheroIni = 'Cuestionario' AND sysSeccion = 'PowerBI' AND sysItem = @property";
            cmd.Parameters.AddWithValue("property", property);

            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    result = reader.GetString(0);
                }
            }

            return result;
        }
        
        /// <summary>
        /// Works as an upsert. The UPDATE changes every matching row, and the INSERT runs only when
        /// none matched. The same command and its two parameters are reused for the INSERT.
        /// </summary>
        private void SetConfigValue(SqlConnection db, string property, string value)
        {
            SqlCommand cmd = db.CreateCommand();
            cmd.CommandText = @"UPDATE lsysIni SET sysContenidoIni= @value WHERE sysGrupo = 0 AND sysUsuario = 0 AND sysFicheroIni = 'Cuestionario' AND sysSeccion = 'PowerBI' AND sysItem = @property";
            cmd.Parameters.AddWithValue("property", property);
            cmd.Parameters.AddWithValue("value", value);
            int rowsAffected = cmd.ExecuteNonQuery();

            if (rowsAffected == 0)
            {
                cmd.CommandText = @"INSERT INTO lsysIni (sysGrupo, sysUsuario, sysFicheroIni, sysSeccion, sysItem, sysContenidoIni) VALUES (0,0, 'Cuestionario', 'PowerBI' , @property, @value)";
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Has no try block, so database errors reach the caller, which is GetLicense. Rows come
        /// back in whatever order the server returns them, and that order sets the pairing in
        /// GetLicense.
        /// </summary>
        private List<PowerIDLicense> GetLicenseTypes()
        {
            var licenses = new List<PowerIDLicense>();

            GetConnectionString();
            using (SqlConnection db = new SqlConnection(_connectionString,_cred))
            {
                SqlCommand cmd = db.CreateCommand();
                cmd.CommandText = "SELECT sysAplicacionSW, sysDescripcion FROM lsysPowerBILicenses";
                db.Open();

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        licenses.Add(new PowerIDLicense { Code = reader.GetString(0), Descripcion = reader.GetString(1) });
                    }
                }
            }

            return licenses;
        }

        /// <summary>
        /// User 1 always gets all companies. Otherwise SecurityByUser picks per-user assignments
        /// over role assignments. When none are found, the user falls back to all companies unless
        /// ReverseSecurity is set, in which case the list stays empty. One connection serves every
        /// user, and each reader is closed by its using block before the next command runs.
        /// </summary>
        private void GetCompanies(List<User> users)
        {
            GetConnectionString();
            using (SqlConnection db = new SqlConnection(_connectionString, _cred))
            {
                db.Open();
                bool byUser = IsConfigProperty(db, "SecurityByUser");
                bool reverse = IsConfigProperty(db, "ReverseSecurity");
                                           
                foreach (var user in users)
                {
                    if (user.Id == 1)
                    { 
                        GetAllCompanies(db, user);
                    }
                    else if (byUser)
                    {
                        if (GetCompaniesByUser(db, user) == 0 && !reverse)
                        {
                               GetAllCompanies(db, user);
                        }
                    }
                    else
                    { 
                        if (GetCompaniesByRole(db, user) == 0 && !reverse)
                        {
                            GetAllCompanies(db, user);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads from the General/Config section. A setting counts as on only when its text is
        /// exactly "1", and a missing row counts as off.
        /// </summary>
        private bool IsConfigProperty(SqlConnection db, string property)
        {
            bool result = false;

            SqlCommand cmd = db.CreateCommand();
            cmd.CommandText = @"SELECT TOP 1 sysContenidoIni FROM [lsysIni] WHERE 
                                    sysGrupo = 0 AND sysUsuario = 0 AND sysFicheroIni = 'General' AND sysSeccion = 'Config' AND sysItem = @property";
            cmd.Parameters.AddWithValue("property", property);

            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    result = reader.GetString(0) == "1";
                }
            }

            return result;
        }

        /// <summary>
        /// The count is of the whole Companies list. It equals the rows read only because users
        /// reach this method with an empty list.
        /// </summary>
        private int GetCompaniesByUser(SqlConnection db, User user)
        {
            SqlCommand cmd = db.CreateCommand();
            cmd.CommandText = @"SELECT sysGrupo FROM lsysEmpresasUsuario WITH(READUNCOMMITTED) WHERE sysUsuario = @userId ORDER BY sysGrupo";
            cmd.Parameters.AddWithValue("userId", user.Id);

            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    user.Companies.Add(reader.GetInt16(0));
                }
            }

            return user.Companies.Count;
        }

        /// <summary>
        /// Companies come through the user's roles. A company linked to several of the user's roles
        /// is added once for each role.
        /// </summary>
        private int GetCompaniesByRole(SqlConnection db, User user)
        {
            SqlCommand cmd = db.CreateCommand();
            cmd.CommandText = @"SELECT lsysEmpresasPerfil.sysGrupo FROM lsysEmpresasPerfil WITH(READUNCOMMITTED) INNER JOIN lsysPerfilesUsuario WITH(READUNCOMMITTED) ON lsysEmpresasPerfil.sysPerfil = lsysPerfilesUsuario.sysPerfil WHERE lsysPerfilesUsuario.sysUsuario = @userId ORDER BY lsysEmpresasPerfil.sysGrupo";
            cmd.Parameters.AddWithValue("userId", user.Id);

            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    user.Companies.Add(reader.GetInt16(0));
                }
            }

            return user.Companies.Count;
        }
        /// <summary>
        /// Adds only codes greater than 0. It appends to the list without clearing it.
        /// </summary>
        private void GetAllCompanies(SqlConnection db, User user)
        {
            SqlCommand cmd = db.CreateCommand();

            cmd.CommandText = "SELECT CodigoEmpresa FROM Empresas WITH(READUNCOMMITTED) WHERE CodigoEmpresa > 0 ORDER BY CodigoEmpresa";
            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    user.Companies.Add(reader.GetInt16(0));
                }
            }
        }
    }
}
