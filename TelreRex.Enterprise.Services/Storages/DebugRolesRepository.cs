/*
 * An in-memory roles repository that exposes a fixed two-role graph: a root role whose only child
 * is one role holding the single user taken from the users repository. Role lookups compare the
 * requested id against these two entries and report a missing role for any other id. Video-server
 * queries for the child role ask the servers repository which servers exist and grant one
 * full-access permission set to each. Every write method, and the analytics and NVR queries, only
 * report NotImplemented and return false, null or an empty list. Event subscriptions are accepted
 * and discarded, so no notification is ever raised.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.Storages;

public class DebugRolesRepository : IRolesRepository
{
	/// <summary>
	/// Top of the graph: no parents, no users, and the child role as its only child.
	/// </summary>
	private readonly RoleGraphEntry _rootRole;
	/// <summary>
	/// The only role with a member and the only role that the video-server queries accept.
	/// </summary>
	private readonly RoleGraphEntry _role;
	/// <summary>
	/// Built once in the constructor and returned as the same instance for every server that passes
	/// the check in TryGetServerPermissionsAsync.
	/// </summary>
	private readonly ServerPermissions _allAccessPermissions;

	/// <summary>
	/// Each event in this class has empty accessors, so a handler passed to += is dropped and no
	/// event here ever fires.
	/// </summary>
	public event Action<RoleIdentity>? RoleRemoved
	{
		add {}
		remove {}
	}

	public event Action<RoleGraphEntry>? RoleRelationsChanged
	{
		add {}
		remove {}
	}

	public event Action<RoleDescription>? RolePropertiesChanged
	{
		add {}
		remove {}
	}

	public event Action<RoleLocalSecurity>? RoleLocalSecurityChanged
	{
		add {}
		remove {}
	}

	public event VideoServerPermissionsChangedHandler? VideoServerPermissionsChanged
	{
		add {}
		remove {}
	}

	public event AnalyticsServerPermissionsChangedHandler? AnalyticsServerPermissionsChanged
	{
		add {}
		remove {}
	}

	public event NvrServerPermissionsChangedHandler? NvrServerPermissionsChanged
	{
		add {}
		remove {}
	}

	public event Action? CacheUpdated
	{
		add {}
		remove {}
	}

	/// <summary>
	/// Reports writes as unsupported, consistent with the mutating methods below, which only report
	/// NotImplemented.
	/// </summary>
	public RolesRepositoryCapabilities Capabilities { get; } = new(
		CanWrite: false
	);

	/// <summary>
	/// Queried by the video-server methods to learn which servers exist; this class holds no server
	/// list of its own.
	/// </summary>
	private DebugServersRepository ServersRepository { get; }

    /// <summary>
    /// usersRepository.User is read once here, so the child role's member list is a snapshot of
    /// that user's identity at construction time.
    /// </summary>
    public DebugRolesRepository(DebugUsersRepository usersRepository, DebugServersRepository serversRepository)
    {
	    ServersRepository = serversRepository;
	    
		// New GUIDs on every construction mean that ids from another instance are unknown here and
		// take the not-found path.
		var rootRoleId = new RoleId(Guid.NewGuid());
		var roleId = new RoleId(Guid.NewGuid());

		var rootRoleIdentity = new RoleIdentity(rootRoleId, "Root role");
		var roleIdentity = new RoleIdentity(roleId, "Role");
		
		// Both roles share this one properties record: auth server off and default local security.
		var properties = new SubjectProperties(String.Empty, UseAuthServer: false, SubjectLocalSecurity.Default);
		var rootRoleDescription = new RoleDescription(rootRoleIdentity, properties, Array.Empty<RoleIdentity>());
		_rootRole = new RoleGraphEntry(rootRoleDescription, Array.Empty<UserIdentity>(), new[] { roleIdentity });

		var roleDescription = new RoleDescription(roleIdentity, properties, new[] { _rootRole.Description.Identity });
		_role = new RoleGraphEntry(roleDescription, new[] { usersRepository.User.UserIdentity }, Array.Empty<RoleIdentity>());

		// One all-true value reused for the server, the log and each channel's audio.
		var permissions = new Permissions(
			CanConnect: true, 
			CanSetup: true, 
			CanPlayArchive: true, 
			CanControl: true
		);
		
		var entry = new ChannelPermissions(
			CanConnect: true,
			CanSetup: true,
			CanPlayArchive: true,
			CanControl: true, 
			AudioPermissions: permissions
		);

		// Channels holds 128 references to the same ChannelPermissions entry, so indexes 0 to 127
		// resolve and any higher index has no entry.
		_allAccessPermissions = new ServerPermissions(
			Server: permissions,
			Log: permissions,
			Channels: Enumerable.Repeat(entry, 128).ToList(),
			AccessLevelForEvents: AccessLevel.MaxUserLevel,
			TxLimit: 0U
			);
    }

	public Task<RoleIdentity?> TryAddRoleAsync(
		String name, 
		ICreateOrUpdateRoleReporter reporter, 
		CancellationToken cancellationToken)
	{
		// Stub pattern used by every unsupported method: report NotImplemented with the method
		// name, then return a failure value.
		reporter.NotImplemented(nameof(TryAddRoleAsync));
		return Task.FromResult<RoleIdentity?>(null);
	}

	public Task<bool> TryUpdateRoleRelationsAsync(
		RoleId id, 
		RoleRelations relations,
		IRoleOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		reporter.NotImplemented(nameof(TryUpdateRoleRelationsAsync));
		return Task.FromResult(false);
	}

	public Task<bool> TryUpdateRolePropertiesAsync(
		RoleId id, 
		RolePropertiesUpdateRequest properties,
		ICreateOrUpdateRoleReporter reporter,
		CancellationToken cancellationToken)
	{
		reporter.NotImplemented(nameof(TryUpdateRolePropertiesAsync));
		return Task.FromResult(false);
	}

	public Task<bool> TryDeleteRoleAsync(
		RoleId id, 
		IRoleOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		reporter.NotImplemented(nameof(TryDeleteRoleAsync));
		return Task.FromResult(false);
	}

	public Task<IReadOnlyList<RoleDescription>?> GetRolesAsync(
		String? filter, 
		IRolesOperationReporter reporter, 
		CancellationToken cancellationToken)
	{
		// The filter and the reporter are ignored; the result always holds both roles, root first.
		return Task.FromResult<IReadOnlyList<RoleDescription>?>(
			new [] { _rootRole.Description, _role.Description }
		);
	}

	public Task<RoleDescription?> TryGetRoleAsync(
		RoleId roleId, 
		IRoleOperationReporter reporter, 
		CancellationToken cancellationToken)
	{
		// Root is checked first, then the child. Any other id calls RoleNotFound and returns null.
		if (roleId == _rootRole.Description.Identity.Id)
			return Task.FromResult<RoleDescription?>(_rootRole.Description);
		
		if (roleId == _role.Description.Identity.Id)
			return Task.FromResult<RoleDescription?>(_role.Description);

		reporter.RoleNotFound();
		return Task.FromResult<RoleDescription?>(null);
	}

	public Task<IDictionary<RoleId, String>?> TryGetRolesNamesAsync(
		IReadOnlyList<RoleId> rolesIds, 
		IRolesOperationReporter reporter, 
		CancellationToken cancellationToken)
	{
		// Unknown ids are reported one by one and left out of the result. TryAdd ignores repeated
		// ids without throwing. Example: [root, x, root] gives {root: "Root role"} and one
		// RoleNotFound(x). An empty input returns an empty dictionary, not null.
		var result = new Dictionary<RoleId, String>();
		foreach (var roleId in rolesIds)
		{
			if (roleId == _rootRole.Description.Identity.Id)
				result.TryAdd(roleId, _rootRole.Description.Identity.Name);

			else if (roleId == _role.Description.Identity.Id)
				result.TryAdd(roleId, _role.Description.Identity.Name);

			else
				reporter.RoleNotFound(roleId);
		}
		return Task.FromResult<IDictionary<RoleId, String>?>(result);
	}

	public Task<RoleGraphEntry?> TryGetRoleFullInfoAsync(
		RoleId roleId, 
		IRoleOperationReporter reporter, 
		CancellationToken cancellationToken)
	{
		// Returns the stored entry objects themselves, including their user and child lists.
		if (roleId == _rootRole.Description.Identity.Id)
			return Task.FromResult<RoleGraphEntry?>(_rootRole);
		
		if (roleId == _role.Description.Identity.Id)
			return Task.FromResult<RoleGraphEntry?>(_role);

		reporter.RoleNotFound();
		return Task.FromResult<RoleGraphEntry?>(null);
	}

	public Task<IReadOnlyList<RoleDescription>?> TryGetDirectRolesForUserAsync(
		UserId userId, 
		IUserOperationReporter reporter, 
		CancellationToken cancellationToken)
	{
		// Only the child role has members. The root role is never included, although it is the
		// child's parent, because only direct membership counts. A non-member gets UserNotFound
		// and null, not an empty list.
		if (_role.Users.Any(u => u.Id == userId))
			return Task.FromResult<IReadOnlyList<RoleDescription>?>([_role.Description]);

		reporter.UserNotFound();
		return Task.FromResult<IReadOnlyList<RoleDescription>?>(null);
	}

	public async Task<IReadOnlyList<VideoServerId>?> TryGetVideoServersAsync(
		RoleId roleId, 
		IRoleOperationReporter reporter, 
		CancellationToken cancellationToken)
	{
		// The root role id takes the same RoleNotFound path as an unknown id. If GetAllAsync
		// returns null, the null passes through the ?. without a further report from this method.
		if (roleId == _role.Description.Identity.Id)
		{
			var servers = await ServersRepository.GetAllAsync(reporter, cancellationToken);
			return servers?.Select(s => s.ServerId)
				.ToList();
		}
		
		reporter.RoleNotFound();
		return null;
	}

	public async Task<ServerPermissions?> TryGetServerPermissionsAsync(
		RoleId roleId, 
		VideoServerId serverId,
		IServerPermissionsOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		// Any id except the child's, root included, is reported as a database integrity violation
		// tagged "RoleNotFound", not through RoleNotFound.
		if (roleId != _role.Description.Identity.Id)
		{
			reporter.DatabaseIntegrityViolated("RoleNotFound");
			return null;
		}

		// A null server list returns null without ServerNotFound. A listed server gets the shared
		// all-access set, and an unlisted one gets ServerNotFound and null.
		var servers = await ServersRepository.GetAllAsync(reporter, cancellationToken);
		if (servers != null)
		{
			if (servers.Any(s => s.ServerId == serverId))
				return _allAccessPermissions;

			reporter.ServerNotFound();
		}
		
		return null;
	}

	public Task<bool> TryAddOrUpdateServerPermissionsAsync(
		RoleId roleId, 
		VideoServerId serverId, 
		Func<IServerPermissions, ServerPermissions> getNewPermissions,
		IServerPermissionsOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		reporter.NotImplemented(nameof(TryAddOrUpdateServerPermissionsAsync));
		return Task.FromResult(false);
	}

	public Task<bool> TryDeleteServerPermissionsAsync(
		RoleId roleId, 
		VideoServerId serverId,
		IServerPermissionsOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		reporter.NotImplemented(nameof(TryDeleteServerPermissionsAsync));
		return Task.FromResult(false);
	}

	public Task<IReadOnlyList<RoleId>?> RemoveServerForAllRolesAsync(
		VideoServerId serverId, 
		IRepositoryReporter reporter,
		CancellationToken cancellationToken)
	{
		// The video overload reports nothing and returns an empty list, so callers see success
		// with no affected roles. The analytics and NVR overloads below also return empty lists
		// but report NotImplemented first.
		return Task.FromResult<IReadOnlyList<RoleId>?>(Array.Empty<RoleId>());
	}

	public Task<IReadOnlyList<AnalyticsServerId>?> TryGetAnalyticsServersAsync(
		RoleId roleId, 
		IRoleOperationReporter reporter, 
		CancellationToken cancellationToken)
	{
		reporter.NotImplemented(nameof(TryGetAnalyticsServersAsync));
		return Task.FromResult<IReadOnlyList<AnalyticsServerId>?>(null);
	}

	public Task<AnalyticsServerPermissions?> TryGetServerPermissionsAsync(
		RoleId roleId, 
		AnalyticsServerId serverId,
		IServerPermissionsOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		reporter.NotImplemented(nameof(TryGetServerPermissionsAsync));
		return Task.FromResult<AnalyticsServerPermissions?>(null);
	}

	public Task<bool> TryAddOrUpdateServerPermissionsAsync(
		RoleId roleId, 
		AnalyticsServerId serverId, 
		Func<AnalyticsServerPermissions?, AnalyticsServerPermissions> getNewPermissions,
		IServerPermissionsOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		reporter.NotImplemented(nameof(TryAddOrUpdateServerPermissionsAsync));
		return Task.FromResult(false);
	}

	public Task<bool> TryDeleteServerPermissionsAsync(
		RoleId roleId, 
		AnalyticsServerId serverId,
		IServerPermissionsOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		reporter.NotImplemented(nameof(TryDeleteServerPermissionsAsync));
		return Task.FromResult(false);
	}

	public Task<IReadOnlyList<RoleId>?> RemoveServerForAllRolesAsync(
		AnalyticsServerId serverId, 
		IRepositoryReporter reporter,
		CancellationToken cancellationToken)
	{
		reporter.NotImplemented(nameof(RemoveServerForAllRolesAsync));
		return Task.FromResult<IReadOnlyList<RoleId>?>(Array.Empty<RoleId>());
	}

	public Task<IReadOnlyList<NvrServerId>> TryGetNvrServersAsync(
		RoleId roleId, 
		IRoleOperationReporter reporter, 
		CancellationToken cancellationToken)
	{
		reporter.NotImplemented(nameof(TryGetNvrServersAsync));
		// Unlike the other unsupported queries, this returns an empty, non-null list after
		// reporting, as the non-nullable return type requires.
		return Task.FromResult<IReadOnlyList<NvrServerId>>(Array.Empty<NvrServerId>());
	}

	public Task<NvrServerPermissions?> TryGetServerPermissionsAsync(
		RoleId roleId, 
		NvrServerId serverId,
		IServerPermissionsOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		reporter.NotImplemented(nameof(TryGetServerPermissionsAsync));
		return Task.FromResult<NvrServerPermissions?>(null);
	}

	public Task<bool> TryAddOrUpdateServerPermissionsAsync(
		RoleId roleId, 
		NvrServerId serverId, 
		Func<NvrServerPermissions, NvrServerPermissions> getNewPermissions,
		IServerPermissionsOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		reporter.NotImplemented(nameof(TryAddOrUpdateServerPermissionsAsync));
		return Task.FromResult(false);
	}

	public Task<bool> TryDeleteServerPermissionsAsync(
		RoleId roleId, 
		NvrServerId serverId,
		IServerPermissionsOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		reporter.NotImplemented(nameof(TryDeleteServerPermissionsAsync));
		return Task.FromResult(false);
	}

	public Task<IReadOnlyList<RoleId>?> RemoveServerForAllRolesAsync(
		NvrServerId serverId, 
		IRepositoryReporter reporter,
		CancellationToken cancellationToken)
	{
		reporter.NotImplemented(nameof(RemoveServerForAllRolesAsync));
		return Task.FromResult<IReadOnlyList<RoleId>?>(Array.Empty<RoleId>());
	}

	public Task UpdateCacheAsync(CancellationToken cancellationToken)
	{
		// No cache is kept, so there is nothing to refresh and CacheUpdated never fires.
		return Task.CompletedTask;
	}

	public Task CheckRolesStillExist(
		IReadOnlyList<RoleIdentity> roles, 
		IRolesOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		// Completes at once without checking the given roles or reporting anything.
		return Task.CompletedTask;
	}
}
