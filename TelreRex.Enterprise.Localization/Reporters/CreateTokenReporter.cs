/*
 * Reports a failed token creation through the inherited AddError, passing the exception along with
 * the localized text and an HTTP status.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Reports a token that could not be made.
/// </summary>
internal class CreateTokenReporter
        : CommonReporter,
          ICreateTokenReporter
{
    public CreateTokenReporter(ILogger logger,
                               IErrorsCollector? errors = null,
                               LogLevel logLevel = LogLevel.Error,
                               IDisposable? logScope = null)
                            : base(logger,
                                   errors,
                                   logLevel,
                                   logScope)
    {
    }

    public void CreateTokenError(Exception ex)
    {
        // The text is the localized message with the exception's own message in parentheses, as in
        // text + " (" + message + ")". The status is 500. EventsStreamLogger builds the same text
        // but only logs it.
        AddError(ex,
                 Resource.CreateTokenError + " (" + ex.Message + ")",
                 StatusCodes.Status500InternalServerError);
    }
}
