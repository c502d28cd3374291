/*
 * Pushes admin-level change notifications through the notifications sender, each under a fixed
 * event name. The three list-sending overrides merge servers from the configuration repositories
 * with the watchers' live connection snapshots. Each one remembers the last list it wrote and
 * writes again only when the new list differs. The constructor subscribes to watcher events, and
 * those events reach the sends for pending server requests and online users through DelayedAction
 * objects built with a one-second delay. Permission, role and user callbacks are forwarded
 * straight to the sender. DisposeAsync removes the event subscriptions and disposes the delayed
 * actions before the base class disposes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API;
using TelreRex.Enterprise.SDK.Models;
using NvrServersApi = TelreRex.Enterprise.SDK.API.NvrServersApi;
using VideoServersApi = TelreRex.Enterprise.SDK.API.VideoServersApi;
using AnalyticsServersApi = TelreRex.Enterprise.SDK.API.AnalyticsServersApi;

namespace TelreRex.Enterprise.Api.Notifications;

using System.Linq;
using Domain.Servers;
using SDK.API.RolesApi;
using SDK.API.UsersApi;

/// <summary>
/// Admin variant of the subscription: it adds the pending-request, online-user and license events
/// on top of the base callbacks. Instances are made only through Create, because the constructor is
/// private.
/// </summary>
internal class NotificationsSubscriptionForAdmin : NotificationsSubscription
{
    /// <summary>
    /// Wraps SendRequestsList and is invoked from the video servers' RequestListChanged event.
    /// </summary>
    private readonly DelayedAction<int> _sendRequestsListAction;
    private readonly DelayedAction<int> _sendNvrRequestsListAction;
    private readonly DelayedAction<int> _sendConnectedUsersListAction;
    private readonly IServerAddressesCache<VideoServerId> _videoServerAddressesCache;
    private readonly ILicenseInformer _licenseInformer;
    /// <summary>
    /// Last raw request list seen, compared with VideoServerRequestComparer. It starts empty, so an
    /// empty first snapshot matches it and nothing is written.
    /// </summary>
    private IReadOnlyList<ServerApproveRequest> _previousRequestsList = [];
    private IReadOnlyList<NvrServerLoginRequest> _previousNvrRequestsList = [];
    /// <summary>
    /// The five _previous fields hold the last list written per event. A send is skipped when the
    /// new list equals the stored one, so repeated triggers with unchanged state produce no
    /// traffic.
    /// </summary>
    private IReadOnlyList<VideoServersApi.ServersListEntry> _previousVideoServersList = [];
    private IReadOnlyList<AnalyticsServersApi.ServersListEntry> _previousAnalyticsServersList = [];
    private IReadOnlyList<NvrServersApi.ServersListEntry> _previousNvrServersList = [];

    /// <summary>
    /// Compares requests by content, so a freshly fetched request list equal to the stored one does
    /// not trigger a resend.
    /// </summary>
    private sealed class VideoServerRequestComparer : IEqualityComparer<ServerApproveRequest>
    {
        public static readonly VideoServerRequestComparer Instance = new VideoServerRequestComparer();

        public bool Equals(ServerApproveRequest x, ServerApproveRequest y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null) return false;
            if (y is null) return false;
            // The public key is compared element by element with SequenceEqual, not by reference.
            return x.Id.Equals(y.Id) && x.Title == y.Title && x.RemoteHost.Equals(y.RemoteHost) &&
                   x.PublicKey.SequenceEqual(y.PublicKey);
        }

        /// <summary>
        /// Combines four hashes by multiplying by 397 and XOR-ing, left to right: ((h(Id)*397 ^
        /// h(Title))*397 ^ h(RemoteHost))*397 ^ h(PublicKey). Enumerable.SequenceEqual with this
        /// comparer calls only Equals, so this hash is not used by the comparisons in this class.
        /// </summary>
        public int GetHashCode(ServerApproveRequest obj) => (((obj.Id.GetHashCode() * 397) ^ obj.Title.GetHashCode()) * 397 ^ obj.RemoteHost.GetHashCode()) * 397 ^ obj.PublicKey.GetHashCode();
    }

    private sealed class NvrServerRequestComparer : IEqualityComparer<NvrServerLoginRequest>
    {
        public static readonly NvrServerRequestComparer Instance = new NvrServerRequestComparer();

        public bool Equals(NvrServerLoginRequest x, NvrServerLoginRequest y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null) return false;
            if (y is null) return false;
            // Password and SecretKey take part in equality even though neither is written to the
            // nvr_requests event. A change in either one alone still causes a resend.
            return x.ServerId.Equals(y.ServerId) && x.Title == y.Title && x.Password == y.Password && x.SecretKey.SequenceEqual(y.SecretKey);
        }

        public int GetHashCode(NvrServerLoginRequest obj) => (((obj.ServerId.GetHashCode() * 397) ^ obj.Title.GetHashCode()) * 397 ^ obj.Password.GetHashCode()) * 397 ^ obj.SecretKey.GetHashCode();
    }

    private NotificationsSubscriptionForAdmin(IVideoServersConfigurationRepository videoServersRepository, IAnalyticsServersConfigurationRepository analyticsServersRepository, INvrServersConfigurationRepository nvrServersRepository, IVideoServersPermissionsService videoServersPermissionsService, IAnalyticsServersPermissionsService analyticsServersPermissionsService, INvrServersPermissionsService nvrServersPermissionsService, IConnectedVideoServersWatcher connectedVideoServers, IConnectedAnalyticsServersWatcher connectedAnalyticsServers, IConnectedNvrServersWatcher connectedNvrServers, IConnectedUsersWatcher connectedUsers, IServerAddressesCache<VideoServerId> videoServerAddressesCache, ILicenseInformer licenseInformer, IUsersRepository usersRepository, IRolesRepository rolesRepository, INotificationsSender sseSender, IWebApiReportersFactory reportersFactory, CancellationToken cancellationToken)
        : base(videoServersRepository, analyticsServersRepository, nvrServersRepository, videoServersPermissionsService, analyticsServersPermissionsService, nvrServersPermissionsService, connectedVideoServers, connectedAnalyticsServers, connectedNvrServers, connectedUsers, usersRepository, rolesRepository, sseSender, reportersFactory, cancellationToken)
    {
        _videoServerAddressesCache = videoServerAddressesCache;
        _licenseInformer = licenseInformer;
        // The three delayed actions are created before the event subscriptions below, so a handler
        // fired right after subscribing already finds its field set.
        _sendRequestsListAction = new DelayedAction<int>(SendRequestsList, TimeSpan.FromSeconds(1));
        _sendNvrRequestsListAction = new DelayedAction<int>(SendNvrRequestsList, TimeSpan.FromSeconds(1));
        _sendConnectedUsersListAction = new DelayedAction<int>(SendConnectedUsersListChanged, TimeSpan.FromSeconds(1));
        ConnectedVideoServers.RequestListChanged += ConnectedVideoServersOnRequestsListChanged;
        ConnectedNvrServers.RequestListChanged += ConnectedNvrServersOnRequestsListChanged;
        ConnectedUsers.UsersListChanged += OnConnectedUsersListChanged;
        // Both the user-list change and the connected-servers-per-user change share one handler,
        // and therefore one delayed send of online_users_changed.
        ConnectedUsers.ConnectedServersOnUserChanged += OnConnectedUsersListChanged;
        ConnectedVideoServers.LicensedChannelsRemainderChanged += OnLicensedChannelsRemainderChanged;
    }

    /// <summary>
    /// Events are detached first so that no handler calls Invoke on a delayed action after it has
    /// been disposed. Base disposal runs last.
    /// </summary>
    public override ValueTask DisposeAsync()
    {
        ConnectedVideoServers.RequestListChanged -= ConnectedVideoServersOnRequestsListChanged;
        ConnectedNvrServers.RequestListChanged -= ConnectedNvrServersOnRequestsListChanged;
        ConnectedUsers.UsersListChanged -= OnConnectedUsersListChanged;
        ConnectedUsers.ConnectedServersOnUserChanged -= OnConnectedUsersListChanged;
        ConnectedVideoServers.LicensedChannelsRemainderChanged -= OnLicensedChannelsRemainderChanged;
        _sendRequestsListAction.Dispose();
        _sendNvrRequestsListAction.Dispose();
        _sendConnectedUsersListAction.Dispose();
        return base.DisposeAsync();
    }

    /// <summary>
    /// Static factory that returns the base type and passes every dependency through to the private
    /// constructor unchanged.
    /// </summary>
    public static NotificationsSubscription Create(IVideoServersConfigurationRepository videoServersRepository, IAnalyticsServersConfigurationRepository analyticsServersRepository, INvrServersConfigurationRepository nvrServersRepository,
        IVideoServersPermissionsService videoServersPermissionsService, IAnalyticsServersPermissionsService analyticsServersPermissionsService, INvrServersPermissionsService nvrServersPermissionsService,
        IConnectedVideoServersWatcher connectedVideoServers, IConnectedAnalyticsServersWatcher connectedAnalyticsServers, IConnectedNvrServersWatcher connectedNvrServers, IConnectedUsersWatcher connectedUsers,
        IServerAddressesCache<VideoServerId> videoServerAddressesCache, ILicenseInformer licenseInformer, IUsersRepository usersRepository, IRolesRepository rolesRepository,
        INotificationsSender sseSender, IWebApiReportersFactory reportersFactory, CancellationToken cancellationToken)
    {
        return new NotificationsSubscriptionForAdmin(videoServersRepository, analyticsServersRepository, nvrServersRepository, videoServersPermissionsService, analyticsServersPermissionsService, nvrServersPermissionsService, connectedVideoServers, connectedAnalyticsServers, connectedNvrServers, connectedUsers, videoServerAddressesCache, licenseInformer, usersRepository, rolesRepository, sseSender, reportersFactory, cancellationToken);
    }

    /// <summary>
    /// Builds the "servers" list from the configured video servers only. A connected server missing
    /// from the repository does not appear in the list.
    /// </summary>
    protected override async Task SendVideoServerListAsync(DelayedAsyncAction<int> sender, int a, CancellationToken cancellationToken)
    {
        // The connection snapshot is taken before awaiting the repository, so connected state and
        // the configuration may come from slightly different moments.
        var connectedServers = ConnectedVideoServers.GetSnapshot();
        using var reporter = ReportersFactory.CreateRepositoryReporter(null);
        var configuredVideoServers = await VideoServersRepository.GetAllAsync(reporter, cancellationToken);
        // A null result from the repository writes nothing and leaves the stored previous list
        // untouched.
        if (configuredVideoServers is null) return;
        var servers = configuredVideoServers.Select(configured => 
        {
            var desc = connectedServers.FirstOrDefault(s => s.Id == configured.ServerId);
            // The address comes from the live connection when there is one; otherwise it is looked
            // up in the address cache and may be null there.
            var address = desc?.Address ?? _videoServerAddressesCache.TryGetAddress(configured.ServerId);
            var title = configured.LastKnownTitle;
            var connected = desc is not null;
            var lastError = ConnectedVideoServers.TryGetLastError(configured.ServerId, out var errorText) ? errorText : null;
            // When no license-approved channel count is known, the entry carries null rather than
            // zero.
            var licensedChannels = ConnectedVideoServers.TryGetLicenseApprovedChannelsCount(configured.ServerId, out var channelsCount) ? channelsCount : (uint?)null;
            return new VideoServersApi.LicensedServersListEntry(configured.ServerId, address, title, connected, lastError, licensedChannels);
        }).ToList();
        // Compares entries with their default equality, in order. A list that holds the same
        // servers in another order counts as changed.
        if (servers.SequenceEqual(_previousVideoServersList)) return;
        _previousVideoServersList = servers;
        SseSender.TryWriteObject("servers", servers);
    }

    /// <summary>
    /// Same merge as the video list, except the address falls back to the configured address
    /// instead of the cache, and there is no license count.
    /// </summary>
    protected override async Task SendAnalyticsServerListAsync(DelayedAsyncAction<int> sender, int a, CancellationToken cancellationToken)
    {
        var connectedServers = ConnectedAnalyticsServers.GetSnapshot();
        using var reporter = ReportersFactory.CreateRepositoryReporter(null);
        var configuredAnalyticsServers = await AnalyticsServersRepository.GetAllAsync(reporter, cancellationToken);
        if (configuredAnalyticsServers is null) return;
        var servers = configuredAnalyticsServers.Select(configured => {
            var desc = connectedServers.FirstOrDefault(s => s.Id == configured.ServerId);
            var connected = desc is not null;
            var address = desc?.Address ?? configured.Address;
            var lastError = ConnectedAnalyticsServers.TryGetLastError(configured.ServerId, out var errorText) ? errorText : null;
            return new AnalyticsServersApi.ServersListEntry(configured.ServerId, address, configured.LastKnownTitle, connected, lastError);
        }).ToList();
        if (servers.SequenceEqual(_previousAnalyticsServersList)) return;
        _previousAnalyticsServersList = servers;
        SseSender.TryWriteObject("analytics_servers", servers);
    }

    /// <summary>
    /// NVR entries carry no address, only the id, the last known title, the connected flag and the
    /// last error.
    /// </summary>
    protected override async Task SendNvrServerListAsync(DelayedAsyncAction<int> sender, int a, CancellationToken cancellationToken)
    {
        var connectedServers = ConnectedNvrServers.GetSnapshot();
        using var reporter = ReportersFactory.CreateRepositoryReporter(null);
        var configuredServers = await NvrServersRepository.GetAllAsync(reporter, cancellationToken);
        if (configuredServers is null) return;
        var servers = configuredServers.Select(configured =>
        {
            var desc = connectedServers.FirstOrDefault(s => s.Id == configured.ServerId);
            var title = configured.LastKnownTitle;
            var connected = desc is not null;
            var lastError = ConnectedNvrServers.TryGetLastError(configured.ServerId, out var errorText) ? errorText : null;
            return new NvrServersApi.ServersListEntry(configured.ServerId, title, connected, lastError);
        }).ToList();
        if (servers.SequenceEqual(_previousNvrServersList)) return;
        _previousNvrServersList = servers;
        SseSender.TryWriteObject("nvr_servers", servers);
    }

    /// <summary>
    /// Ignores the event arguments. Every change, whatever it was, just requests a delayed resend
    /// with a dummy argument of 0.
    /// </summary>
    private void ConnectedVideoServersOnRequestsListChanged(IConnectedVideoServersWatcher sender, ServersListChangedArgs<VideoServerIdentity> args)
    {
        _sendRequestsListAction.Invoke(0);
    }

    private void ConnectedNvrServersOnRequestsListChanged(IConnectedNvrServersWatcher sender, ServersListChangedArgs<NvrServerIdentity> args)
    {
        _sendNvrRequestsListAction.Invoke(0);
    }

    /// <summary>
    /// Compares the raw requests, which include the public key, but writes entries without the key.
    /// So a change in the key alone still sends an update that looks unchanged to the client.
    /// </summary>
    private void SendRequestsList(DelayedAction<int> sender, int a)
    {
        var requests = ConnectedVideoServers.GetRequests();
        if (requests.SequenceEqual(_previousRequestsList, VideoServerRequestComparer.Instance)) return;
        // Stores the raw domain requests, not the mapped API entries, so the next comparison uses
        // the same comparer on the same type.
        _previousRequestsList = requests;
        SseSender.TryWriteObject("requests", requests.Select(r => new VideoServersApi.RequestsListEntry(r.Timestamp, r.Id, r.RemoteHost, r.Title)).ToList());
    }

    /// <summary>
    /// Fetches new-server requests from the NVR watcher and deduplicates them with
    /// NvrServerRequestComparer before writing "nvr_requests".
    /// </summary>
    private void SendNvrRequestsList(DelayedAction<int> sender, int a)
    {
        var requests = ConnectedNvrServers.GetNewServersRequests();
        if (requests.SequenceEqual(_previousNvrRequestsList, NvrServerRequestComparer.Instance)) return;
        _previousNvrRequestsList = requests;
        SseSender.TryWriteObject("nvr_requests", requests.Select(r => new NvrServersApi.RequestsListEntry(r.Time, r.ServerId, r.Title)));
    }

    private void OnConnectedUsersListChanged(IConnectedUsersWatcher sender)
    {
        _sendConnectedUsersListAction.Invoke(0);
    }

    /// <summary>
    /// Enriches the current online-users map using the repositories and writes
    /// "online_users_changed". It runs under LifeTime.Token rather than a per-call token.
    /// </summary>
    private async void SendConnectedUsersListChanged(DelayedAction<int> sender, int a)
    {
        var users = await Api.UsersConfig.Converters.UsersConverter.TryEnrichOnlineUsersAsync(ConnectedUsers.GetUsersMap(), VideoServersRepository, AnalyticsServersRepository, NvrServersRepository, UsersRepository, null, ReportersFactory, LifeTime.Token);
        // A null enrichment result skips the write. No empty list is sent in its place.
        if (users is not null)
            SseSender.TryWriteObject("online_users_changed", users);
    }

    /// <summary>
    /// Each base-class callback below maps onto one event write. The permission callbacks wrap the
    /// role id, the server id and the new permissions into the event-args object that is
    /// serialized.
    /// </summary>
    protected override void OnVideoServerPermissionsChanged(RoleIdentity role, VideoServerId serverId, ServerPermissions permissions) => SendVideoServerPermissionsChanged(new ServerPermissionsChangedEventArgs(serverId, role.Id, permissions));
    protected override void OnAnalyticsServerPermissionsChanged(RoleIdentity role, AnalyticsServerId serverId, AnalyticsServerPermissions permissions) => SendAnalyticsServerPermissionsChanged(new AnalyticsServerPermissionsChangedEventArgs(serverId, role.Id, permissions));
    protected override void OnNvrServerPermissionsChanged(RoleIdentity role, NvrServerId serverId, NvrServerPermissions permissions) => SendNvrServerPermissionsChanged(new NvrServerPermissionsChangedEventArgs(serverId, role.Id, permissions));
    protected override void OnVideoServerRemoved(VideoServerId serverId) => SendVideoServerRemoved(serverId);
    protected override void OnAnalyticsServerRemoved(AnalyticsServerId serverId) => SendAnalyticsServerRemoved(serverId);
    protected override void OnNvrServerRemoved(NvrServerId serverId) => SendNvrServerRemoved(serverId);
    protected override void OnUserRemoved(UserIdentity user) => SendUserRemoved(user);
    protected override void OnRoleRelationsChanged(RoleGraphEntry role) => SendRoleRelationsChanged(role.Description.Identity);
    protected override void OnRolePropertiesChanged(RoleDescription role) => SendRolePropertiesChanged(role.Identity);
    /// <summary>
    /// The domain RoleLocalSecurity is passed through Convert to get the type that
    /// SendRoleLocalSecurityChanged takes. The user variant below does the same.
    /// </summary>
    protected override void OnRoleLocalSecurityChanged(Domain.UsersConfig.RoleLocalSecurity role) => SendRoleLocalSecurityChanged(Convert(role));
    protected override void OnRoleRemoved(RoleIdentity role) => SendRoleRemoved(role);
    protected override void OnUserPropertiesChanged(Domain.UsersConfig.UserDescription user) => SendUserProfileChanged(user.UserIdentity);
    protected override void OnUserLocalSecurityChanged(Domain.UsersConfig.UserLocalSecurity userLocalSecurity) => SendUserLocalSecurityChanged(Convert(userLocalSecurity));

    #region Roles And Users (receiveing only for admins)

    /// <summary>
    /// Role events carry only the role identity, so clients must fetch the changed details
    /// themselves.
    /// </summary>
    private void SendRoleRelationsChanged(RoleIdentity args) => SseSender.TryWriteObject("role_relations_changed", args);
    private void SendRolePropertiesChanged(RoleIdentity args) => SseSender.TryWriteObject("role_properties_changed", args);
    private void SendRoleLocalSecurityChanged(RoleLocalSecurity args) => SseSender.TryWriteObject("role_local_security_changed", args);
    private void SendRoleRemoved(RoleIdentity args) => SseSender.TryWriteObject("role_removed", args);
    #region Users

    private void SendUserLocalSecurityChanged(UserLocalSecurity args) => SseSender.TryWriteObject("user_local_security_changed", args);
    #endregion

    #endregion
    #region Permissions

    /// <summary>
    /// Each server kind has its own event name: "permissions" for video servers,
    /// "analytics_permissions" and "nvr_permissions" for the others.
    /// </summary>
    private void SendVideoServerPermissionsChanged(ServerPermissionsChangedEventArgs args) => SseSender.TryWriteObject("permissions", args);
    private void SendAnalyticsServerPermissionsChanged(AnalyticsServerPermissionsChangedEventArgs args) => SseSender.TryWriteObject("analytics_permissions", args);
    private void SendNvrServerPermissionsChanged(NvrServerPermissionsChangedEventArgs args) => SseSender.TryWriteObject("nvr_permissions", args);
    #endregion

    /// <summary>
    /// The count argument is ignored. Any change just triggers a fresh full license query, which is
    /// sent as "license_info".
    /// </summary>
    private void OnLicensedChannelsRemainderChanged(int count)
    {
        // Runs on the thread pool so the watcher's event returns at once without waiting for the
        // license query.
        Task.Run(async () =>
        {
            try
            {
                // The query is bound to LifeTime.Token, so it can be cancelled when the
                // subscription's lifetime ends.
                var licenseInfo = await _licenseInformer.GetLicenseInfoAsync(LifeTime.Token);
                // The license info is converted with StatusController.Convert before writing, so
                // the payload has the same shape as in that controller.
                SseSender.TryWriteObject("license_info", Api.General.StatusController.Convert(licenseInfo));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }

            // Cancellation and every other exception are swallowed, so a failed query just
            // produces no license_info event.
            return;
        });
    }
}
