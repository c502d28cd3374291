/*
 * Reports a role that is already in an events handling group, on top of the missing-group case
 * inherited from ConfigGroupOperationReporter. Constructor arguments are forwarded unchanged.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Adds the case of a role already in the group to the group errors.
/// </summary>
internal class AddRoleEntryReporter
        : ConfigGroupOperationReporter,
          IAddRoleEntryReporter
{
    public AddRoleEntryReporter(ILogger logger,
                                IErrorsCollector? errors = null,
                                LogLevel logLevel = LogLevel.Error,
                                IDisposable? logScope = null)
                             : base(logger,
                                    errors,
                                    logLevel,
                                    logScope)
    {
    }

    public void RoleEntryAlreadyExistInGroup(ConfigGroupId groupId, string groupName, RoleId roleId)
    {
        // The resource template gets the role id as {0} and the group name as {1}; 409 marks a
        // duplicate rather than bad input.
        AddError(string.Format(Resource.RoleEntryAlreadyExistInGroup, roleId, groupName),
                 StatusCodes.Status409Conflict);
    }
}
