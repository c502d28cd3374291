/*
 * Reports errors of gathering a user's roles. The user errors come from UserOperationReporter, and
 * a role that cannot be found by its id is added here. ServerPermissionsCompositionReporter
 * derives from it.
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
/// Errors of collecting a user's roles: the user lookup errors and a missing role.
/// </summary>
internal class SearchAllRolesForUserReporter
        : UserOperationReporter,
          ISearchAllRolesForUserReporter
{
    public SearchAllRolesForUserReporter(ILogger logger,
                                         IErrorsCollector? errors = null,
                                         LogLevel logLevel = LogLevel.Error,
                                         IDisposable? logScope = null)
                                      : base(logger,
                                             errors,
                                             logLevel,
                                             logScope)
    {
    }

    public void RoleNotFound(RoleId roleId)
    {
        // Formats roleId as argument 0 of ParticularRoleNotFound and reports it with status 404.
        AddError(string.Format(Resource.ParticularRoleNotFound, roleId),
                 StatusCodes.Status404NotFound);
    }
}
