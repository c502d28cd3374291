/*
 * Decides whether a user, or a given set of roles, may use an NVR server by loading each role's
 * permissions for that server from the roles repository and merging them. User-based calls first
 * resolve the user's roles through RoleHelper and then share the same per-role loop as the
 * role-based calls. The filter methods repeat the check for each server and wrap the caller's
 * reporter with that server's id, so problems are attributed to the right server. When
 * cancellation is requested, the loops stop early and return what they have collected so far
 * instead of throwing.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Services.Reporters;

namespace TelreRex.Enterprise.Services.Users;

public sealed class NvrServersPermissionsService(IRolesRepository rolesRepository)
    : INvrServersPermissionsService
{
    /// <summary>
    /// A server is allowed only when a merged result exists and its role is not None; a null
    /// result, from no granting role or a failed role lookup, counts as not allowed.
    /// </summary>
    public async Task<bool> IsServerAllowedAsync(UserId userId, NvrServerId serverId,
        IServerPermissionsCompositionReporter reporter, CancellationToken cancellationToken) =>
        await TryGetServerPermissionsCompositionAsync(userId, serverId, reporter, cancellationToken) is
        {
            Role: not NvrServerRole.None
        };

    public async Task<bool> IsServerAllowedAsync(IReadOnlyList<RoleId> roleIds, NvrServerId serverId,
        IServerPermissionsOperationReporter reporter,
        CancellationToken cancellationToken) =>
        await TryGetServerPermissionsCompositionAsync(roleIds, serverId, reporter, cancellationToken) is
        {
            Role: not NvrServerRole.None
        };

    public async Task<IReadOnlyList<NvrServerId>> FilterAllowedServersAsync(UserId userId,
        IReadOnlyList<NvrServerId> serversIds, IServersPermissionsCompositionReporter<NvrServerId> reporter,
        CancellationToken cancellationToken)
    {
        var result = new List<NvrServerId>(serversIds.Count);
        // A cancellation mid-list skips the remaining servers and returns the partial list; each
        // server gets its own wrapped reporter.
        foreach (var serverId in serversIds.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
        {
            var serverReporter = new ServerPermissionsCompositionReporterWrapper<NvrServerId>(serverId, reporter);
            var result1 = await TryGetServerPermissionsCompositionAsync(userId, serverId, serverReporter,
                cancellationToken);
            if (result1 is not null && result1.Role != NvrServerRole.None)
                result.Add(serverId);
        }

        return result;
    }

    public async Task<IReadOnlyList<NvrServerId>> FilterAllowedServersAsync(IReadOnlyList<RoleId> roleIds,
        IReadOnlyList<NvrServerId> serversIds, IServersPermissionsOperationReporter<NvrServerId> reporter,
        CancellationToken cancellationToken)
    {
        var result = new List<NvrServerId>(serversIds.Count);
        foreach (var serverId in serversIds.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
        {
            var serverReporter = new ServerPermissionsOperationReporterWrapper<NvrServerId>(serverId, reporter);
            var result1 = await TryGetServerPermissionsCompositionAsync(roleIds, serverId, serverReporter,
                cancellationToken);
            if (result1 is not null && result1.Role != NvrServerRole.None)
                result.Add(serverId);
        }

        return result;
    }

    public async Task<NvrServerPermissions?> TryGetServerPermissionsCompositionAsync(UserId userId,
        NvrServerId serverId,
        IServerPermissionsCompositionReporter reporter, CancellationToken cancellationToken)
    {
        // A null role list ends the lookup with null, which the allow checks treat as not allowed.
        var roleIds = await RoleHelper.TryGetAllRolesForUserAsync(rolesRepository, userId, reporter, cancellationToken);
        if (roleIds is null) return null;
        return await TryGetServerPermissionsCompositionAsync(roleIds.Select(static r => r.Id).ToList(),
            serverId, reporter, cancellationToken);
    }

    public async Task<IReadOnlyList<ServerPermissionsListEntry<NvrServerPermissions>>>
        TryGetServerPermissionsListAsync(
            UserId userId,
            NvrServerId serverId,
            IServerPermissionsCompositionReporter reporter,
            CancellationToken cancellationToken)
    {
        var roles =
            await RoleHelper.TryGetAllRolesForUserAsync(rolesRepository, userId, reporter, cancellationToken);
        // Without a role list, the result here is an empty list rather than null.
        if (roles is null) return [];
        return await TryGetServerPermissionsListAsync(roles, serverId, reporter, cancellationToken);
    }

    /// <summary>
    /// Возвращает <c>null</c>, если у <c>roleIds</c> нет доступов ни к какому серверу
    /// </summary>
    private async Task<NvrServerPermissions?> TryGetServerPermissionsCompositionAsync(
        IReadOnlyList<RoleId> roleIds,
        NvrServerId serverId,
        IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken)
    {
        // Roles with no permissions for this server are skipped; the rest are folded pairwise,
        // composing roles with Compose and allowing order creation if any role allows it. For
        // example, a role with CanCreateOrders false plus a role with true gives a result with
        // true. Empty input, or no granting role, returns null.
        NvrServerPermissions? result = null;
        foreach (var id in roleIds.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
        {
            var counting = await rolesRepository.TryGetServerPermissionsAsync(id, serverId, reporter,
                cancellationToken);
            // Не вычисляем взаимосвязь групп без доступа к серверу.
            if (counting is null) continue;
            // Если это первый или данная группа позволет больше чем предыдущие
            result = result is null
                ? counting
                : new NvrServerPermissions(result.Role.Compose(counting.Role),
                    result.CanCreateOrders || counting.CanCreateOrders);
        }

        return result;
    }

    private async Task<IReadOnlyList<ServerPermissionsListEntry<NvrServerPermissions>>> TryGetServerPermissionsListAsync(
        IEnumerable<RoleIdentity> roles,
        NvrServerId serverId,
        IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken)
    {
        // Unlike the composition, each granting role is kept as its own entry paired with that
        // role, so callers can see which role contributed which permissions.
        var result = new List<ServerPermissionsListEntry<NvrServerPermissions>>();
        foreach (var role in roles.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
        {
            var counting = await rolesRepository.TryGetServerPermissionsAsync(role.Id, serverId, reporter,
                cancellationToken);
            // Не вычисляем взаимосвязь групп без доступа к серверу.
            if (counting is null) continue;
            result.Add(new ServerPermissionsListEntry<NvrServerPermissions>(counting, role));
        }

        return result;
    }
}
