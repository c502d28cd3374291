using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Permissions;

/// <summary>
/// How many of a connected video server's channels the licence covers; false when the server is
/// not connected.
/// </summary>
public delegate bool TryGetLicenseApprovedChannelsCountHandler(VideoServerId serverId, out uint licenseApprovedChannels);
