/*
 * Tracks connected analytics servers. Callers can connect by address and password, disconnect,
 * read a server's info and key, subscribe to its events and refresh titles.
 */
using TelreRex.Enterprise.Domain.Shared;
using System.Diagnostics.CodeAnalysis;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IConnectedAnalyticsServersWatcher : IConnectedServersWatcher<AnalyticsServerId>
{
    bool TryGetServerInfo(AnalyticsServerId serverId, [NotNullWhen(true)] out AnalyticsServerInfo? serverInfo);

    bool TryGetKey(AnalyticsServerId serverId, out byte[]? key);

    /// <summary>
    /// A null result means no connection was made. getReporterErrors is a callback that gives a
    /// list of error strings or null.
    /// </summary>
    Task<AnalyticsServerDescription?> TryConnectAsync(
        ServerAddress address, string password, IConnectAnalyticsServerReporter reporter,
        Func<IReadOnlyList<string>?> getReporterErrors, CancellationToken cancellationToken);

    void TryDisconnect(AnalyticsServerId serverId);

    IAnalyticsEventsSource<AnalyticsServerId> SubscribeForEvents(
        AnalyticsServerId serverId, EventsSubscribeRequest request, IEventsSourceLogger reporter);

    Task UpdateTitles(CancellationToken cancellationToken);
}
