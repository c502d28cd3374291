/*
 * Connect reporter for analytics servers, extended with an id conflict and a failed status check.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IAnalyticsServersWatcherLogger : IConnectAnalyticsServerReporter
{
    void IdConflict(AnalyticsServerId serverId, AnalyticsServerId connectedId);

    void CheckStatusError(AnalyticsServerId serverId, string message);
}
