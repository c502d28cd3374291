/*
 * Reports errors of reading and writing a server's configuration. It inherits the decoding,
 * protection key and storage failures through GuardantDecodeErrorReporter and adds a missing
 * server.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Errors of reading and writing a server's configuration.
/// </summary>
internal class ServerConfigurationReporter
        : GuardantDecodeErrorReporter,
          IServerConfigurationReporter
{
    public ServerConfigurationReporter(ILogger logger,
                                       IErrorsCollector? errors = null,
                                       LogLevel logLevel = LogLevel.Error,
                                       IDisposable? logScope = null)
                            : base(logger,
                                   errors,
                                   logLevel,
                                   logScope)
    {
    }

    public void ServerNotFound()
    {
        // No server id is formatted in, so the fixed ServerNotFound text is used with status 404.
        AddError(Resource.ServerNotFound,
                 StatusCodes.Status404NotFound);
    }
}
