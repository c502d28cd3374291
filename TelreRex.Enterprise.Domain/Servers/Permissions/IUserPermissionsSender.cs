/*
 * Sends a user's permissions for one server. newPermissions is nullable, so a caller may pass
 * null.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Permissions;

public interface IUserPermissionsSender<in TId, in TPermissions>
    where TId : IServerId
{
    Task SendPermissionsAsync(UserIdentity userIdentity, TId serverId, TPermissions? newPermissions,
        CancellationToken cancellationToken);
}
