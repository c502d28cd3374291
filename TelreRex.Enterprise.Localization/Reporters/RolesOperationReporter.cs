/*
 * Adds to RepositoryReporter a 404 for a role named by its id. SearchAllUsersForRoleReporter
 * inherits it.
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
/// Reports a missing role by its id, for operations over several roles.
/// </summary>
internal class RolesOperationReporter
        : RepositoryReporter,
          IRolesOperationReporter
{
    public RolesOperationReporter(ILogger logger,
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
        // roleId becomes argument 0 of ParticularRoleNotFound. SearchAllRolesForUserReporter and
        // ServerPermissionsOperationReporter use the same template and status, so all three
        // produce the same text for the same id.
        AddError(string.Format(Resource.ParticularRoleNotFound, roleId),
                 StatusCodes.Status404NotFound);
    }
}
