using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Провести сделанные отметки в журнал записей
/// </summary>
internal class CommonReporter : ICommonReporter
{
    protected readonly ILogger Logger;
    protected readonly IErrorsCollector? Errors;
    protected readonly LogLevel LogLevel;
    private readonly IDisposable? _logScope;

    public CommonReporter(ILogger logger,
                          IErrorsCollector? errors = null,
                          LogLevel logLevel = LogLevel.Error,
                          IDisposable? logScope = null)
    {
        Logger = logger;
        Errors = errors;
        LogLevel = logLevel;
        _logScope = logScope;
    }

    /// <summary>
    /// Set once an error or a cancellation has been reported.
    /// </summary>
    protected bool Failed { get; private set; }

    /// <summary>
    /// Ends the log scope the factory opened for this reporter.
    /// </summary>
    public void Dispose()
    {
        _logScope?.Dispose();
    }

    public void OperationCanceled()
    {
        Failed = true;
        Errors?.OperationCanceled();
        Logger.LogTrace(Resource.OperationCanceledError);
    }

    public void UnknownError(Exception ex)
    {
        AddError(ex, Resource.UnknownError + ": " + ex.Message, StatusCodes.Status500InternalServerError);
    }

    public void NotImplemented(string operationDescription = "")
    {
        AddError(string.Format(Resource.NotImplementedTemplate, operationDescription),
                 StatusCodes.Status501NotImplemented);
    }

    public void UnsupportedType(Type type)
    {
        AddError(string.Format(Resource.UnsupportedTypeTemplate, type),
                 StatusCodes.Status500InternalServerError);
    }

    public void UnsupportedEnumValue(object value)
    {
        AddError(string.Format(Resource.UnsupportedEnumValueTemplate, value),
                 StatusCodes.Status400BadRequest);
    }

    /// <summary>
    /// Puts the message with its HTTP status code into the errors collector (when there is one) and
    /// logs it at the reporter's level.
    /// </summary>
    protected void AddError(string message, int code = 0)
    {
        Failed = true;
        Errors?.Add(message, code);
        Logger.Log(LogLevel, message);
    }

    protected void AddError(Exception? exception, string message, int code = 0)
    {
        Failed = true;
        Errors?.Add(message, code);
        Logger.Log(LogLevel, exception, message);
    }
}
