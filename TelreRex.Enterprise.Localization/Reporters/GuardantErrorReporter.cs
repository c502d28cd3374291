/*
 * Adds one report to RepositoryReporter: the error text of the protection key is turned into a 500
 * through the inherited AddError.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Adds the protection key failures to the storage errors.
/// </summary>
internal class GuardantErrorReporter
        : RepositoryReporter,
          IGuardantErrorReporter
{
    public GuardantErrorReporter(ILogger logger,
                                 IErrorsCollector? errors = null,
                                 LogLevel logLevel = LogLevel.Error,
                                 IDisposable? logScope = null)
                      : base(logger,
                             errors,
                             logLevel,
                             logScope)
    {
    }

    public void GuardantError(string error)
    {
        // The error string is appended after the localized prefix and a colon. No exception is
        // passed, so this text alone carries the cause.
        AddError(Resource.GuardantError + ": " + error,
                 StatusCodes.Status500InternalServerError);
    }
}
