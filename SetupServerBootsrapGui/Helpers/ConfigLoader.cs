/*
 * Fills the bootstrapper engine's string variables from an appsettings.json file in the
 * machine-wide application data folder, or from built-in defaults. When the file is absent or
 * reading it throws, SetDefaultVariables supplies the database, admin, storage-scheme and web-port
 * values. On success each recognised top-level section is copied into named variables and
 * LOADCONFIG is set to "1".
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using Newtonsoft.Json.Linq;

namespace SetupServerBootsrapGui.Helpers
{
    class ConfigLoader
    {
        /// <summary>
        /// Resolved once per process from the common application data folder plus fixed subfolders.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torlarex", "Domination Management Server", "appsettings.json");

        internal static void LoadVariables(Engine engine)
        {
            // A missing file is not treated as an error: defaults are set and LOADCONFIG is left
            // untouched.
            if (!File.Exists(ConfigPath))
            {
                SetDefaultVariables(engine);

                return;
            }

            try
            {
                var configSettings = JObject.Parse(File.ReadAllText(ConfigPath));

                // Iterates the top-level properties; section names match case-insensitively
                // through ToLower, and unrecognised sections fall to the default branch and are
                // skipped.
                foreach (var item in configSettings)
                {
                    if (item.Value == null)
                        continue;

                    var b = item.ToString();
                    switch (item.Key.ToLower())
                    {
                        case "admin":
                            {
                                var admin = item.Value;
                                // Indexing a field that is absent yields null, and calling
                                // ToString on it throws, which lands in the catch and switches to
                                // defaults; the same holds for every field read below.
                                engine.StringVariables["USERADMIN"] = admin["Name"].ToString();
                                engine.StringVariables["PASSWORDADMIN"] = admin["Password"].ToString();
                                break;
                            }
                        case "storagescheme":
                            {
                                var storageScheme = item.Value;
                                engine.StringVariables["SCHEMEUSER"] = storageScheme["Users"].ToString();
                                engine.StringVariables["SCHEMESERVER"] = storageScheme["Servers"].ToString();
                                break;
                            }
                        case "databaseconnection":
                            {
                                var databaseConnection = item.Value;
                                engine.StringVariables["PGUSER"] = databaseConnection["User"].ToString();
                                engine.StringVariables["PGPASSWORD"] = databaseConnection["Password"].ToString();
                                engine.StringVariables["PGPORT"] = databaseConnection["Port"].ToString();
                                engine.StringVariables["PGHOST"] = databaseConnection["Host"].ToString();
                                engine.StringVariables["PGDBNAME"] = databaseConnection["DataBaseName"].ToString();
                                break;
                            }
                        case "ldapconnection":
                            {
                                var ldapConnection = item.Value;
                                engine.StringVariables["LDAPADDRESS"] = ldapConnection["Address"].ToString();
                                engine.StringVariables["LDAPPORT"] = ldapConnection["Port"].ToString();
                                engine.StringVariables["LDAPNAME"] = ldapConnection["Name"].ToString();
                                engine.StringVariables["LDAPPASSWORD"] = ldapConnection["Password"].ToString();
                                engine.StringVariables["LDAPDOMAIN"] = ldapConnection["Domain"].ToString();
                                engine.StringVariables["LDAPROOTDISTINGUISHEDNAME"] = ldapConnection["RootDistinguishedName"].ToString();
                                engine.StringVariables["LDAPROOTGROUP"] = ldapConnection["RootGroup"].ToString();
                                break;
                            }
                        case "kestrel":
                            {
                                var url = item.Value["EndPoints"]["Http"];
                                engine.StringVariables["PORTWEBGUI"] = url["Url"].ToString().Split(':').LastOrDefault();
                                break;
                            }
                        default:
                            continue;
                    }
                }

                // Set only after every section was read without an exception.
                engine.StringVariables["LOADCONFIG"] = "1";
            }
            catch (Exception ex)
            {
                // Variables already copied from the file before the failure are not cleared; the
                // defaults then overwrite the ten they cover, so LDAP values set earlier stay and
                // LOADCONFIG is not set.
                engine.Log(LogLevel.Error, "ERROR: Read configuration failed on path `" + ConfigPath + "`\n\t" + ex.Message);
                SetDefaultVariables(engine);
            }
        }

        /// <summary>
        /// Covers the PostgreSQL connection, admin account, storage schemes and web port; LDAP
        /// variables and LOADCONFIG are left as they were.
        /// </summary>
        private static void SetDefaultVariables(Engine engine)
        {
            engine.StringVariables["PGUSER"] = "enterprise";
            engine.StringVariables["PGPASSWORD"] = "enterprisePW";
            engine.StringVariables["PGPORT"] = "5432";
            engine.StringVariables["PGHOST"] = "localhost";
            engine.StringVariables["PGDBNAME"] = "ENTERPRISE_STORAGE";
            engine.StringVariables["USERADMIN"] = "admin";
            engine.StringVariables["PASSWORDADMIN"] = "admin";
            engine.StringVariables["SCHEMEUSER"] = "DB";
            engine.StringVariables["SCHEMESERVER"] = "DB";
            engine.StringVariables["PORTWEBGUI"] = "8001";
        }
    }
}
