using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Permissions;

/// <summary>
/// Rights of users on analytics servers, composed from their roles; null when no role has any.
/// </summary>
public interface IAnalyticsServersPermissionsService :
    IServersPermissionsEnhancedService<AnalyticsServerId, AnalyticsServerPermissions?, AnalyticsServerPermissions>
{
}

/// <summary>
/// Rights of users on recorder servers, composed from their roles; null when no role has any.
/// </summary>
public interface INvrServersPermissionsService :
    IServersPermissionsEnhancedService<NvrServerId, NvrServerPermissions?, NvrServerPermissions>
{
}

/// <summary>
/// How many channels of a video server the licence lets users reach; false while the server is
/// not connected.
/// </summary>
public delegate bool TryGetLicenseApprovedChannelsCountHandler(VideoServerId serverId, out uint licenseApprovedChannels);
