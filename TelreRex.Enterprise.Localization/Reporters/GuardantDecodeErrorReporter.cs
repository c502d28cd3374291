/*
 * Extends GuardantErrorReporter, and through it the storage errors, with the ways decoding of
 * stored data can fail: data of the demo mode, data of the key mode, or an unknown encoding method
 * code. Each of these three is reported as 500 through the inherited AddError.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Adds the failures of decoding data stored under the protection key.
/// </summary>
internal class GuardantDecodeErrorReporter
        : GuardantErrorReporter,
          IGuardantDecodeErrorReporter
{
    public GuardantDecodeErrorReporter(ILogger logger,
                                       IErrorsCollector? errors = null,
                                       LogLevel logLevel = LogLevel.Error,
                                       IDisposable? logScope = null)
                            : base(logger,
                                   errors,
                                   logLevel,
                                   logScope)
    {
    }

    public void DemoModeDataDetected()
    {
        // This case and KeyModeDataDetected send a fixed localized text with no formatted
        // arguments.
        AddError(Resource.DemoModeDataDetected,
                 StatusCodes.Status500InternalServerError);
    }

    public void KeyModeDataDetected()
    {
        AddError(Resource.KeyModeDataDetected,
                 StatusCodes.Status500InternalServerError);
    }

    public void UnknownEncodeMethod(int methodCode)
    {
        // The method code is written into the text as is, at argument 0, so the message shows
        // which value was not recognized.
        AddError(string.Format(Resource.UnknownEncodeMethodTemplate, methodCode),
                 StatusCodes.Status500InternalServerError);
    }
}
