/*
 * Reports a missing events handling group as a 404 through the base reporter's AddError.
 * AddRoleEntryReporter and AddTriggerReporter derive from it to share that case. Constructor
 * arguments are forwarded unchanged.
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
/// Reports a missing group of the events handling configuration.
/// </summary>
internal class ConfigGroupOperationReporter
        : RepositoryReporter,
          IConfigGroupOperationReporter
{
    public ConfigGroupOperationReporter(ILogger logger,
                                        IErrorsCollector? errors = null,
                                        LogLevel logLevel = LogLevel.Error,
                                        IDisposable? logScope = null)
                                     : base(logger,
                                            errors,
                                            logLevel,
                                            logScope)
    {
    }

    public void GroupNotFound(ConfigGroupId groupId)
    {
        // The template gets the group id as {0}, since only the id is passed.
        AddError(string.Format(Resource.ConfigGroupNotFound, groupId),
                 StatusCodes.Status404NotFound);
    }
}
