/*
 * Collects the errors of composing a user's rights on one server. The user and role errors come
 * through SearchAllRolesForUserReporter and UserOperationReporter, and a missing server is added
 * here. TServerId must implement IServerId.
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
/// Errors of composing a user's rights on one server: the role search errors and a missing server.
/// </summary>
internal class ServerPermissionsCompositionReporter<TServerId>
        : SearchAllRolesForUserReporter,
          IServerPermissionsCompositionReporter
    where TServerId : IServerId
{
    public ServerPermissionsCompositionReporter(ILogger logger,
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
        // Same fixed text and 404 as ServerOperationReporter.ServerNotFound. It is declared again
        // because this class derives from the role search reporters, not from
        // ServerOperationReporter.
        AddError(Resource.ServerNotFound,
                 StatusCodes.Status404NotFound);
    }
}
