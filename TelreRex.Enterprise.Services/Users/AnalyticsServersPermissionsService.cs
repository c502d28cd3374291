/*
 * Works out what access a user or a set of roles has to analytics servers by asking the roles
 * repository for each role's permissions on a given server. User-based entry points first resolve
 * the user's roles through RoleHelper, then pass the role list to private overloads that loop over
 * the roles; role-based entry points skip that step. The per-role results are either kept as a
 * list of entries or folded into one value with Compose. The allow and filter methods count a
 * server as allowed only when that folded value exists and is not None. Every loop checks the
 * cancellation token before each item and, once it is set, stops and returns what it has gathered
 * so far.
 */
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Services.Reporters;

namespace TelreRex.Enterprise.Services.Users;

public sealed class AnalyticsServersPermissionsService(IRolesRepository rolesRepository) : IAnalyticsServersPermissionsService
{
    public async Task<IReadOnlyList<ServerPermissionsListEntry<AnalyticsServerPermissions>>> TryGetServerPermissionsListAsync(
        UserId userId, AnalyticsServerId serverId, IServerPermissionsCompositionReporter reporter, CancellationToken cancellationToken)
    {
        var roles = await RoleHelper.TryGetAllRolesForUserAsync(rolesRepository, userId, reporter, cancellationToken);

        // A null role list yields an empty list, the same answer as for a user whose roles grant
        // nothing on this server.
        if (roles == null)
            return [];

        return await TryGetServerPermissionsListAsync(roles, serverId, reporter, cancellationToken);
    }

    private async Task<IReadOnlyList<ServerPermissionsListEntry<AnalyticsServerPermissions>>> TryGetServerPermissionsListAsync(
        IEnumerable<RoleIdentity> roles, AnalyticsServerId serverId, IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken)
    {
        List<ServerPermissionsListEntry<AnalyticsServerPermissions>> result = [];

        // Roles with no permissions stored for the server get no entry, so the list holds at most
        // one entry per role and may be shorter than the role list.
        foreach (var role in roles.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
        {
            var permissions = await rolesRepository.TryGetServerPermissionsAsync(role.Id, serverId, reporter, cancellationToken);

            if (permissions.HasValue)
            {
                result.Add(new ServerPermissionsListEntry<AnalyticsServerPermissions>(permissions.Value, role));
            }
        }

        return result;
    }

    public async Task<bool> IsServerAllowedAsync(UserId userId, AnalyticsServerId serverId, IServerPermissionsCompositionReporter reporter, CancellationToken cancellationToken)
    {
        var composition = await TryGetServerPermissionsCompositionAsync(userId, serverId, reporter, cancellationToken);

        // Both a null composition, meaning no role had permissions stored here, and an explicit
        // None count as not allowed.
        return composition.HasValue && composition.Value != AnalyticsServerPermissions.None;
    }

    public async Task<bool> IsServerAllowedAsync(IReadOnlyList<RoleId> roleIds, AnalyticsServerId serverId, IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken)
    {
        var composition = await TryGetServerPermissionsCompositionAsync(roleIds, serverId, reporter, cancellationToken);

        return composition.HasValue && composition.Value != AnalyticsServerPermissions.None;
    }

    public async Task<IReadOnlyList<AnalyticsServerId>> FilterAllowedServersAsync(
        UserId userId, IReadOnlyList<AnalyticsServerId> serversIds, IServersPermissionsCompositionReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        var result = new List<AnalyticsServerId>(serversIds.Count);

        foreach (var serverId in serversIds.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
        {
            // Each server gets its own wrapper around the shared reporter, built from that
            // server's id, before its lookup runs.
            var innerReporter = new ServerPermissionsCompositionReporterWrapper<AnalyticsServerId>(serverId, reporter);

            // The user's roles are resolved again for every server in the list.
            var composition = await TryGetServerPermissionsCompositionAsync(userId, serverId, innerReporter, cancellationToken);

            if (composition.HasValue && composition.Value != AnalyticsServerPermissions.None)
                result.Add(serverId);
        }

        return result;
    }

    public async Task<IReadOnlyList<AnalyticsServerId>> FilterAllowedServersAsync(
        IReadOnlyList<RoleId> roleIds, IReadOnlyList<AnalyticsServerId> serversIds, IServersPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        var result = new List<AnalyticsServerId>(serversIds.Count);

        foreach (var serverId in serversIds.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
        {
            var innerReporter = new ServerPermissionsOperationReporterWrapper<AnalyticsServerId>(serverId, reporter);

            var composition = await TryGetServerPermissionsCompositionAsync(roleIds, serverId, innerReporter, cancellationToken);

            if (composition.HasValue && composition.Value != AnalyticsServerPermissions.None)
                result.Add(serverId);
        }

        return result;
    }

    public async Task<AnalyticsServerPermissions?> TryGetServerPermissionsCompositionAsync(
        UserId userId, AnalyticsServerId serverId, IServerPermissionsCompositionReporter reporter, CancellationToken cancellationToken)
    {
        var roles = await RoleHelper.TryGetAllRolesForUserAsync(rolesRepository, userId, reporter, cancellationToken);

        if (roles == null)
            return null;

        return await TryGetServerPermissionsCompositionAsync(roles.Select(r => r.Id).ToList(), serverId, reporter, cancellationToken);
    }

    private async Task<AnalyticsServerPermissions?> TryGetServerPermissionsCompositionAsync(
        IReadOnlyList<RoleId> roleIds, AnalyticsServerId serverId, IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken)
    {
        // Stays null until the first role with stored permissions is found, and stays null if no
        // role has any.
        AnalyticsServerPermissions? composition = null;

        foreach (var roleId in roleIds.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
        {
            var repositoryPermissions = await rolesRepository.TryGetServerPermissionsAsync(roleId, serverId, reporter, cancellationToken);

            if (repositoryPermissions.HasValue)
            {
                // The first hit is taken as it is and later hits are folded in, so for roles A, B
                // and C where only A and C have permissions the result is A's value composed with
                // C's.
                composition = composition == null
                    ? repositoryPermissions
                    : composition.Value.Compose(repositoryPermissions.Value);
            }
        }

        return composition;
    }
}
