/*
 * Adds one case to the group errors of ConfigGroupOperationReporter: a role that the given group
 * does not contain.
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
/// Adds a role missing from the group to the group errors.
/// </summary>
internal class RoleEntryOperationReporter
        : ConfigGroupOperationReporter,
          IRoleEntryOperationReporter
{
    public RoleEntryOperationReporter(ILogger logger,
                                      IErrorsCollector? errors = null,
                                      LogLevel logLevel = LogLevel.Error,
                                      IDisposable? logScope = null)
                                   : base(logger,
                                          errors,
                                          logLevel,
                                          logScope)
    {
    }

    public void RoleNotFoundInGroup(ConfigGroupId groupId, RoleId roleId)
    {
        // groupId fills argument 0 and roleId argument 1 of the RoleNotFoundInGroup template, so
        // swapping them would mislabel both ids in the text. The status is 404.
        AddError(string.Format(Resource.RoleNotFoundInGroup, groupId, roleId),
                 StatusCodes.Status404NotFound);
    }
}
