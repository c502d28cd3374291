/*
 * Base class for one notification subscription that listens to server, user and role change events
 * and turns them into named notifications for a single subscriber. The constructor subscribes
 * every event source, routing server-list changes into three DelayedAsyncAction instances built
 * with a one-second delay. Those actions call abstract list senders, while the other events go
 * straight to abstract handlers that derived classes implement. Shared helpers write removal and
 * profile notifications through the sender and map domain local-security records to SDK models.
 * DisposeAsync cancels the lifetime token, unsubscribes every handler, then shuts down the delayed
 * actions.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.Models;
using TelreRex.Enterprise.SDK.Models.LocalSecurityApi;
using LocalSecurity = TelreRex.Enterprise.SDK.Models.LocalSecurityApi.LocalSecurity;

namespace TelreRex.Enterprise.Api.Notifications;

public abstract class NotificationsSubscription : IAsyncDisposable
{
	/// <summary>
	/// The configuration repositories are used here only for their ServerRemoved events, which go
	/// to the matching abstract OnXxxServerRemoved handler.
	/// </summary>
	protected readonly IVideoServersConfigurationRepository VideoServersRepository;
	protected readonly IAnalyticsServersConfigurationRepository AnalyticsServersRepository;
	protected readonly INvrServersConfigurationRepository NvrServersRepository;

	/// <summary>
	/// Each watcher raises ServersListChanged. This class handles that by invoking the matching
	/// delayed list action.
	/// </summary>
	protected readonly IConnectedVideoServersWatcher ConnectedVideoServers;
	protected readonly IConnectedAnalyticsServersWatcher ConnectedAnalyticsServers;
	protected readonly IConnectedNvrServersWatcher ConnectedNvrServers;

	/// <summary>
	/// The permissions services, like ConnectedUsers, are not used by the base class itself. They
	/// are held for derived classes.
	/// </summary>
	protected readonly IVideoServersPermissionsService VideoServersPermissionsService;
	protected readonly IAnalyticsServersPermissionsService AnalyticsServersPermissionsService;
	protected readonly INvrServersPermissionsService NvrServersPermissionsService;

	protected readonly IConnectedUsersWatcher ConnectedUsers;
	/// <summary>
	/// Every notification written by this class goes through this sender.
	/// </summary>
	protected readonly INotificationsSender SseSender;

	protected readonly IUsersRepository UsersRepository;
	protected readonly IRolesRepository RolesRepository;

	/// <summary>
	/// Linked to the constructor's token, so cancelling either that token or this source ends the
	/// subscription's lifetime.
	/// </summary>
	protected readonly CancellationTokenSource LifeTime;
	protected readonly IWebApiReportersFactory ReportersFactory;
	/// <summary>
	/// 0 while live, set to 1 by the first DisposeAsync call so teardown runs once.
	/// </summary>
	private          int                       _disposed;

	/// <summary>
	/// Wrap the abstract list senders. The event handlers below never pass the changed-server
	/// details along, so each send has to work out the current list itself.
	/// </summary>
	protected readonly DelayedAsyncAction<int> SendVideoServerListAction;
	protected readonly DelayedAsyncAction<int> SendAnalyticsServerListAction;
	protected readonly DelayedAsyncAction<int> SendNvrServerListAction;

	/// <summary>
	/// Receive the owning action and the int given to Invoke, which this class always passes as 0,
	/// along with a cancellation token.
	/// </summary>
	protected abstract Task SendVideoServerListAsync    (DelayedAsyncAction<int> sender, int p1, CancellationToken cancellationToken);
	protected abstract Task SendAnalyticsServerListAsync(DelayedAsyncAction<int> sender, int p1, CancellationToken cancellationToken);
	protected abstract Task SendNvrServerListAsync      (DelayedAsyncAction<int> sender, int p1, CancellationToken cancellationToken);

	protected
		NotificationsSubscription(IVideoServersConfigurationRepository     videoServersRepository,
		                          IAnalyticsServersConfigurationRepository analyticsServersRepository,
		                          INvrServersConfigurationRepository       nvrServersRepository,

		                          IVideoServersPermissionsService     videoServersPermissionsService,
		                          IAnalyticsServersPermissionsService analyticsServersPermissionsService,
		                          INvrServersPermissionsService       nvrServersPermissionsService,

		                          IConnectedVideoServersWatcher     connectedVideoServers,
		                          IConnectedAnalyticsServersWatcher connectedAnalyticsServers,
		                          IConnectedNvrServersWatcher       connectedNvrServers,
		                          IConnectedUsersWatcher            connectedUsers,

		                          IUsersRepository   usersRepository,
		                          IRolesRepository   rolesRepository,
		                          INotificationsSender       sseSender,
		                          IWebApiReportersFactory     reportersFactory,
		                          CancellationToken          cancellationToken)
	{
		VideoServersRepository         = videoServersRepository;
		AnalyticsServersRepository     = analyticsServersRepository;
		NvrServersRepository           = nvrServersRepository;
		VideoServersPermissionsService = videoServersPermissionsService;
		AnalyticsServersPermissionsService   = analyticsServersPermissionsService;
		NvrServersPermissionsService   = nvrServersPermissionsService;
		ConnectedVideoServers          = connectedVideoServers;
		ConnectedAnalyticsServers      = connectedAnalyticsServers;
		ConnectedNvrServers            = connectedNvrServers;
		ConnectedUsers                 = connectedUsers;
		UsersRepository                = usersRepository;
		RolesRepository                = rolesRepository;
		SseSender              = sseSender;
		// A linked source is created, not a plain copy of the token, so DisposeAsync can cancel
		// this subscription alone without cancelling the caller's token.
		LifeTime                       = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		ReportersFactory               = reportersFactory;

		// The delegates bind to the derived overrides, because the abstract methods dispatch
		// virtually even while the base constructor is running.
		SendVideoServerListAction      = new DelayedAsyncAction<int>(SendVideoServerListAsync,     TimeSpan.FromSeconds(1));
		SendAnalyticsServerListAction  = new DelayedAsyncAction<int>(SendAnalyticsServerListAsync, TimeSpan.FromSeconds(1));
		SendNvrServerListAction        = new DelayedAsyncAction<int>(SendNvrServerListAsync,       TimeSpan.FromSeconds(1));

		// Each += here is paired with a -= in DisposeAsync. Adding a subscription in one place
		// without the other would leave this object attached to long-lived sources after disposal.
		ConnectedVideoServers.ServersListChanged     += ConnectedVideoServersOnServersListChanged;
		ConnectedAnalyticsServers.ServersListChanged += ConnectedAnalyticsServersOnServersListChanged;
		ConnectedNvrServers.ServersListChanged       += ConnectedNvrServersOnServersListChanged;

		UsersRepository.UserRemoved               += OnUserRemoved;
		UsersRepository.UserPropertiesChanged     += OnUserPropertiesChanged;
		UsersRepository.UserLocalSecurityChanged  += OnUserLocalSecurityChanged;

		RolesRepository.VideoServerPermissionsChanged      += OnVideoServerPermissionsChanged;
		RolesRepository.AnalyticsServerPermissionsChanged  += OnAnalyticsServerPermissionsChanged;
		RolesRepository.NvrServerPermissionsChanged        += OnNvrServerPermissionsChanged;

		RolesRepository.RoleRelationsChanged      += OnRoleRelationsChanged;
		RolesRepository.RolePropertiesChanged     += OnRolePropertiesChanged;
		RolesRepository.RoleLocalSecurityChanged  += OnRoleLocalSecurityChanged;
		RolesRepository.RoleRemoved               += OnRoleRemoved;

		VideoServersRepository.ServerRemoved     += OnVideoServerRemoved;
		NvrServersRepository.ServerRemoved       += OnNvrServerRemoved;
		AnalyticsServersRepository.ServerRemoved += OnAnalyticsServerRemoved;
	}

	/// <summary>
	/// Called directly by the roles repository on whatever thread raises the event, with the role,
	/// the server and its new permission set.
	/// </summary>
	protected abstract void OnVideoServerPermissionsChanged    (RoleIdentity role, VideoServerId          serverId, ServerPermissions          permissions);
	protected abstract void OnAnalyticsServerPermissionsChanged(RoleIdentity role, AnalyticsServerId      serverId, AnalyticsServerPermissions permissions);
	protected abstract void OnNvrServerPermissionsChanged      (RoleIdentity role, NvrServerId            serverId, NvrServerPermissions       permissions);

	/// <summary>
	/// Called for removal and property or security changes. Derived classes decide whether and how
	/// to notify, often through the Send helpers below.
	/// </summary>
	protected abstract void OnVideoServerRemoved       (VideoServerId     serverId);
	protected abstract void OnAnalyticsServerRemoved   (AnalyticsServerId serverId);
	protected abstract void OnNvrServerRemoved         (NvrServerId       serverId);
	protected abstract void OnUserRemoved              (UserIdentity      user);
	protected abstract void OnRoleRelationsChanged     (RoleGraphEntry    role);
	protected abstract void OnRolePropertiesChanged    (RoleDescription   role);
	protected abstract void OnRoleLocalSecurityChanged (RoleLocalSecurity role);
	protected abstract void OnRoleRemoved              (RoleIdentity      role);
	protected abstract void OnUserPropertiesChanged    (UserDescription   user);
	protected abstract void OnUserLocalSecurityChanged (UserLocalSecurity userLocalSecurity);

	public virtual async ValueTask DisposeAsync()
	{
		// Exchange returns the previous value, so concurrent or repeated calls see 1 and return at
		// once. Only the first caller tears down.
		if (Interlocked.Exchange(ref _disposed, 1) != 0)
			return;

		// Cancelling first signals any in-flight work tied to LifeTime before the handlers are
		// detached. An event that arrives in between can still call Invoke on an action that
		// hasn't been disposed yet.
		await LifeTime.CancelAsync();
		ConnectedVideoServers.ServersListChanged     -= ConnectedVideoServersOnServersListChanged;
		ConnectedAnalyticsServers.ServersListChanged -= ConnectedAnalyticsServersOnServersListChanged;
		ConnectedNvrServers.ServersListChanged       -= ConnectedNvrServersOnServersListChanged;

		UsersRepository.UserRemoved              -= OnUserRemoved;
		UsersRepository.UserPropertiesChanged    -= OnUserPropertiesChanged;
		UsersRepository.UserLocalSecurityChanged -= OnUserLocalSecurityChanged;

		RolesRepository.VideoServerPermissionsChanged      -= OnVideoServerPermissionsChanged;
		RolesRepository.AnalyticsServerPermissionsChanged  -= OnAnalyticsServerPermissionsChanged;
		RolesRepository.NvrServerPermissionsChanged        -= OnNvrServerPermissionsChanged;
		
		RolesRepository.RoleRelationsChanged     -= OnRoleRelationsChanged;
		RolesRepository.RolePropertiesChanged    -= OnRolePropertiesChanged;
		RolesRepository.RoleLocalSecurityChanged -= OnRoleLocalSecurityChanged;
		RolesRepository.RoleRemoved              -= OnRoleRemoved;

		VideoServersRepository.ServerRemoved     -= OnVideoServerRemoved;
		NvrServersRepository.ServerRemoved       -= OnNvrServerRemoved;
		AnalyticsServersRepository.ServerRemoved -= OnAnalyticsServerRemoved;

		// The three actions are disposed in parallel, and the method waits for all of them.
		await Task.WhenAll(
			SendVideoServerListAction.DisposeAsync().AsTask(),
			SendAnalyticsServerListAction.DisposeAsync().AsTask(),
			SendNvrServerListAction.DisposeAsync().AsTask()
		);

		// Disposed last, so the source stays usable while the delayed actions finish shutting
		// down.
		LifeTime.Dispose();
	}

	/// <summary>
	/// Looks up every role of a user through a reporter created for this one search and disposed
	/// when the method returns. A null result becomes an empty list, so callers can't tell an
	/// unknown user from one with no roles. For example, roles A and B yield [A.Id, B.Id].
	/// </summary>
	protected static async Task<IReadOnlyList<RoleId>> GetRoleIdsAsync(UserId userId, IRolesRepository rolesRepository, IWebApiReportersFactory reportersFactory, 
	                                                                   CancellationToken               cancellationToken)
	{
		using var rolesSearchReporter = reportersFactory.CreateSearchAllRolesForUserReporter();
		var roles = await rolesRepository.TryGetAllRolesForUserAsync(
		                                                             userId,
		                                                             rolesSearchReporter,
		                                                             cancellationToken);

		return roles != null
			? roles.Select(r => r.Id).ToList()
			: Array.Empty<RoleId>();
	}

	/// <summary>
	/// The sender and args are ignored. Any list change only triggers the delayed video list send
	/// with argument 0.
	/// </summary>
	private void ConnectedVideoServersOnServersListChanged(
		IConnectedServersWatcher<VideoServerId> sender, ServersListChangedArgs<ServerIdentity<VideoServerId>> args) =>
		SendVideoServerListAction.Invoke(0);

	private void ConnectedAnalyticsServersOnServersListChanged(
		IConnectedServersWatcher<AnalyticsServerId> sender, ServersListChangedArgs<ServerIdentity<AnalyticsServerId>> args) =>
		SendAnalyticsServerListAction.Invoke(0);

	private void ConnectedNvrServersOnServersListChanged(
		IConnectedServersWatcher<NvrServerId> sender, ServersListChangedArgs<ServerIdentity<NvrServerId>> args) =>
		SendNvrServerListAction.Invoke(0);

	/// <summary>
	/// Each helper writes one object under a fixed event name. Any result from TryWriteObject is
	/// discarded, so a failed write goes unreported here.
	/// </summary>
	protected void SendUserRemoved(UserIdentity args) => 
		SseSender.TryWriteObject("user_removed", args);

	protected void SendVideoServerRemoved(VideoServerId serverId) => 
		SseSender.TryWriteObject("video_server_removed", serverId);

	protected void SendAnalyticsServerRemoved(AnalyticsServerId serverId) => 
		SseSender.TryWriteObject("analytics_server_removed", serverId);

	protected void SendNvrServerRemoved(NvrServerId serverId) => 
		SseSender.TryWriteObject("nvr_server_removed", serverId);

	/// <summary>
	/// The event name is user_properties_changed even though the helper is named for profile
	/// changes.
	/// </summary>
	protected void SendUserProfileChanged(UserIdentity args) => 
		SseSender.TryWriteObject("user_properties_changed", args);

	/// <summary>
	/// Maps the role's id and name, and delegates the five security flags to the
	/// SubjectLocalSecurity overload.
	/// </summary>
	protected static SDK.API.RolesApi.RoleLocalSecurity Convert(Domain.UsersConfig.RoleLocalSecurity value) => new(
		value.Identity.Id,
		value.Identity.Name,
		Convert(value.LocalSecurity));

	/// <summary>
	/// Same shape as the role mapping, but the user's UserName fills the name position.
	/// </summary>
	protected static SDK.API.UsersApi.UserLocalSecurity Convert(Domain.UsersConfig.UserLocalSecurity value) => new(
		value.Identity.Id,
		value.Identity.UserName,
		Convert(value.LocalSecurity));

	/// <summary>
	/// Copies the watermark flag and the four prohibitions positionally, so the argument order must
	/// match the LocalSecurity constructor.
	/// </summary>
	protected static LocalSecurity Convert(SubjectLocalSecurity value) => new(
		value.PutWatermark,
		value.ForbidSnapshots,
		value.ForbidArchiveExport,
		value.ForbidReports,
		value.ForbidSettings);
}
