/*
 * Extends the trigger-adding reporter with two outcomes of working on a stored trigger. An id that
 * matches no trigger is reported as 404, and an unexpected failure is reported as 500. Both go to
 * the inherited AddError together with their status code.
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
/// Adds a missing trigger and a stored trigger that cannot be handled to the errors of adding one.
/// </summary>
internal class TriggerOperationReporter
        : AddTriggerReporter,
          ITriggerOperationReporter
{
    public TriggerOperationReporter(ILogger logger,
                                    IErrorsCollector? errors = null,
                                    LogLevel logLevel = LogLevel.Error,
                                    IDisposable? logScope = null)
                                 : base(logger,
                                        errors,
                                        logLevel,
                                        logScope)
    {
    }

    public void TriggerNotFound(TriggerId triggerId)
    {
        AddError(string.Format(Resource.TriggerNotFound, triggerId),
                 StatusCodes.Status404NotFound);
    }

    /// <summary>
    /// Unlike the other messages, this one is built by concatenation, not from a template: the
    /// localized prefix, a colon and the given text. For example, "disk full" gives the prefix
    /// followed by ": disk full". A null message leaves just the prefix and the colon.
    /// </summary>
    public void UnexpectedError(string message)
    {
        AddError(Resource.TriggerUnexpectedError + ": " + message,
                 StatusCodes.Status500InternalServerError);
    }
}
