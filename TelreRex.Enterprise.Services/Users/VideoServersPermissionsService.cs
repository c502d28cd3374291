/*
 * Decides which video servers and channels a user or a list of roles may use, by composing
 * per-role ServerPermissions from the roles repository. The user-based methods first load all of
 * the user's roles through RoleHelper. They then fold each role's permissions with Compose, and
 * the user-based server composition also blanks channels beyond the license-approved count. The
 * role-based overloads use the private fold directly and skip that license step. Filter methods
 * check servers one at a time, wrap the reporter per server, and stop early when cancellation is
 * requested.
 */
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Services.Reporters;

namespace TelreRex.Enterprise.Services.Users;

public sealed class VideoServersPermissionsService(
	IRolesRepository rolesRepository,
	TryGetLicenseApprovedChannelsCountHandler tryGetLicenseApprovedChannelsCount
) : IVideoServersPermissionsService
{
	public async Task<bool> IsServerAllowedAsync(
		UserId userId,
		VideoServerId serverId,
		IServerPermissionsCompositionReporter reporter,
		CancellationToken cancellationToken)
	{
		var permissionsComposition = await TryGetServerPermissionsCompositionAsync(
			userId,
			serverId,
			reporter,
			cancellationToken);

		// Null means either the roles could not be loaded or no role has permissions on this
		// server, and both count as not allowed.
		return
			permissionsComposition is not null &&
			permissionsComposition.Server.CanConnect;
	}

	public async Task<bool> IsServerAllowedAsync(
		IReadOnlyList<RoleId> roleIds,
		VideoServerId serverId,
		IServerPermissionsOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		var permissionsComposition = await TryGetServerPermissionsCompositionAsync(
			roleIds,
			serverId,
			reporter,
			cancellationToken);

		return
			permissionsComposition is not null &&
			permissionsComposition.Server.CanConnect;
	}

	public async Task<IReadOnlyList<VideoServerId>> FilterAllowedServersAsync(
		UserId userId,
		IReadOnlyList<VideoServerId> serversIds,
		IServersPermissionsCompositionReporter<VideoServerId> reporter,
		CancellationToken cancellationToken)
	{
		List<VideoServerId> result = new(serversIds.Count);

		// TakeWhile checks cancellation before each server, so a cancelled call returns only the
		// servers allowed so far.
		foreach (var serverId in serversIds.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
		{
			// The wrapper ties every report from this check to the server being examined.
			var serverReporter = new ServerPermissionsCompositionReporterWrapper<VideoServerId>(
				serverId,
				reporter
			);

			var effectivePermissions = await TryGetServerPermissionsCompositionAsync(userId, serverId, serverReporter, cancellationToken);
			if (effectivePermissions is not null)
			{
				if (effectivePermissions.Server.CanConnect)
				{
					result.Add(serverId);
				}
			}
		}

		return result;
	}

	public async Task<IReadOnlyList<VideoServerId>> FilterAllowedServersAsync(
		IReadOnlyList<RoleId> roleIds,
		IReadOnlyList<VideoServerId> serversIds,
		IServersPermissionsOperationReporter<VideoServerId> reporter,
		CancellationToken cancellationToken)
	{
		List<VideoServerId> result = new(serversIds.Count);

		foreach (var serverId in serversIds.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
		{
			var serverReporter = new ServerPermissionsOperationReporterWrapper<VideoServerId>(
				serverId,
				reporter
			);

			var effectivePermissions = await TryGetServerPermissionsCompositionAsync(
				roleIds,
				serverId,
				serverReporter,
				cancellationToken);

			if (effectivePermissions is not null)
			{
				if (effectivePermissions.Server.CanConnect)
				{
					result.Add(serverId);
				}
			}
		}

		return result;
	}

	public async Task<ServerPermissions?> TryGetServerPermissionsCompositionAsync(
		UserId userId,
		VideoServerId serverId,
		IServerPermissionsCompositionReporter reporter,
		CancellationToken cancellationToken)
	{
		var allRoles = await RoleHelper.TryGetAllRolesForUserAsync(rolesRepository, userId, reporter, cancellationToken);
		if (allRoles is null)
			return null;

		var permissions = await TryGetServerPermissionsCompositionAsync(
			[.. allRoles.Select(r => r.Id)],
			serverId,
			reporter,
			cancellationToken
		);

		if (permissions is null)
		{
			return null;
		}

		// With no license count, 0 is used, so every channel is blanked; for example, 8 channels
		// and no license give 8 ChannelPermissions.Empty entries.
		if (!tryGetLicenseApprovedChannelsCount(serverId, out var licenseApprovedChannelsCount))
		{
			licenseApprovedChannelsCount = 0;
		}

		permissions = ApplyLicenseApprovedChannelsCount(permissions, licenseApprovedChannelsCount);

		return permissions;
	}

	public async Task<IReadOnlyDictionary<ChannelId<VideoServerId>, ChannelPermissions>?>
		TryGetChannelsPermissionsCompositionAsync(
			UserId userId,
			IReadOnlyList<ChannelId<VideoServerId>> channels,
			IServersPermissionsCompositionReporter<VideoServerId> reporter,
			CancellationToken cancellationToken)
	{
		var allRoles = await RoleHelper.TryGetAllRolesForUserAsync(rolesRepository, userId, reporter, cancellationToken);
		if (allRoles is null)
			return null;

		Dictionary<ChannelId<VideoServerId>, ChannelPermissions> result = new();

		foreach (var channel in channels)
		{
			var serverId = channel.ServerId;
			var serverReporter = new ServerPermissionsCompositionReporterWrapper<VideoServerId>(
				serverId,
				reporter);

			// The server composition is rebuilt for each channel, even when several requested
			// channels share one server.
			var serverPermissions = await TryGetServerPermissionsCompositionAsync(
				[.. allRoles.Select(r => r.Id)],
				serverId,
				serverReporter,
				cancellationToken
			);

			if (serverPermissions is null)
				continue;

			// Channels past the composed channel list are skipped silently rather than reported.
			if (channel.Index >= serverPermissions.Channels.Count)
				continue;

			// Unlike the server composition, a missing license count does not drop the channel
			// here; only a known count excludes it, so count 4 drops index 4 and up.
			if (tryGetLicenseApprovedChannelsCount(serverId, out var licenseApprovedChannelsCount) &&
				channel.Index >= licenseApprovedChannelsCount)
			{
				continue;
			}

			var channelPermissions = serverPermissions.Channels[(int)channel.Index];

			// TryAdd keeps the first result when the same channel is requested twice.
			result.TryAdd(channel, channelPermissions);
		}

		return result;
	}

	public async Task<IReadOnlyList<ServerPermissionsListEntry<ServerPermissions>>> TryGetServerPermissionsListAsync(
		UserId userId,
		VideoServerId serverId,
		IServerPermissionsCompositionReporter reporter,
		CancellationToken cancellationToken
	)
	{
		var allRoles = await RoleHelper.TryGetAllRolesForUserAsync(rolesRepository, userId, reporter, cancellationToken);
		// Failure to load roles yields an empty list, the same as a user whose roles have no
		// permissions on the server.
		if (allRoles is null)
			return [];

		return await TryGetServerPermissionsListAsync(allRoles, serverId, reporter, cancellationToken);
	}

	private async Task<ServerPermissions?>
		TryGetServerPermissionsCompositionAsync(
			IReadOnlyList<RoleId> roleIds,
			VideoServerId serverId,
			IServerPermissionsOperationReporter reporter,
			CancellationToken cancellationToken)
	{
		// Stays null until the first role with permissions is found, so an empty role list or
		// roles without permissions give null.
		ServerPermissions? result = null;

		foreach (var roleId in roleIds.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
		{
			var permissions = await rolesRepository.TryGetServerPermissionsAsync(
				roleId,
				serverId,
				reporter,
				cancellationToken);

			if (permissions is null)
				continue;

			// The first role with permissions becomes the left operand, and each later role is
			// composed onto the running result in list order.
			if (result is null)
				result = permissions;
			else
				result = result.Compose(permissions);
		}

		return result;
	}

	private async Task<IReadOnlyList<ServerPermissionsListEntry<ServerPermissions>>> TryGetServerPermissionsListAsync(
		IEnumerable<RoleIdentity> roles,
		VideoServerId serverId,
		IServerPermissionsOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		List<ServerPermissionsListEntry<ServerPermissions>> result = [];

		// Unlike the composition, one entry is kept per role with permissions, paired with that
		// role, without merging.
		foreach (var role in roles.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
		{
			var permissions = await rolesRepository.TryGetServerPermissionsAsync(
					role.Id,
					serverId,
					reporter,
					cancellationToken);

			if (permissions is null)
				continue;

			result.Add(new(permissions, role));
		}

		return result;
	}

	internal static ServerPermissions ApplyLicenseApprovedChannelsCount(
		ServerPermissions permissions, uint licenseApprovedChannelsCount)
	{
		// Example: 3 channels with a license of 4 are returned unchanged; 6 channels with a
		// license of 4 keep indices 0–3 and blank 4–5.
		if (permissions.Channels.Count <= licenseApprovedChannelsCount)
		{
			return permissions;
		}

		// The with expression builds a new value, leaving the passed permissions as they were.
		return permissions with
		{
			Channels = [.. permissions.Channels.Select(
				(channel, index) => index < licenseApprovedChannelsCount
					? channel
					: ChannelPermissions.Empty)]
		};
	}
}
