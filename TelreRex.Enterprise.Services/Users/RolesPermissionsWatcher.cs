/*
 * Base hosted service that reacts when a role's permissions on a server change. It recomputes the
 * merged permissions of every user in that role and pushes them to users already known to hold
 * permissions for that server. Subclasses attach the change handler in StartAsync and supply the
 * composition logic. StopAsync cancels the shared lifetime token, which aborts handlers still
 * running.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Commons;

namespace TelreRex.Enterprise.Services.Users;

public abstract class RolesPermissionsWatcher<TId, TPermissions>(
    IRolesRepository rolesRepository,
    IVideoServersPermissionsService permissionsRepository,
    IApprovedUsersMap<TId, TPermissions> usersMap,
    IUserPermissionsSender<TId, TPermissions> userPermissionsSender,
    IReportersFactory reportersFactory)
    : IHostedService
    where TId : IServerId
{
    /// <summary>
    /// Cancelled and disposed in StopAsync. The video-server subclass detaches its handler before
    /// calling it, so no new handler links to the disposed source.
    /// </summary>
    private readonly CancellationTokenSource _lifeTime = new();

    public virtual Task StopAsync(CancellationToken cancellationToken)
    {
        _lifeTime.Cancel();
        _lifeTime.Dispose();
        return Task.CompletedTask;
    }

    public abstract Task StartAsync(CancellationToken cancellationToken);

    protected IRolesRepository RolesRepository => rolesRepository;
    protected IVideoServersPermissionsService PermissionsRepository => permissionsRepository;
    private IApprovedUsersMap<TId, TPermissions> UsersMap => usersMap;
    private IUserPermissionsSender<TId, TPermissions> UserPermissionsSender => userPermissionsSender;
    private IReportersFactory ReportersFactory => reportersFactory;

    protected void RolesRepositoryOnVideoServerPermissionsChanged(RoleIdentity roleIdentity, TId serverId,
        TPermissions newPermissions) =>
        TaskHelper.SafeRunTask(async () =>
        {
            // Each change is handled in the background under a 10-second limit combined with the
            // service lifetime. If the search for the role's users reports failure, the change is
            // dropped.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var combined = CancellationTokenSource.CreateLinkedTokenSource(_lifeTime.Token, timeout.Token);
            using var searchReporter = ReportersFactory.CreateSearchAllUsersForRoleReporter(roleIdentity.Id);
            var users = await RoleHelper.GetAllUsersForRoleAsync(rolesRepository, roleIdentity.Id, searchReporter,
                combined.Token);
            if (!searchReporter.IsSuccess) return;
            foreach (var userIdentity in users) await UpdatePermissions(userIdentity, serverId, combined.Token);
        }, _lifeTime.Token);

    private async Task UpdatePermissions(UserIdentity userIdentity, TId serverId,
        CancellationToken cancellationToken)
    {
        // Only users with permissions already recorded for this server are touched. New
        // permissions are stored and sent only when they differ from what was sent before; a null
        // composition leaves the user unchanged.
        if (!UsersMap.TryGetPermissions(userIdentity.Id, serverId, out var previouslySentPermissions))
            return;
        using var reporter = ReportersFactory.CreateServerPermissionsCompositionReporter<TId>(serverId);
        var permissions =
            await TryGetServerPermissionsCompositionAsync(userIdentity.Id, serverId, reporter, cancellationToken);
        if (permissions is not null && !permissions.Equals(previouslySentPermissions))
        {
            UsersMap.TryUpdate(userIdentity.Id, serverId, permissions);
            // The send is started without awaiting, so its completion and errors are not observed
            // here.
            UserPermissionsSender.SendPermissionsAsync(userIdentity, serverId, permissions, cancellationToken);
        }
    }

    protected abstract Task<TPermissions?> TryGetServerPermissionsCompositionAsync(
        UserId userId, TId serverId, IServerPermissionsCompositionReporter reporter, CancellationToken cancellationToken);
}
