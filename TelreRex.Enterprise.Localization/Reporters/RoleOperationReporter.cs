/*
 * Adds to RepositoryReporter a missing-role report that takes no id. CreateOrUpdateRoleReporter
 * builds on it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Reports the role the reporter was made for as missing.
/// </summary>
internal class RoleOperationReporter
        : RepositoryReporter,
          IRoleOperationReporter
{
    public RoleOperationReporter(ILogger logger,
                                 IErrorsCollector? errors = null,
                                 LogLevel logLevel = LogLevel.Error,
                                 IDisposable? logScope = null)
                              : base(logger,
                                     errors,
                                     logLevel,
                                     logScope)
    {
    }

    public void RoleNotFound()
    {
        // The text carries no id, unlike RolesOperationReporter.RoleNotFound(roleId), which
        // formats the id into ParticularRoleNotFound. The status is 404.
        AddError(Resource.RoleNotFound,
                 StatusCodes.Status404NotFound);
    }
}
