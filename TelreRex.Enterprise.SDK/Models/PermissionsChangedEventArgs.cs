using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;

namespace TelreRex.Enterprise.SDK.Models;

/// <summary>
/// Permissions on a video server changed through a role; for a user they are the user's whole composition.
/// </summary>
public record ServerPermissionsChangedEventArgs(VideoServerId ServerId, RoleId RoleId, ServerPermissions Permissions);

public record AnalyticsServerPermissionsChangedEventArgs(AnalyticsServerId ServerId, RoleId RoleId, AnalyticsServerPermissions Permissions);

public record NvrServerPermissionsChangedEventArgs(NvrServerId ServerId, RoleId RoleId, NvrServerPermissions Permissions);
