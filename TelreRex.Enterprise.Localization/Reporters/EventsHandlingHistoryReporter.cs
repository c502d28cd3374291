/*
 * Reports an alarm id that the handling history does not contain, as a 404 through the inherited
 * AddError, on top of the storage errors inherited from RepositoryReporter.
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
/// Reports an alarm missing from the handling history.
/// </summary>
internal class EventsHandlingHistoryReporter
        : RepositoryReporter,
          IEventsHandlingHistoryReporter
{
    public EventsHandlingHistoryReporter(ILogger logger,
                                         IErrorsCollector? errors = null,
                                         LogLevel logLevel = LogLevel.Error,
                                         IDisposable? logScope = null)
                                      : base(logger,
                                             errors,
                                             logLevel,
                                             logScope)
    {
    }

    public void EventNotFound(HandlingEventId eventId)
    {
        // eventId becomes argument 0 of string.Format, so its ToString result appears in the text.
        // EventsHandlingReporter.EventNotFound builds the identical message and status.
        AddError(string.Format(Resource.HandlingEventNotFound, eventId),
                 StatusCodes.Status404NotFound);
    }
}
