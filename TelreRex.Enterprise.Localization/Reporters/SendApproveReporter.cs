using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Errors of sending a connection approve or refusal to a video server.
/// </summary>
internal class SendApproveReporter
        : CommonReporter,
          ISendApproveReporter
{
    public SendApproveReporter(ILogger logger,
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
    /// A null exception means the server did not take the approve.
    /// </summary>
    public void SendApproveError(Exception? exception = null)
    {
        AddError(exception,
                 exception == null ? Resource.SendApproveError : Resource.SendApproveError + ": " + exception.Message,
                 StatusCodes.Status500InternalServerError);
    }

    /// <summary>
    /// The refusal is sent on a best-effort basis, so its failure is only logged.
    /// </summary>
    public void SendRefuseError(Exception exception)
    {
        Logger.Log(LogLevel, exception, Resource.SendRefuseError + ": " + exception.Message);
    }

    public void TraceSendApproveSuccess()
    {
        Logger.LogTrace(Resource.SendApproveSuccess);
    }
}
