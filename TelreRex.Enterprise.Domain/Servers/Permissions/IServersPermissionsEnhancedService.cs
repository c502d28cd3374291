/*
 * Extends the basic permission checks for one user and server. It adds a composed permissions
 * value and a list of permission entries for that pairing, both async and reported through a
 * composition reporter.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Servers.Permissions;

public interface IServersPermissionsEnhancedService<TServerId, TNullablePermissions, TPermissions> :
    IServersPermissionsService<TServerId>
    where TServerId : IServerId
{
    Task<TNullablePermissions> TryGetServerPermissionsCompositionAsync(UserId userId, TServerId serverId,
        IServerPermissionsCompositionReporter reporter, CancellationToken cancellationToken);

    Task<IReadOnlyList<ServerPermissionsListEntry<TPermissions>>> TryGetServerPermissionsListAsync(
        UserId userId, TServerId serverId,
        IServerPermissionsCompositionReporter reporter, CancellationToken cancellationToken);
}
