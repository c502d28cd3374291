/*
 * Keeps the errors of RolesOperationReporter and adds IsSuccess, which reads the inherited failure
 * state, so the caller can check the outcome of the search.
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
/// Tells the caller whether the search of a role's users ended without errors.
/// </summary>
internal class SearchAllUsersForRoleReporter
        : RolesOperationReporter,
          ISearchAllUsersForRoleReporter
{
    public SearchAllUsersForRoleReporter(RoleId roleId,
                                         ILogger logger,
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
    /// True exactly when the inherited Failed is false. It holds no state of its own, so it changes
    /// as soon as Failed does.
    /// </summary>
    public bool IsSuccess => !Failed;
}
