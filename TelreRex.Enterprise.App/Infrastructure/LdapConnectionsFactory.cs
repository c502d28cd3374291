/*
 * Opens an LDAP connection to the configured domain address and binds with the configured account,
 * using basic authentication over LDAP version 3. TryCreate reports success through its return
 * value and logs any exception instead of throwing. The factory keeps the latest connection it
 * created and disposes it in Dispose, so the connection handed to the caller is also disposed
 * along with the factory.
 */
using AdStorage;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices.Protocols;

namespace TelreRex.Enterprise.App.Infrastructure
{
    public class LdapConnectionsFactory : IDisposable
    {
        private DomainConfiguration _domainConfiguration;
        private ILogger<LdapConnectionsFactory> _logger;
        private LdapConnection _connection;

        public LdapConnectionsFactory(
            DomainConfiguration configuration,
            ILogger<LdapConnectionsFactory> logger)
        {
            _domainConfiguration = configuration;
            _logger = logger;
        }

        public void Dispose()
        {
            _connection?.Dispose();
        }

        public bool TryCreate([NotNullWhen(true)] out LdapConnection? connection)
        {
            try
            {
                var config = _domainConfiguration;

                var connect = new LdapConnection(config.Address);
                var credential = new System.Net.NetworkCredential(config.Name, config.Password);

                connect.AuthType = AuthType.Basic;
                connect.SessionOptions.ProtocolVersion = 3;
                connect.SessionOptions.AutoReconnect = true;

                // Bind contacts the server and checks the credentials, so connection and login
                // failures surface here and are caught below.
                connect.Bind(credential);

                _connection = connect;
                connection = connect;

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, Localization.Reporters.ErrorsMessages.LdapConnection_creating_failed);
                // A connection object created before a failed Bind is neither stored nor returned.
                connection = null;
                return false;
            }
        }
    }
}
