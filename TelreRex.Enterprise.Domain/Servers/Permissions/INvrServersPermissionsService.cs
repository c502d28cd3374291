using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Permissions;

/// <summary>
/// A user's composed permissions on recorder (NVR) servers; null when no role reaches the server.
/// </summary>
public interface INvrServersPermissionsService :
    IServersPermissionsEnhancedService<NvrServerId, NvrServerPermissions?, NvrServerPermissions>
{
}
