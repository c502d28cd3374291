using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Api.Notifications
{
    /// <summary>
    /// Provides real-time change notifications for permissions assigned to a specific user's roles.
    /// Handles role graph updates and aggregates permission changes with debouncing.
    /// Should be disposed when no longer used to clean up event subscriptions.
    /// </summary>
    internal abstract class
        PermissionsNotificationsSubscription<TServerId, TNullablePermissions, TPermissions, TPermissionsChangedEventArgs>
        : IPermissionsNotificationsSubscription<TPermissionsChangedEventArgs>, IAsyncDisposable
        where TServerId : IServerId
    {
        private readonly UserId _userId;
        private readonly IServersPermissionsEnhancedService<TServerId, TNullablePermissions, TPermissions>
            _permissionsService;

        private readonly IRolesRepository _rolesRepository;
        private readonly IWebApiReportersFactory _reportersFactory;
        private readonly CancellationTokenSource _lifeTime;

        // 0 = active; 1 = disposed
        private int _disposed;

        /// <summary>
        /// Gets the channel for subscribing to server permission change notifications.
        /// </summary>
        public Channel<TPermissionsChangedEventArgs> NotificationsChannel { get; } =
            Channel.CreateBounded<TPermissionsChangedEventArgs>(new BoundedChannelOptions(100)
            {
                FullMode = BoundedChannelFullMode.DropOldest
            });

        /// <summary>
        /// One debouncer per server, created on first change and kept until disposal, so bursts for
        /// the same server collapse while different servers never delay each other.
        /// </summary>
        private readonly ConcurrentDictionary<TServerId, DelayedAction<TPermissionsChangedEventArgs>>
            _sendNewVideoServerPermissionsAction = new();

        protected PermissionsNotificationsSubscription(UserId userId, IReadOnlyList<RoleId> roleIds,
            IServersPermissionsEnhancedService<TServerId, TNullablePermissions, TPermissions> permissionsService,
            IRolesRepository rolesRepository, IWebApiReportersFactory reportersFactory)
        {
            _userId = userId;
            _roleIds = roleIds;
            _permissionsService = permissionsService;
            _rolesRepository = rolesRepository;
            _reportersFactory = reportersFactory;
            _lifeTime = new CancellationTokenSource();
            _rolesRepository.RoleRelationsChanged += OnRoleRelationsChanged;
        }

        /// <summary>
        /// Releases resources and stops monitoring.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            // Atomic, idempotent: only first caller proceeds
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return ValueTask.CompletedTask;
            }

            // Handlers are detached before the channel is completed and the token cancelled, so no
            // new change can start work on a subscription that is being torn down.
            UnSubscribeFromPermissionsChanged(_rolesRepository);
            _rolesRepository.RoleRelationsChanged -= OnRoleRelationsChanged;

            // Readers see the channel end here; TryComplete is used because it returns false
            // instead of throwing if the channel is already complete.
            NotificationsChannel.Writer.TryComplete();

            // Cancel before disposing the debouncers so in-flight composition lookups and role
            // refreshes stop rather than finishing against disposed state.
            _lifeTime.Cancel();
            foreach (var action in _sendNewVideoServerPermissionsAction.Values)
            {
                action.Dispose();
            }

            _sendNewVideoServerPermissionsAction.Clear();
            _lifeTime.Dispose();

            return ValueTask.CompletedTask;
        }

        protected abstract void UnSubscribeFromPermissionsChanged(IRolesRepository rolesRepository);

        /// <summary>
        /// The latest collection of role identifiers the user currently holds.
        /// </summary>
        private IReadOnlyList<RoleId> _roleIds;

        /// <summary>
        /// Shared by every CreateAsync overload. An unresolved role search yields an empty list,
        /// which makes OnPermissionsChanged ignore everything until a role-graph change refreshes
        /// it.
        /// </summary>
        protected static async Task<IReadOnlyList<RoleId>> GetRoleIdsAsync(UserId userId,
            IRolesRepository rolesRepository, IWebApiReportersFactory reportersFactory,
            CancellationToken cancellationToken)
        {
            using var rolesSearchReporter = reportersFactory.CreateSearchAllRolesForUserReporter();
            var roles = await RoleHelper.TryGetAllRolesForUserAsync(rolesRepository, userId,
                rolesSearchReporter, cancellationToken);
            return roles is null
                ? []
                : roles.Select(static r => r.Id).ToList();
        }

        /// <summary>
        /// Handles changes to the role graph. When the user's roles affecting this subscription are updated,
        /// the local role set is refreshed so that future permission change notifications remain accurate.
        /// </summary>
        private void OnRoleRelationsChanged(RoleGraphEntry role)
        {
            // Refresh only when the changed role is one the user already holds, names the user
            // directly, or is a parent of one of the user's roles; any other role-graph change
            // cannot alter this user's role set.
            if (!_roleIds.Contains(role.Description.Identity.Id) &&
                !role.Users.Any(u => u.Id == _userId) &&
                !role.ChildRoles.Any(r => _roleIds.Contains(r.Id)))
            {
                return;
            }

            // Fire-and-forget so the repository's event is not blocked by the lookup; the whole
            // list is swapped in one assignment, so readers see either the old or the new set,
            // never a partial one.
            _ = TaskHelper.SafeRunTask(async (cancellationToken) =>
            {
                _roleIds = await GetRoleIdsAsync(_userId, _rolesRepository,
                    _reportersFactory, cancellationToken);
            }, _lifeTime.Token);
        }

        /// <summary>
        /// async void because it is an event handler; it uses the lifetime token so disposal
        /// cancels the lookup.
        /// </summary>
        protected async void OnPermissionsChanged(RoleIdentity role, TServerId serverId, TPermissions permissions)
        {
            // A change to a role the user does not hold cannot affect them, so the composition
            // lookup is skipped.
            if (!_roleIds.Contains(role.Id))
            {
                return;
            }

            using var serverPermissionsReporter =
                _reportersFactory.CreateServerPermissionsCompositionReporter(_userId, serverId);
            var permissionsComposition =
                await _permissionsService.TryGetServerPermissionsCompositionAsync(_userId, serverId,
                    serverPermissionsReporter, _lifeTime.Token);
            // No composition means nothing trustworthy to send for this server, so no notice is
            // raised.
            if (permissionsComposition is null)
            {
                return;
            }

            // The notice carries the user's full composition for the server, not just the changed
            // role's permissions. With a 1 s delay, three changes within that second for one
            // server send only the last snapshot.
            _sendNewVideoServerPermissionsAction.GetOrAdd(serverId, _ =>
                    new DelayedAction<TPermissionsChangedEventArgs>(SendNewVideoServerPermissions, TimeSpan.FromSeconds(1)))
                .Invoke(CreateArgs(serverId, role.Id, Cast(permissionsComposition)));
        }

        protected abstract TPermissions Cast(TNullablePermissions permissions);

        protected abstract TPermissionsChangedEventArgs CreateArgs(TServerId serverId, RoleId roleId,
            TPermissions composition);

        /// <summary>
        /// Writes a debounced server permissions composition snapshot to the notification channel.
        /// </summary>
        /// <param name="sender">The delayed action that triggered this event.</param>
        /// <param name="args">Permissions composition snapshot from a server.</param>
        private void SendNewVideoServerPermissions(DelayedAction<TPermissionsChangedEventArgs> sender,
            TPermissionsChangedEventArgs args)
        {
            // TryWrite on a DropOldest channel of 100 never blocks; once full, the oldest unread
            // notice is discarded. After completion it returns false and the notice is lost.
            NotificationsChannel.Writer.TryWrite(args);
        }
    }
}
