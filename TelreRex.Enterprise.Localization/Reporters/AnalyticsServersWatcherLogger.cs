/*
 * Records failures seen while watching analytics servers in two places: a per-server error
 * collector returned by the injected factory, and the ILogger. Each method builds one message from
 * a localized resource text, the server id or address, and any detail text. It adds that message
 * to the collector for the server, then writes it to the log with the server id as a structured
 * argument, mostly at warning level. OperationCanceled does nothing for a null id. The three
 * address-based methods still log when the id is null but skip the collector. The remaining
 * methods pass the id to the factory without a check. Dispose does nothing.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Localization.Properties;
using System;
using System.Diagnostics.CodeAnalysis;

namespace TelreRex.Enterprise.Localization.Reporters
{

/// <summary>
/// Журнал событий
/// </summary>
internal class AnalyticsServersWatcherLogger : IAnalyticsServersWatcherLogger
{
    #region Fields

    private ILogger _logger;
    /// <summary>
    /// Called with the server id on each report, and the collector it returns receives the message.
    /// </summary>
    readonly Func<AnalyticsServerId, IErrorsCollector> _getErrorsCollector;

    #endregion Fields
    public AnalyticsServersWatcherLogger(ILogger logger, Func<AnalyticsServerId, IErrorsCollector> getErrorsCollector)
    {
        _logger = logger;
        _getErrorsCollector = getErrorsCollector;

    }
    #region IAnalyticsServersWatcherLogger
    public void Dispose()
    {
    }

    /// <summary>
    /// A null id means nothing is collected or logged; otherwise the text goes to the collector and
    /// to a trace-level log entry.
    /// </summary>
    public void OperationCanceled(AnalyticsServerId serverId)
    {
        if (serverId != null)
        {
            var m = Resource.OperationCanceledError;
            _getErrorsCollector(serverId).Add(m);
            // The resource text becomes part of the log template itself, and serverId fills the
            // appended {serverId} placeholder.
            _logger.LogTrace(m + " ({serverId})", serverId);
        }

    }

    public void JwtAuthError(AnalyticsServerId serverId,
                             ServerAddress serverAddress,
                             string message)
    {
        // The id appears both in the message text and as the structured log argument; the address
        // parameter is not used.
        var m = $"{Resource.AnalyticsServersWatcher_JwtAuthError} ({serverId}): {message}";
        _getErrorsCollector(serverId).Add(m);
        // The message is passed as an argument rather than as template text, so its content is not
        // parsed for placeholders.
        _logger.LogWarning("{Message} ({serverId})", m, serverId);
    }

    public void GetServerInfoError(AnalyticsServerId serverId,
                                   ServerAddress serverAddress,
                                   string message)
    {
        // The address goes into the text, so the message still identifies the server when serverId
        // is null.
        var m = $"{Resource.AnalyticsServersWatcher_GetServerInfoError} ({serverAddress}): {message}";
        // For a null id, the collector step is skipped, but the warning below is still logged.
        if (serverId != null)
        {
            _getErrorsCollector(serverId).Add(m);
        }
        _logger.LogWarning("{Message} ({serverId})", m, serverId);
    }

    public void GetServerIdInvalidFormat(AnalyticsServerId serverId,
                                         ServerAddress serverAddress,
                                         string idString)
    {
        // The raw id string is quoted so that an empty or malformed value stays visible in the
        // message.
        var m = $"{Resource.AnalyticsServersWatcher_GetServerIdInvalidFormat} ({serverAddress}) '{idString}'";
        if (serverId != null)
        {
            _getErrorsCollector(serverId).Add(m);
        }
        _logger.LogWarning("{Message} ({serverId})", m, serverId);
    }

    public void GetApiVersionInvalidFormat(AnalyticsServerId serverId,
                                           ServerAddress serverAddress,
                                           string versionString)
    {
        // Same as above for the version string: quoted, and collected only when an id is present.
        var m = $"{Resource.AnalyticsServersWatcher_GetApiVersionInvalidFormat} ({serverAddress}) '{versionString}'";
        if (serverId != null)
        {
            _getErrorsCollector(serverId).Add(m);
        }
        _logger.LogWarning("{Message} ({serverId})", m, serverId);
    }

    public void GetKeyError(AnalyticsServerId serverId,
                            ServerAddress serverAddress,
                            string message)
    {
        // Built like the JWT message, with the id in the text and the address unused.
        var m = $"{Resource.AnalyticsServersWatcher_GetKeyError} ({serverId}): {message}";
        _getErrorsCollector(serverId).Add(m);
        _logger.LogWarning("{Message} ({serverId})", m, serverId);
    }

    public void AuthKeyIsNullError(AnalyticsServerId serverId,
                                   ServerAddress serverAddress)
    {
        // There is no detail text, only the resource text and the id.
        var m = $"{Resource.AnalyticsServersWatcher_KeyIsNullError} ({serverId})";
        _getErrorsCollector(serverId).Add(m);
        _logger.LogWarning(m + " ({serverId})", serverId);
    }

    public void UpdateTitlesError(AnalyticsServerId serverId,
                                  ServerAddress serverAddress,
                                  string message)
    {
        // The resource is a format string with serverId as its only argument, so a placeholder
        // above {0} would throw FormatException; unlike the other server errors, this one is
        // logged at trace level.
        var m = string.Format(Resource.AnalyticsServersWatcher_UpdateTitlesError, serverId) + ": " + message;
        _getErrorsCollector(serverId).Add(m);
        _logger.LogTrace("{Message} ({serverId})", m, serverId);
    }

    public void IdConflict(AnalyticsServerId serverId,
                                  AnalyticsServerId connectedId)
    {
        // The text holds both ids, and the message goes to the collector of serverId, not of
        // connectedId.
        var m = $"{Resource.AnalyticsServersWatcher_IdConflict} '{serverId}' != '{connectedId}'";
        _getErrorsCollector(serverId).Add(m);
        _logger.LogWarning(m + " ({serverId})", serverId);
    }

    public void CheckStatusError(AnalyticsServerId serverId,
                                 string message)
    {
        // The id is not in the text, only in the structured log argument.
        var m = Resource.AnalyticsServersWatcher_CheckStatusError+ ": " +message;
        _getErrorsCollector(serverId).Add(m);
        _logger.LogWarning("{Message} ({serverId})", m, serverId);
    }

    #endregion IAnalyticsServersWatcherLogger
}
}
