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
/// Adds the case of a list still used by a trigger.
/// </summary>
internal class RemoveToDoListReporter
        : ToDoListReadOperationReporter,
          IRemoveToDoListReporter
{
    public RemoveToDoListReporter(ILogger logger,
                                  IErrorsCollector? errors = null,
                                  LogLevel logLevel = LogLevel.Error,
                                  IDisposable? logScope = null)
                               : base(logger,
                                      errors,
                                      logLevel,
                                      logScope)
    {
    }

    public void ListOccupied(ToDoListId toDoListId)
    {
        // The list exists but cannot be removed while a trigger uses it, so the status is 409. The
        // list id fills {0} of the template.
        AddError(string.Format(Resource.ToDoListOccupied, toDoListId),
                 StatusCodes.Status409Conflict);
    }
}
