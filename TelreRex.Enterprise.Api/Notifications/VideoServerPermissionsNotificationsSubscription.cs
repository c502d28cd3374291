/*
 * Binds the generic permissions subscription to video servers, using ServerPermissions for both
 * the nullable and plain permission types. CreateAsync loads the user's role ids and then builds
 * the instance. The constructor wires VideoServerPermissionsChanged to the base handler, which
 * fetches the composition and queues args per server through a one-second DelayedAction.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.Models;

namespace TelreRex.Enterprise.Api.Notifications
{
    internal class VideoServerPermissionsNotificationsSubscription : PermissionsNotificationsSubscription<
        VideoServerId, ServerPermissions, ServerPermissions, ServerPermissionsChangedEventArgs>
    {
        private VideoServerPermissionsNotificationsSubscription(UserId userId, IReadOnlyList<RoleId> roleIds,
            IVideoServersPermissionsService permissionsService, IRolesRepository rolesRepository,
            IWebApiReportersFactory reportersFactory)
            : base(userId, roleIds, permissionsService, rolesRepository, reportersFactory)
        {
            // Runs after the base constructor, so role ids and the role relation handler are
            // already in place.
            rolesRepository.VideoServerPermissionsChanged += OnPermissionsChanged;
        }

        protected override void UnSubscribeFromPermissionsChanged(IRolesRepository rolesRepository)
        {
            // Called at most once from the base DisposeAsync. It must detach the same handler that
            // the constructor attached.
            rolesRepository.VideoServerPermissionsChanged -= OnPermissionsChanged;
        }

        public static async Task<IPermissionsNotificationsSubscription<ServerPermissionsChangedEventArgs>> CreateAsync(
            UserId userId,
            IVideoServersPermissionsService permissionsService, IRolesRepository rolesRepository,
            IWebApiReportersFactory reportersFactory, CancellationToken cancellationToken)
        {
            // Construction is split this way because role ids must be awaited before any event is
            // filtered. An empty list passes no events until roles refresh.
            var rolesIds = await GetRoleIdsAsync(userId, rolesRepository, reportersFactory, cancellationToken);
            return new VideoServerPermissionsNotificationsSubscription(userId, rolesIds, permissionsService,
                rolesRepository, reportersFactory);
        }

        protected override ServerPermissions Cast(ServerPermissions permissions)
        {
            // Identity conversion, because both generic permission types are ServerPermissions.
            return permissions;
        }

        protected override ServerPermissionsChangedEventArgs CreateArgs(VideoServerId serverId, RoleId roleId,
            ServerPermissions permissions)
        {
            // Receives the composed permissions for the user on this server, paired with the id of
            // the role that triggered the change.
            return new ServerPermissionsChangedEventArgs(serverId, roleId, permissions);
        }
    }
}
