/*
 * Tries a PostgreSQL login with the given credentials and reports the role's rights. A result
 * object always comes back instead of an exception. Result is true when the connection and role
 * query succeed. It is false otherwise, with ErrorMessage set for the recognised cases.
 */
using Npgsql;
using System;
using System.Data.Common;
using System.Threading.Tasks;

namespace SetupServerBootsrapGui.Helpers
{
    /// <summary>
    /// Класс помошник для <c>PotgreSQL</c>
    /// </summary>
    class PgsqlHelper
    {
        public static async Task<PGUserInfo> CheckConnection(string host, string port, string user, string pass)
        {
            // User is filled in before the attempt so it is returned on failure too.
            PGUserInfo userInfo = new PGUserInfo();
            userInfo.User = user;

            try
            {
                var connectionConfig = new NpgsqlConnectionStringBuilder();
                connectionConfig.Host = host;
                // A non-numeric port throws FormatException here, which the general catch reports
                // through its message.
                connectionConfig.Port = int.Parse(port);
                connectionConfig.Username = user;
                connectionConfig.Password = pass;
                // Connects to the built-in postgres database, so the check works before any
                // application database exists; Timeout 3 is in seconds.
                connectionConfig.Database = "postgres";
                connectionConfig.Timeout = 3;

                using (NpgsqlConnection con = new NpgsqlConnection(connectionConfig.ToString()))
                {
                    await con.OpenAsync();

                    var sqlCommand = "SELECT r.rolname, r.rolsuper, r.rolcreatedb, r.rolcanlogin FROM pg_catalog.pg_roles r WHERE r.rolname=@rolname";
                    DbCommand cmd = con.CreateCommand();
                    cmd.CommandText = sqlCommand;

                    var roleParameter = cmd.CreateParameter();
                    roleParameter.ParameterName = "rolname";
                    // A null user becomes DBNull, and rolname = NULL matches no row.
                    roleParameter.Value = (object)user ?? DBNull.Value;
                    cmd.Parameters.Add(roleParameter);

                    using (NpgsqlDataReader Reader = (NpgsqlDataReader)await cmd.ExecuteReaderAsync())
                    {
                        // Reads at most one row; if the role is not found, the three flags keep
                        // their defaults while Result is still true.
                        while (Reader.Read())
                        {
                            var isSuperUser = (bool)Reader["rolsuper"];
                            var isCreateDb = (bool)Reader["rolcreatedb"];
                            var isCanLogin = (bool)Reader["rolcanlogin"];

                            userInfo.IsSuperUser = isSuperUser;
                            userInfo.IsCreateDb = isCreateDb;
                            userInfo.IsCanLogin = isCanLogin;
                            break;
                        }
                    }
                    con.Close();
                }
                userInfo.Result = true;
                return userInfo;
            }
            catch (PostgresException ex)
            {
                switch (ex.SqlState)
                {
                    // Both authorization codes share one message and InvalidCatalogName has its
                    // own; any other SQL state leaves ErrorMessage as it was.
                    case PostgresErrorCodes.InvalidAuthorizationSpecification:
                    case PostgresErrorCodes.InvalidPassword:
                        userInfo.ErrorMessage = "Не удалось авторизоваться с данными именем пользоваля и паролем";
                        break;
                    case PostgresErrorCodes.InvalidCatalogName:
                        userInfo.ErrorMessage = "Недействительное имя каталога";
                        break;
                    default:
                        break;
                }

                userInfo.Result = false;
                return userInfo;
            }
            catch(Exception ex)
            {
                // Non-PostgreSQL failures, such as a refused connection or a timeout, report the
                // exception text directly.
                userInfo.ErrorMessage = ex.Message;

                userInfo.Result = false;
                return userInfo;
            }
        }
    }
}
