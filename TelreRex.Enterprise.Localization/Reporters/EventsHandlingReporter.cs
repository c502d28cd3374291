/*
 * Each method formats the alarm id into a localized template and passes the text with an HTTP
 * status to the inherited AddError. The two cases differ only in template and status.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Failures of an operator's action on one alarm: a missing alarm, a refused action and the
/// common errors.
/// </summary>
internal class EventsHandlingReporter
        : CommonReporter,
          IEventsHandlingReporter
{
    public EventsHandlingReporter(ILogger logger,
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
        // Status 404: no alarm is found for this id.
        AddError(string.Format(Resource.HandlingEventNotFound, eventId),
                 StatusCodes.Status404NotFound);
    }

    public void ActionNotAllowed(HandlingEventId eventId)
    {
        // Status 409 Conflict rather than 404 separates a refused action from an absent alarm, so
        // a caller can tell the two apart by status alone.
        AddError(string.Format(Resource.HandlingEventActionNotAllowed, eventId),
                 StatusCodes.Status409Conflict);
    }
}
