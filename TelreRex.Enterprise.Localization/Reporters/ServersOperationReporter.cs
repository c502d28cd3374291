/*
 * Turns a server id that matched nothing into an error entry for operations over several servers.
 * The constructor hands its logger, collector, log level and scope to the base reporter unchanged.
 * ServerNotFound puts the id into a localized resource template and records the result with HTTP
 * status 404.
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
/// Reports a missing server by its id, for operations over several servers.
/// </summary>
internal class ServersOperationReporter<TId>
        : RepositoryReporter,
          IServersOperationReporter<TId>
    where TId : IServerId
{
    public ServersOperationReporter(ILogger logger,
                                    IErrorsCollector? errors = null,
                                    LogLevel logLevel = LogLevel.Error,
                                    IDisposable? logScope = null)
                                 : base(logger,
                                        errors,
                                        logLevel,
                                        logScope)
    {
    }

    public void ServerNotFound(TId serverId)
    {
        // string.Format puts the id into the ParticularServerNotFound template, so the text shown
        // is whatever formatting TId produces. The 404 code goes to AddError together with the
        // message.
        AddError(string.Format(Resource.ParticularServerNotFound, serverId),
                 StatusCodes.Status404NotFound);
    }
}
