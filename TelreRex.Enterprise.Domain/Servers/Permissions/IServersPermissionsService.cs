/*
 * Answers whether servers are allowed, for one server or by filtering a list, either for a user id
 * or for a list of role ids. Each overload takes a reporter that fits its input: composition
 * reporters for a user, operation reporters for roles.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Servers.Permissions;

public interface IServersPermissionsService<TServerId>
    where TServerId : IServerId
{
    Task<bool> IsServerAllowedAsync(UserId userId, TServerId serverId, IServerPermissionsCompositionReporter reporter,
        CancellationToken cancellationToken);

    Task<bool> IsServerAllowedAsync(IReadOnlyList<RoleId> roleIds, TServerId serverId, 
        IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Gives back the allowed part of servers.
    /// </summary>
    Task<IReadOnlyList<TServerId>> FilterAllowedServersAsync(
        UserId userId, IReadOnlyList<TServerId> servers,
        IServersPermissionsCompositionReporter<TServerId> reporter, CancellationToken cancellationToken);

    Task<IReadOnlyList<TServerId>> FilterAllowedServersAsync(
        IReadOnlyList<RoleId> roleIds, IReadOnlyList<TServerId> servers,
        IServersPermissionsOperationReporter<TServerId> reporter, CancellationToken cancellationToken);
}
