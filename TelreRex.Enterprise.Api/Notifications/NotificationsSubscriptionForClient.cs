/*
 * Keeps one connected user's notification stream in step with their roles: it follows the user's
 * role list and forwards server, permission, user and role events only when they concern that
 * user. The base class raises the change callbacks overridden here and provides the sender,
 * services and lifetime token. Permission changes for a held role are composed per user and sent
 * through one delayed action per server, followed by a request to resend the allowed server list.
 * Each list send filters the current snapshot by the user's roles and writes it only if it differs
 * from the last list stored. Creation registers the user as connected, and disposal unregisters
 * them and disposes the delayed actions.
 */
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.Models;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace TelreRex.Enterprise.Api.Notifications
{
    [SuppressMessage("Style", "IDE0090:Используйте \"new(...)\"", Justification = "<Ожидание>")]
    internal class NotificationsSubscriptionForClient
        : NotificationsSubscription
    {
        /// <summary>
        /// The user this stream serves; user, removal and local security events are matched against
        /// it, and permission compositions are requested for it.
        /// </summary>
        private UserId UserId { get; }
        /// <summary>
        /// Role ids used by every permission filter and role event check here; the whole list is
        /// replaced by UpdateUserRolesList rather than edited in place.
        /// </summary>
        private IReadOnlyList<RoleId> _roleIds;

        /// <summary>
        /// Holds one delayed action per server id, created on that server's first permission change
        /// for a held role and reused after that; DisposeAsync disposes and clears all three maps.
        /// </summary>
        private readonly ConcurrentDictionary<VideoServerId, DelayedAction<ServerPermissionsChangedEventArgs>> _sendNewVideoServerPermissionsAction = [];
        private readonly ConcurrentDictionary<AnalyticsServerId, DelayedAction<AnalyticsServerPermissionsChangedEventArgs>> _sendNewAnalyticsServerPermissionsAction = [];
        private readonly ConcurrentDictionary<NvrServerId, DelayedAction<NvrServerPermissionsChangedEventArgs>> _sendNewNvrServerPermissionsAction = [];

        /// <summary>
        /// The last list written per server kind, starting empty. If the first filtered result is
        /// also empty it equals this value, so nothing is sent; a first result of [A] differs and
        /// is sent.
        /// </summary>
        private IReadOnlyList<ServerDescription<VideoServerId>> _previousVideoServersList = Array.Empty<ServerDescription<VideoServerId>>();
        private IReadOnlyList<ServerDescription<AnalyticsServerId>> _previousAnalyticsServersList = Array.Empty<ServerDescription<AnalyticsServerId>>();
        private IReadOnlyList<ServerDescription<NvrServerId>> _previousNvrServersList = Array.Empty<ServerDescription<NvrServerId>>();

        /// <summary>
        /// Private because the role list must be loaded asynchronously first; CreateAsync loads it
        /// and then calls this constructor.
        /// </summary>
        private NotificationsSubscriptionForClient(
            UserId userId,
            IReadOnlyList<RoleId> roleIds,
            IVideoServersConfigurationRepository videoServersRepository,
            IAnalyticsServersConfigurationRepository analyticsServersRepository,
            INvrServersConfigurationRepository nvrServersRepository,
            IVideoServersPermissionsService videoServersPermissionsService,
            IAnalyticsServersPermissionsService analyticsServersPermissionsService,
            INvrServersPermissionsService nvrServersPermissionsService,
            IConnectedVideoServersWatcher connectedVideoServers,
            IConnectedAnalyticsServersWatcher connectedAnalyticsServers,
            IConnectedNvrServersWatcher connectedNvrServers,
            IConnectedUsersWatcher connectedUsers,
            IUsersRepository usersRepository,
            IRolesRepository rolesRepository,
            INotificationsSender sseSender,
            IWebApiReportersFactory reportersFactory,
            CancellationToken cancellationToken
        )
            : base(
                videoServersRepository,
                analyticsServersRepository,
                nvrServersRepository,
                videoServersPermissionsService,
                analyticsServersPermissionsService,
                nvrServersPermissionsService,
                connectedVideoServers,
                connectedAnalyticsServers,
                connectedNvrServers,
                connectedUsers,
                usersRepository,
                rolesRepository,
                sseSender,
                reportersFactory,
                cancellationToken
            )
        {
            UserId = userId;
            _roleIds = roleIds;
            // Marks the user as connected as soon as the stream exists; DisposeAsync makes the
            // matching OnUserDisconnected call.
            ConnectedUsers.OnUserConnected(UserId);
        }

        /// <summary>
        /// Loads the user's role ids before construction, so the instance never exists with an
        /// unloaded role list.
        /// </summary>
        public static async Task<NotificationsSubscription> CreateAsync(
            UserId userId,
            IVideoServersConfigurationRepository videoServersRepository,
            IAnalyticsServersConfigurationRepository analyticsServersRepository,
            INvrServersConfigurationRepository nvrServersRepository,
            IVideoServersPermissionsService videoServersPermissionsService,
            IAnalyticsServersPermissionsService analyticsServersPermissionsService,
            INvrServersPermissionsService nvrServersPermissionsService,
            IConnectedVideoServersWatcher connectedVideoServers,
            IConnectedAnalyticsServersWatcher connectedAnalyticsServers,
            IConnectedNvrServersWatcher connectedNvrServers,
            IConnectedUsersWatcher connectedUsers,
            IUsersRepository usersRepository,
            IRolesRepository rolesRepository,
            INotificationsSender sseSender,
            IWebApiReportersFactory reportersFactory,
            CancellationToken cancellationToken
        )
        {
            var roleIds = await GetRoleIdsAsync(userId, rolesRepository, reportersFactory, cancellationToken);
            return new NotificationsSubscriptionForClient(
                userId, roleIds,
                videoServersRepository,
                analyticsServersRepository,
                nvrServersRepository,
                videoServersPermissionsService,
                analyticsServersPermissionsService,
                nvrServersPermissionsService,
                connectedVideoServers,
                connectedAnalyticsServers,
                connectedNvrServers,
                connectedUsers,
                usersRepository,
                rolesRepository,
                sseSender,
                reportersFactory,
                cancellationToken
            );
        }

        /// <summary>
        /// Disconnects the user first, then disposes the delayed actions of all three server kinds,
        /// and only then runs the base disposal.
        /// </summary>
        public override ValueTask DisposeAsync()
        {
            ConnectedUsers.OnUserDisconnected(UserId);

            // Every delayed action created for this stream is disposed, and the map is then
            // cleared so it holds no disposed instances.
            foreach (var delayedAction in _sendNewVideoServerPermissionsAction.Values)
                delayedAction.Dispose();
            _sendNewVideoServerPermissionsAction.Clear();
            foreach (var delayedAction in _sendNewAnalyticsServerPermissionsAction.Values)
                delayedAction.Dispose();
            _sendNewAnalyticsServerPermissionsAction.Clear();
            foreach (var delayedAction in _sendNewNvrServerPermissionsAction.Values)
                delayedAction.Dispose();
            _sendNewNvrServerPermissionsAction.Clear();

            return base.DisposeAsync();
        }

        /// <summary>
        /// Passes accessors for the video list field so the shared generic method can read the last
        /// list and replace it, and uses the "servers" event name.
        /// </summary>
        protected override Task SendVideoServerListAsync(DelayedAsyncAction<int> sender, int a, CancellationToken cancellationToken)
        {
            return SendServerListAsync(
                ConnectedVideoServers,
                VideoServersPermissionsService,
                () => _previousVideoServersList,
                value => _previousVideoServersList = value,
                "servers",
                cancellationToken
            );
        }

        /// <summary>
        /// Same path as the video list, but with the analytics watcher, service and stored list and
        /// the "analytics_servers" event.
        /// </summary>
        protected override Task SendAnalyticsServerListAsync(DelayedAsyncAction<int> sender, int a, CancellationToken cancellationToken)
        {
            return SendServerListAsync(
                ConnectedAnalyticsServers,
                AnalyticsServersPermissionsService,
                () => _previousAnalyticsServersList,
                value => _previousAnalyticsServersList = value,
                "analytics_servers",
                cancellationToken
            );
        }

        /// <summary>
        /// Same path as the video list, but with the NVR watcher, service and stored list and the
        /// "nvr_servers" event.
        /// </summary>
        protected override Task SendNvrServerListAsync(DelayedAsyncAction<int> sender, int a, CancellationToken cancellationToken)
        {
            return SendServerListAsync(
                ConnectedNvrServers,
                NvrServersPermissionsService,
                () => _previousNvrServersList,
                value => _previousNvrServersList = value,
                "nvr_servers",
                cancellationToken
            );
        }

        /// <summary>
        /// Filters the watcher's current servers by the user's roles and writes the result under
        /// eventName only when it differs from the stored previous list. For example, with previous
        /// [A, B] and allowed [A, B] nothing is sent, while allowed [A] is stored and sent.
        /// </summary>
        private async Task SendServerListAsync<TServerId>(
            IConnectedServersWatcher<TServerId> serversWatcher,
            IServersPermissionsService<TServerId> permissionsService,
            Func<IReadOnlyList<ServerDescription<TServerId>>> getPreviousServersList,
            Action<IReadOnlyList<ServerDescription<TServerId>>> setPreviousServersList,
            string eventName,
            CancellationToken cancellationToken
        )
            where TServerId : IServerId
        {
            // The snapshot is taken once, so the ids passed to the filter and the descriptions
            // picked afterwards come from the same set of servers.
            var serversSnapshot = serversWatcher.GetSnapshot();
            using var reporter = ReportersFactory.CreateServersPermissionsCompositionReporter<TServerId>();
            var allowedServersIds = await permissionsService.FilterAllowedServersAsync(
                _roleIds,
                serversSnapshot.Select(desc => desc.Id).ToList(),
                reporter, cancellationToken
            );
            // Keeps the snapshot's own descriptions and order and retains only those whose ids the
            // service returned as allowed.
            var allowedServers = serversSnapshot.Where(server => allowedServersIds.Contains(server.Id)).ToList();
            // SequenceEqual compares element by element in order, so the same servers in a
            // different order, such as [B, A] against [A, B], count as a change and are sent.
            if (allowedServers.SequenceEqual(getPreviousServersList()))
                return;
            // The new list is recorded before writing, whatever the write's outcome, so the next
            // call compares against it.
            setPreviousServersList(allowedServers);
            SseSender.TryWriteObject(eventName, allowedServers);
        }

        /// <summary>
        /// These handlers run through the per-server delayed actions and write the args under an
        /// event name for each server kind.
        /// </summary>
        private void SendNewVideoServerPermissions(DelayedAction<ServerPermissionsChangedEventArgs> sender, ServerPermissionsChangedEventArgs args)
        {
            SseSender.TryWriteObject("permissions", args);
        }

        private void SendNewAnalyticsServerPermissions(DelayedAction<AnalyticsServerPermissionsChangedEventArgs> sender, AnalyticsServerPermissionsChangedEventArgs args)
        {
            SseSender.TryWriteObject("analytics_permissions", args);
        }

        private void SendNewNvrServerPermissions(DelayedAction<NvrServerPermissionsChangedEventArgs> sender, NvrServerPermissionsChangedEventArgs args)
        {
            SseSender.TryWriteObject("nvr_permissions", args);
        }

        /// <summary>
        /// Writes the SDK form of the composed local security under its own event name.
        /// </summary>
        private void SendUserComposedLocalSecurityChanged(TelreRex.Enterprise.SDK.API.UsersApi.UserLocalSecurity args)
        {
            SseSender.TryWriteObject("user_composed_local_security_changed", args);
        }

        /// <summary>
        /// Ignores changes to roles the user does not hold. Otherwise it composes the user's
        /// permissions for the server across roles, passes them to that server's delayed action,
        /// and triggers the list action, because the change may add or remove the server from the
        /// allowed list.
        /// </summary>
        protected override async void OnVideoServerPermissionsChanged(RoleIdentity role, VideoServerId serverId, ServerPermissions permissions)
        {
            if (!_roleIds.Contains(role.Id))
                return;
            using var reporter = ReportersFactory.CreateServerPermissionsCompositionReporter(UserId, serverId);
            var composedPermissions = await VideoServersPermissionsService.TryGetServerPermissionsCompositionAsync(
                UserId, serverId, reporter, LifeTime.Token);
            // A null composition ends the handler, so neither a permission event nor a list
            // refresh follows.
            if (composedPermissions == null)
                return;
            // GetOrAdd reuses the server's existing delayed action, created with a one-second
            // delay, so repeated changes to the same server go through one instance.
            _sendNewVideoServerPermissionsAction
                .GetOrAdd(serverId, _ => new DelayedAction<ServerPermissionsChangedEventArgs>(SendNewVideoServerPermissions, TimeSpan.FromSeconds(1)))
                .Invoke(new ServerPermissionsChangedEventArgs(serverId, role.Id, composedPermissions));
            SendVideoServerListAction.Invoke();
        }

        /// <summary>
        /// Same flow as the video handler, with the analytics permission service, map and list
        /// action.
        /// </summary>
        protected override async void OnAnalyticsServerPermissionsChanged(RoleIdentity role, AnalyticsServerId serverId, AnalyticsServerPermissions permissions)
        {
            if (!_roleIds.Contains(role.Id))
                return;
            using var reporter = ReportersFactory.CreateServerPermissionsCompositionReporter(UserId, serverId);
            var composedPermissions = await AnalyticsServersPermissionsService.TryGetServerPermissionsCompositionAsync(
                UserId, serverId, reporter, LifeTime.Token);
            if (composedPermissions == null)
                return;
            _sendNewAnalyticsServerPermissionsAction
                .GetOrAdd(serverId, _ => new DelayedAction<AnalyticsServerPermissionsChangedEventArgs>(SendNewAnalyticsServerPermissions, TimeSpan.FromSeconds(1)))
                .Invoke(new AnalyticsServerPermissionsChangedEventArgs(serverId, role.Id, composedPermissions.Value));
            SendAnalyticsServerListAction.Invoke();
        }

        /// <summary>
        /// Same flow as the video handler, with the NVR permission service, map and list action.
        /// </summary>
        protected override async void OnNvrServerPermissionsChanged(RoleIdentity role, NvrServerId serverId, NvrServerPermissions permissions)
        {
            if (!_roleIds.Contains(role.Id))
                return;
            using var reporter = ReportersFactory.CreateServerPermissionsCompositionReporter(UserId, serverId);
            var composedPermissions = await NvrServersPermissionsService.TryGetServerPermissionsCompositionAsync(
                UserId, serverId, reporter, LifeTime.Token);
            if (composedPermissions == null)
                return;
            _sendNewNvrServerPermissionsAction
                .GetOrAdd(serverId, _ => new DelayedAction<NvrServerPermissionsChangedEventArgs>(SendNewNvrServerPermissions, TimeSpan.FromSeconds(1)))
                .Invoke(new NvrServerPermissionsChangedEventArgs(serverId, role.Id, composedPermissions));
            SendNvrServerListAction.Invoke();
        }

        /// <summary>
        /// Sends a removal only when the user's roles allowed this server, so users who never saw
        /// the server get no event.
        /// </summary>
        protected override async void OnVideoServerRemoved(VideoServerId serverId)
        {
            using var reporter = ReportersFactory.CreateServerPermissionsOperationReporter(serverId);
            if (await VideoServersPermissionsService.IsServerAllowedAsync(_roleIds, serverId, reporter, LifeTime.Token))
                SendVideoServerRemoved(serverId);
        }

        /// <summary>
        /// Analytics counterpart of the video removal check.
        /// </summary>
        protected override async void OnAnalyticsServerRemoved(AnalyticsServerId serverId)
        {
            using var reporter = ReportersFactory.CreateServerPermissionsOperationReporter(serverId);
            if (await AnalyticsServersPermissionsService.IsServerAllowedAsync(_roleIds, serverId, reporter, LifeTime.Token))
                SendAnalyticsServerRemoved(serverId);
        }

        /// <summary>
        /// NVR counterpart of the video removal check.
        /// </summary>
        protected override async void OnNvrServerRemoved(NvrServerId serverId)
        {
            using var reporter = ReportersFactory.CreateServerPermissionsOperationReporter(serverId);
            if (await NvrServersPermissionsService.IsServerAllowedAsync(_roleIds, serverId, reporter, LifeTime.Token))
                SendNvrServerRemoved(serverId);
        }

        /// <summary>
        /// Only removal of this stream's own user is forwarded.
        /// </summary>
        protected override void OnUserRemoved(UserIdentity user)
        {
            if (user.Id == UserId)
                SendUserRemoved(user);
        }

        /// <summary>
        /// Reloads the role list when the changed role is one the user holds, lists the user
        /// directly, or has a child role the user holds; for example, a new child role added under
        /// an unrelated parent still matches the third condition when the user holds that child.
        /// </summary>
        protected override void OnRoleRelationsChanged(RoleGraphEntry role)
        {
            if (_roleIds.Contains(role.Description.Identity.Id)
                || role.Users.Any(u => (u.Id == UserId))
                || role.ChildRoles.Any(r => _roleIds.Contains(r.Id)))
            {
                UpdateUserRolesList();
            }
        }

        /// <summary>
        /// Ignores roles the user does not hold. Otherwise it reloads the user to get their own
        /// local security and sends the composition; if the user is no longer found, nothing is
        /// sent.
        /// </summary>
        protected override async void OnRoleLocalSecurityChanged(RoleLocalSecurity role)
        {
            if (_roleIds.Contains(role.Identity.Id))
            {
                using var userReporter = ReportersFactory.CreateUserOperationReporter(UserId);
                var user = await UsersRepository.TryGetUserByIdAsync(UserId, userReporter, LifeTime.Token);
                if (user == null)
                    return;
                await SendComposedLocalSecurity(new UserLocalSecurity(user.UserIdentity, user.Properties.LocalSecurity));
            }
        }

        /// <summary>
        /// Reloads the role list only when the removed role is among the user's current ones.
        /// </summary>
        protected override void OnRoleRemoved(RoleIdentity role)
        {
            if (_roleIds.Contains(role.Id))
                UpdateUserRolesList();
        }

        /// <summary>
        /// Role property changes are ignored by this stream.
        /// </summary>
        protected override void OnRolePropertiesChanged(RoleDescription role)
        {
        }

        /// <summary>
        /// User property changes are ignored by this stream.
        /// </summary>
        protected override void OnUserPropertiesChanged(UserDescription user)
        {
        }

        /// <summary>
        /// Only the stream's own user is handled, and their new local security is composed with the
        /// roles' security.
        /// </summary>
        protected override async void OnUserLocalSecurityChanged(UserLocalSecurity userLocalSecurity)
        {
            if (userLocalSecurity.Identity.Id == UserId)
                await SendComposedLocalSecurity(userLocalSecurity);
        }

        /// <summary>
        /// Composes local security across the user's roles, combines it with the user's own local
        /// security, and sends it as an SDK object carrying the user id and name.
        /// </summary>
        private async Task SendComposedLocalSecurity(UserLocalSecurity user)
        {
            // The errors container collects failures reported during role composition, which the
            // check after the call reads.
            var errors = new LastErrorContainer();
            using var reporter = ReportersFactory.CreateRolesOperationReporter(errors);
            // здесь не используется reporter конверсии, поэтому результат который удовлетворяет 
            // ошибки конверсии (игнорирование ошибок) вернется без обработки ошибок конверсии.
            var composedRoleSecurity = await RoleHelper.GetComposedLocalSecurityOrDefaultAsync(RolesRepository, _roleIds, reporter, LifeTime.Token);
            // Any reported error stops the send, so the client receives no partial composition.
            if (errors.HasErrors)
                return;
            // The roles' composed security is the first argument and the user's own local security
            // the second.
            composedRoleSecurity = SubjectPropertiesHelper.Compose(composedRoleSecurity, user.LocalSecurity);

            SendUserComposedLocalSecurityChanged(new TelreRex.Enterprise.SDK.API.UsersApi.UserLocalSecurity(user.Identity.Id, user.Identity.UserName, Convert(composedRoleSecurity)));
        }

        /// <summary>
        /// Reloads role ids on a background task tied to the stream's lifetime token and replaces
        /// _roleIds in one assignment. Events handled before the reload finishes still use the
        /// previous list.
        /// </summary>
        private void UpdateUserRolesList()
        {
            TaskHelper.SafeRunTask(async cancellationToken =>
            {
                _roleIds = await GetRoleIdsAsync(UserId, RolesRepository, ReportersFactory, cancellationToken);
            }, LifeTime.Token);
        }
    }
}
