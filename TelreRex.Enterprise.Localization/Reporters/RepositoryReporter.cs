/*
 * Adds three storage failures to CommonReporter, each sent through the inherited AddError with a
 * localized text. The role, server, alarm history, query and protection key reporters here derive
 * from it and inherit these cases.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Adds the storage failures to the common errors.
/// </summary>
internal class RepositoryReporter
        : CommonReporter,
          IRepositoryReporter
{
    public RepositoryReporter(ILogger logger,
                              IErrorsCollector? errors = null,
                              LogLevel logLevel = LogLevel.Error,
                              IDisposable? logScope = null)
                   : base(logger,
                          errors,
                          logLevel,
                          logScope)
    {
    }

    /// <summary>
    /// The storage cannot be reached, so the request may succeed later: 503.
    /// </summary>
    public void ConnectionClosed(Exception? ex)
    {
        // With ex null, the text is the bare localized message and null is passed on as the
        // exception. Otherwise ": " and ex.Message follow, as in prefix + ": " + message.
        AddError(ex,
                 ex == null ? Resource.ConnectionClosedError : Resource.ConnectionClosedError + ": " + ex.Message,
                 StatusCodes.Status503ServiceUnavailable);
    }

    public void InsufficientAccessRights(Exception ex)
    {
        // Reported as 500 with the exception attached.
        AddError(ex,
                 Resource.InsufficientAccessRightsError + ": " + ex.Message,
                 StatusCodes.Status500InternalServerError);
    }

    public void DatabaseIntegrityViolated(string message)
    {
        // No exception is passed here, so the message describing the integrity violation, placed
        // after a colon, is the only detail.
        AddError(Resource.DatabaseIntegrityViolatedError + ": " + message,
                 StatusCodes.Status500InternalServerError);
    }
}
