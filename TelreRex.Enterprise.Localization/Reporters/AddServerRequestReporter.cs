using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Errors of approving a server that asked to be added.
/// </summary>
internal class AddServerRequestReporter
        : CommonReporter,
          IAddServerRequestReporter
{
    public AddServerRequestReporter(ILogger logger,
                                    IErrorsCollector? errors = null,
                                    LogLevel logLevel = LogLevel.Error,
                                    IDisposable? logScope = null)
                                 : base(logger,
                                        errors,
                                        logLevel,
                                        logScope)
    {
    }

    public void NoServersRequestFound()
    {
        AddError(Resource.NoServersRequestFound,
                 StatusCodes.Status404NotFound);
    }

    /// <summary>
    /// The password given does not match the server's request: 400, the caller itself is
    /// authorized.
    /// </summary>
    public void InvalidPassword()
    {
        AddError(Resource.InvalidPassword,
                 StatusCodes.Status400BadRequest);
    }
}
