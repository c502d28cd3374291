/*
 * Video-server variant of the roles permissions watcher. On start it subscribes to the roles
 * repository's video-server permission change event, and on stop it unsubscribes before the base
 * cancels the shared lifetime. It computes a user's merged permissions by delegating to the video
 * servers permissions service.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.Users;

public class RolesPermissionsWatcherForVideoServers(
    IRolesRepository rolesRepository,
    IVideoServersPermissionsService permissionsRepository,
    IApprovedUsersMap<VideoServerId, IServerPermissions> usersMap,
    IUserPermissionsSender<VideoServerId, IServerPermissions> userPermissionsSender,
    IReportersFactory reportersFactory) : RolesPermissionsWatcher<VideoServerId, IServerPermissions>(rolesRepository,
    permissionsRepository, usersMap, userPermissionsSender, reportersFactory)
{
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        RolesRepository.VideoServerPermissionsChanged += RolesRepositoryOnVideoServerPermissionsChanged;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unsubscribing first means no new change handler can start once the lifetime source has been
    /// cancelled and disposed.
    /// </summary>
    public override Task StopAsync(CancellationToken cancellationToken)
    {
        RolesRepository.VideoServerPermissionsChanged -= RolesRepositoryOnVideoServerPermissionsChanged;
        return base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// The reporter and token are passed straight through to the permissions service.
    /// </summary>
    protected override async Task<IServerPermissions?> TryGetServerPermissionsCompositionAsync(UserId userId,
        VideoServerId serverId,
        IServerPermissionsCompositionReporter reporter,
        CancellationToken cancellationToken) =>
        await PermissionsRepository.TryGetServerPermissionsCompositionAsync(userId, serverId, reporter,
            cancellationToken);
}
