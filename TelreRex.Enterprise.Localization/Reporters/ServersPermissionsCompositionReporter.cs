/*
 * Adds one more error, a missing server, to the role search reporter for composing a user's rights
 * across several servers. The constructor forwards its arguments to the base unchanged. Role
 * search errors and the missing-server error therefore go through the same inherited AddError,
 * configured by the same logger, collector, level and scope.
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
/// Errors of composing a user's rights on several servers: the role search errors and a missing
/// server by its id.
/// </summary>
internal class ServersPermissionsCompositionReporter<TServerId>
        : SearchAllRolesForUserReporter,
          IServersPermissionsCompositionReporter<TServerId>
    where TServerId : IServerId
{
    public ServersPermissionsCompositionReporter(ILogger logger,
                                                 IErrorsCollector? errors = null,
                                                 LogLevel logLevel = LogLevel.Error,
                                                 IDisposable? logScope = null)
                                              : base(logger,
                                                     errors,
                                                     logLevel,
                                                     logScope)
    {
    }

    /// <summary>
    /// Gives the same message and 404 code as ServersOperationReporter.ServerNotFound. This class
    /// derives from SearchAllRolesForUserReporter rather than ServersOperationReporter, so it
    /// carries its own copy of the method.
    /// </summary>
    public void ServerNotFound(TServerId serverId)
    {
        AddError(string.Format(Resource.ParticularServerNotFound, serverId),
                 StatusCodes.Status404NotFound);
    }
}
