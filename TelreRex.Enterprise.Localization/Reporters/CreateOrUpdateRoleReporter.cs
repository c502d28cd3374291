/*
 * Reports failures of creating or changing a role. It keeps every error of RoleOperationReporter
 * and adds a conflict for a name that is already taken. Each report goes through the inherited
 * AddError with a localized text and an HTTP status.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Adds the duplicate-name case to the role lookup errors.
/// </summary>
internal class CreateOrUpdateRoleReporter
        : RoleOperationReporter,
          ICreateOrUpdateRoleReporter
{
    public CreateOrUpdateRoleReporter(ILogger logger,
                                      IErrorsCollector? errors = null,
                                      LogLevel logLevel = LogLevel.Error,
                                      IDisposable? logScope = null)
                                   : base(logger,
                                          errors,
                                          logLevel,
                                          logScope)
    {
    }

    public void RoleWithTheSameNameAlreadyExist(string name)
    {
        // The name becomes argument 0 of string.Format over the RoleAlreadyExist template, and a
        // null name is formatted as an empty string. Status 409 Conflict marks a clash with stored
        // data, not a malformed request.
        AddError(string.Format(Resource.RoleAlreadyExist, name),
                 StatusCodes.Status409Conflict);
    }
}
