/*
 * Reports errors of adding and changing to-do lists by inheriting both read errors, a missing list
 * (404) and a bad name (400). It adds none of its own, only the IToDoListWriteOperationReporter
 * interface.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Errors of adding and changing to-do lists: the same as reading them.
/// </summary>
internal class ToDoListWriteOperationReporter
        : ToDoListReadOperationReporter,
          IToDoListWriteOperationReporter
{
    /// <summary>
    /// Passes the logger, the optional collector, the log level (Error by default) and the optional
    /// scope straight through. It is therefore set up exactly like the read reporter.
    /// </summary>
    public ToDoListWriteOperationReporter(ILogger logger,
                                          IErrorsCollector? errors = null,
                                          LogLevel logLevel = LogLevel.Error,
                                          IDisposable? logScope = null)
                                       : base(logger,
                                              errors,
                                              logLevel,
                                              logScope)
    {
    }
}
