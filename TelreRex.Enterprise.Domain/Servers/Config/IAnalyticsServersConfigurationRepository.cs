/*
 * Store of analytics-server configurations: the shared repository contract plus an update of a
 * stored server address, whose outcome is a bool.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;

namespace TelreRex.Enterprise.Domain.Servers.Config;

public interface IAnalyticsServersConfigurationRepository : IServersConfigurationRepository<
    AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>
{
    Task<bool> TryUpdateUriAsync(
        AnalyticsServerId serverId, ServerAddress newServerAddress,
        IServerConfigurationReporter reporter, CancellationToken cancellationToken);
}
