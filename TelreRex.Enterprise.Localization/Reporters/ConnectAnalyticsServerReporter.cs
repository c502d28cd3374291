/*
 * Reports failures of one analytics-server connect request through the CommonReporter base, which
 * receives the logger, error collector, level and optional log scope. Messages use the same
 * resource texts and layout as the watcher logger. Each message is handed to AddError with an HTTP
 * status code: 400 for the JWT authentication failure and 500 for every other server failure.
 * Cancellation is forwarded to the base's parameterless OperationCanceled, and the id is dropped.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Localization.Properties;
using System;
using System.Diagnostics.CodeAnalysis;

namespace TelreRex.Enterprise.Localization.Reporters;
/// <summary>
/// Provide errors reporting
/// </summary>
#pragma warning disable CA1001 // Types that own disposable fields should be disposable


internal class ConnectAnalyticsServerReporter
                : CommonReporter,
                  IConnectAnalyticsServerReporter
{
    /// <summary>
    /// logLevel defaults to Error and logScope to null, and all four values are passed straight to
    /// the base.
    /// </summary>
    public ConnectAnalyticsServerReporter(ILogger logger,
                                          IErrorsCollector errors,
                                          LogLevel logLevel = LogLevel.Error,
                                          IDisposable? logScope = null)
                       : base(logger,
                              errors,
                              logLevel: logLevel,
                              logScope: logScope)
    {
    }
    #region IConnectAnalyticsServerReporter

    /// <summary>
    /// serverId is ignored; the base reports cancellation without it.
    /// </summary>
    public void OperationCanceled(AnalyticsServerId serverId)
    {
        OperationCanceled();
    }

    public void JwtAuthError(AnalyticsServerId serverId,
                             ServerAddress serverAddress,
                             string message)
    {
        // The id goes into the text and the address parameter is unused.
        var m = $"{Resource.AnalyticsServersWatcher_JwtAuthError} ({serverId}): {message}";
        // 400 is the only status in this class that is not 500.
        AddError(m,
                 StatusCodes.Status400BadRequest);
    }

    public void GetServerInfoError(AnalyticsServerId serverId,
                                   ServerAddress serverAddress,
                                   string message)
    {
        // The address goes into the text instead of the id.
        var m = $"{Resource.AnalyticsServersWatcher_GetServerInfoError} ({serverAddress}): {message}";
        AddError(m,
                 StatusCodes.Status500InternalServerError);
    }

    public void GetServerIdInvalidFormat(AnalyticsServerId serverId,
                                         ServerAddress serverAddress,
                                         string idString)
    {
        // The raw id string is quoted after the address.
        var m = $"{Resource.AnalyticsServersWatcher_GetServerIdInvalidFormat} ({serverAddress}) '{idString}'";
        AddError(m,
                 StatusCodes.Status500InternalServerError);
    }

    public void GetApiVersionInvalidFormat(AnalyticsServerId serverId,
                                           ServerAddress serverAddress,
                                           string versionString)
    {
        // The raw version string is quoted after the address.
        var m = $"{Resource.AnalyticsServersWatcher_GetApiVersionInvalidFormat} ({serverAddress}) '{versionString}'";
        AddError(m,
                 StatusCodes.Status500InternalServerError);
    }

    public void GetKeyError(AnalyticsServerId serverId,
                            ServerAddress serverAddress,
                            string message)
    {
        // The id goes into the text and the address is unused.
        var m = $"{Resource.AnalyticsServersWatcher_GetKeyError} ({serverId}): {message}";
        AddError(m,
                    StatusCodes.Status500InternalServerError);
    }

    public void AuthKeyIsNullError(AnalyticsServerId serverId,
                                   ServerAddress serverAddress)
    {
        // There is no detail text, only the resource text and the id.
        var m = $"{Resource.AnalyticsServersWatcher_KeyIsNullError} ({serverId})";
        AddError(m,
                 StatusCodes.Status500InternalServerError);
    }

    public void UpdateTitlesError(AnalyticsServerId serverId,
                                  ServerAddress serverAddress,
                                  string message)
    {
        // The resource is a format string with serverId at {0}, and the detail message is appended
        // after a colon.
        var m = string.Format(Resource.AnalyticsServersWatcher_UpdateTitlesError, serverId) +
                ": " +
                message;
        AddError(m,
                 StatusCodes.Status500InternalServerError);
    }
    #endregion IConnectAnalyticsServerReporter

}
