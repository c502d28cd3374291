/*
 * Adds to RepositoryReporter a 404 for a missing server. TId must implement IServerId, and the
 * audit and permissions reporters derive from it with their own server id type.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Reports a server that is not found by the id the reporter was made for.
/// </summary>
internal class ServerOperationReporter<TId>
        : RepositoryReporter,
          IServerOperationReporter
    where TId : IServerId
{
    public ServerOperationReporter(ILogger logger,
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
        // Uses the fixed ServerNotFound text with no id, whereas
        // ServerPropertiesReaderReporter.ServerNotFound(serverId) formats the id into
        // ParticularServerNotFound.
        AddError(Resource.ServerNotFound,
                 StatusCodes.Status404NotFound);
    }
}
