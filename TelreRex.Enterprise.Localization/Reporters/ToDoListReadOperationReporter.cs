/*
 * Records two errors of reading to-do lists on top of the repository reporter: an id that matches
 * no list, as 404, and a name that cannot be used, as 400. Each message is a localized template.
 * string.Format puts the value in question into it before the text goes to the inherited AddError.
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
/// Errors of reading to-do lists.
/// </summary>
internal class ToDoListReadOperationReporter
        : RepositoryReporter,
          IToDoListReadOperationReporter
{
    public ToDoListReadOperationReporter(ILogger logger,
                                         IErrorsCollector? errors = null,
                                         LogLevel logLevel = LogLevel.Error,
                                         IDisposable? logScope = null)
                                      : base(logger,
                                             errors,
                                             logLevel,
                                             logScope)
    {
    }

    public void ToDoListNotFound(ToDoListId toDoListId)
    {
        AddError(string.Format(Resource.ToDoListNotFound, toDoListId),
                 StatusCodes.Status404NotFound);
    }

    /// <summary>
    /// The name goes into the message as given, and string.Format turns a null name into an empty
    /// placeholder. The 400 code marks this as a fault of the request, unlike the 404 for a missing
    /// list.
    /// </summary>
    public void InvalidToDoListName(string name)
    {
        AddError(string.Format(Resource.InvalidToDoListName, name),
                 StatusCodes.Status400BadRequest);
    }
}
