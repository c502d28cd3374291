/*
 * Reports failures of logging in to a configured server identified by name, on top of
 * ServerConfigurationReporter. Each method passes a localized message and an HTTP status to
 * AddError. A wrong password gives 401, a bad key length 400, an unconfigured server 404, and an
 * exception during token creation 500.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters
{
/// <summary>
/// Провести сделанные отметки в журнал записей
/// </summary>
 internal class ServerLoginReporter
         : ServerConfigurationReporter, 
           IServerLoginReporter
{
       /// <summary>
       /// Used only to name the server in the not-found message.
       /// </summary>
       readonly string _serverName;

       public ServerLoginReporter(
        string serverName,
        ILogger logger, 
        IErrorsCollector errors, 
        LogLevel logLevel = LogLevel.Error, 
        IDisposable? logScope = null)
                    : base(logger, 
                           errors, 
                           logLevel, 
                           logScope)
        {
            _serverName = serverName;
        }

        public void InvalidPassword()
        {
            AddError(
                Resource.InvalidPassword, 
                StatusCodes.Status401Unauthorized);
        }

        public void InvalidKeyLength()
        {
            AddError(
                Resource.InvalidKeyLength, 
                StatusCodes.Status400BadRequest);
        }

        /// <summary>
        /// As an explicit interface implementation, this is reachable only through
        /// IServerConfigurationReporter. The server name comes from the constructor, not a
        /// parameter.
        /// </summary>
        void IServerConfigurationReporter.ServerNotFound()
        {
            AddError(
                string.Format(Resource.ServerNotConfiguredTemplate, _serverName), 
                StatusCodes.Status404NotFound);
        }

        public void CreateTokenError(Exception ex)
        {
            // Only the exception's Message is appended in parentheses; the stack trace is not
            // reported.
            AddError(
                Resource.CreateTokenError + " (" + ex.Message + ")",
                StatusCodes.Status500InternalServerError);
        }

    }
}
