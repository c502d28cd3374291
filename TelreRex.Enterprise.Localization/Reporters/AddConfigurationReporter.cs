/*
 * Adds one case, an existing configuration, to the errors its base reporter already reports, and
 * records it through the base's AddError. Constructor arguments are forwarded unchanged.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Adds the existing configuration case to the configuration errors.
/// </summary>
internal class AddConfigurationReporter
        : GuardantDecodeErrorReporter,
          IAddConfigurationReporter
{
    public AddConfigurationReporter(ILogger logger,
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
    /// 409 Conflict; the message takes no arguments, so it does not name the configuration that
    /// clashed.
    /// </summary>
    public void ConfigurationAlreadyExist()
    {
        AddError(Resource.ConfigurationAlreadyExist,
                 StatusCodes.Status409Conflict);
    }
}
