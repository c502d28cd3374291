using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Permissions;

/// <summary>
/// A user's composed permissions on analytics servers; null when no role reaches the server.
/// </summary>
public interface IAnalyticsServersPermissionsService :
    IServersPermissionsEnhancedService<AnalyticsServerId, AnalyticsServerPermissions?, AnalyticsServerPermissions>
{
}
