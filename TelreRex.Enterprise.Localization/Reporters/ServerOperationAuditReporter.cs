/*
 * Adds no reports of its own. It is ServerOperationReporter with the same type argument, so it
 * reports a missing server and the storage errors.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// The server operation reporter of the permissions audit requests.
/// </summary>
internal class ServerOperationAuditReporter<TServerId>
        : ServerOperationReporter<TServerId>
    where TServerId : IServerId
{
    /// <summary>
    /// Forwards all four arguments unchanged to ServerOperationReporter.
    /// </summary>
    public ServerOperationAuditReporter(ILogger logger,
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
