/*
 * Creates roles, users, user groups and video, NVR and analytics server configurations, and
 * authenticates users. Each add method builds an entity from its input, opens its own context from
 * GetContext, adds the entity and saves through SaveChangesAnd. It passes SaveChangesAnd
 * CheckUniqueViolation and a callback that reports the duplicate to the caller's reporter. When
 * SaveChangesAnd returns false, the method returns null or false. User and group creation first
 * resolve an optional group by id and stop before saving if it is missing.
 */
using System.Collections.Frozen;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging;
using Npgsql;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Domain;
using TelreRex.Enterprise.Domain.Grd;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Infrastructure.Json;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage :
	IStorage,
	IVideoServersConfigurationRepository,
	IAnalyticsServersConfigurationRepository,
	IUsersRepository,
	IRolesRepository,
	IChannelsReservingConfigStorage,
	IChannelsReservingStateStorage,
	IChannelsReservingHistoryStorage,
	IUserActionsRepository, IUserActionsWriter,
	IEventsHandlingConfigStorage, IEventsHandlingHistoryStorage, IEventsHandlingHistoryWriter,
	INvrServersConfigurationRepository {

	public async Task<RoleIdentity?> AddRoleAsync(string name, ICreateOrUpdateRoleReporter reporter, CancellationToken cancellationToken) {
		var role = new RoleDTO(name);

		// The context is disposed when the method returns, so nothing stays tracked between calls;
		// every method here opens its own context.
		await using var context = GetContext();
		await context.Roles.AddAsync(role, cancellationToken);
		if (!await SaveChangesAnd(CheckUniqueViolation, context, () => reporter.RoleDuplicate(name), cancellationToken)) return null;

		// Id is read only after a successful save, so the returned identity carries the value the
		// entity holds after saving.
		return new RoleIdentity(new RoleId(role.Id), role.Name);
	}

	public async Task<bool> AddAsync(IAddConfigurationReporter reporter, VideoServerConfiguration cfg, 
		CancellationToken cancellationToken) {
		await using var context = GetContext();
		// Only the client host, port and password and the two RTP addresses are stored, and the
		// duplicate report names host and port.
		var server = new ServerConfigurationDTO(cfg.Cfg.Client.Host, cfg.Cfg.Client.Port, cfg.Cfg.Client.Password, cfg.Cfg.Rtp.AddressForRecv, cfg.Cfg.Rtp.AddressForSend);
		await context.ServersConfiguration.AddAsync(server, cancellationToken);
		if (!await SaveChangesAnd(CheckUniqueViolation, context, () => reporter.ServerDuplicate(cfg.Cfg.Client.Host, cfg.Cfg.Client.Port), cancellationToken)) return false;

		return true;
	}

	public async Task<bool> AddAsync(IAddConfigurationReporter reporter, NvrServerConfiguration cfg, CancellationToken cancellationToken) {
		await using var context = GetContext();
		var server = new NvrServerConfigurationDTO(cfg.Name, cfg.Description, cfg.Port, cfg.Password, cfg.NumberOfTagTries);
		await context.NvrServersConfiguration.AddAsync(server, cancellationToken);
		if (!await SaveChangesAnd(CheckUniqueViolation, context, () => reporter.ServerDuplicate(cfg.Name), cancellationToken)) return false;

		return true;
	}

	public async Task<bool> AddAsync(IAddConfigurationReporter reporter, AnalyticsServerConfiguration cfg,
		CancellationToken cancellationToken) {
		await using var context = GetContext();
		var server = new AnalyticsServerConfigurationDTO(cfg.Url, cfg.Uid, cfg.Retries, cfg.DelayCalcHistogram,
			cfg.DominantTypesThreshold, cfg.DominantAgeThreshold);
		await context.AnalyticsServersConfiguration.AddAsync(server, cancellationToken);
		if (!await SaveChangesAnd(CheckUniqueViolation, context, () => reporter.ServerDuplicate(cfg.Url), cancellationToken)) return false;

		return true;
	}

	public async Task<UserDescription?> CreateUserAsync(UserName name, string password, string? profileName, UserGroupId? groupId,
		ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken) {
		Hash hash = default;
		// hash starts as default and is filled through ref by TryCalcPasswordHash, which also
		// receives the reporter; if it fails, null is returned before any context is opened.
		if (!GuardantService.TryCalcPasswordHash(password, reporter, ref hash)) return null;
		// The hash is stored as a Base64 string together with its EncryptMethod.
		var user = new UserDTO(name.Name, hash.ToBase64(), hash.EncryptMethod, profileName);

		await using var context = GetContext();
		if (groupId is not null) {
			// The lookup runs synchronously on the same context that later saves the user, so the
			// assigned group is one that context already tracks.
			var group = context.Groups.FirstOrDefault(r => r.Id == groupId.Value.InternalId);
			if (group == null) {
				// A missing group ends creation with null and nothing is saved.
				reporter.UserGroupNotFound();
				return null;
			}
			user.Group = group;
		}
		await context.Users.AddAsync(user, cancellationToken);
		if (!await SaveChangesAnd(CheckUniqueViolation, context, () => reporter.UserDuplicate(name.Name), cancellationToken)) return null;

		return user.ToUserDescription();
	}

	public async Task<UserGroupDescription?> CreateUserGroupAsync(string name, UserGroupId? parentGroupId,
		ICreateOrUpdateUserGroupReporter reporter, CancellationToken cancellationToken) {
		var group = new GroupDTO(name);

		await using var context = GetContext();
		if (parentGroupId is not null) {
			var parentGroup = context.Groups.FirstOrDefault(r => r.Id == parentGroupId.Value.InternalId);
			if (parentGroup == null) {
				reporter.UserGroupNotFound();
				return null;
			}
			// Linking through the parent's Groups collection makes the new group its child;
			// without a parent id the group is saved with no parent link.
			parentGroup.Groups.Add(group);
		}
		await context.Groups.AddAsync(group, cancellationToken);
		if (!await SaveChangesAnd(CheckUniqueViolation, context, () => reporter.UserGroupDuplicate(name), cancellationToken)) return null;

		return new UserGroupDescription(new UserGroupId(group.Id), group.Name);
	}

	public async Task<UserIdentity?> AuthenticateAsync(UserName login, string password, 
		IUserLoginReporter reporter, CancellationToken cancellationToken) {
		var user = await GetUserAsync(login, reporter, cancellationToken);
		// A missing user and a wrong password both give null, so the return value alone does not
		// tell them apart; IsPasswordValid runs only when a user was found.
		return user is not null && IsPasswordValid(password, user) ? new UserIdentity(new UserId(user.Id), user.Name) : null;
	}
}
