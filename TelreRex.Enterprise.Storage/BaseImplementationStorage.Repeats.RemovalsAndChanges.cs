/*
 * Removes and edits configuration records through explicit interface implementations: video, NVR
 * and analytics server configurations, web users, roles, channels-reserving configurations,
 * user-action history items, events-handling configurations and to-do lists. Each method opens its
 * own context from GetContext and looks the record up by a string or internal id. On a miss it
 * calls the reporter's not-found method and returns false. Otherwise it removes or edits the
 * tracked entity and saves. Id renames, role removal and to-do list removal save through
 * SaveChangesAnd with a filter and a reporter callback, and their boolean outcome comes from it.
 * Removal events are raised only after the save has completed, so subscribers see committed state.
 */
using TelreRex.Enterprise.Domain;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.ChannelsReserving;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.ChannelReserving;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.UserActions;
using TelreRex.Enterprise.Storage.Entities.UsersConfig;
using Domain.UserActions.Methods.Add;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.Shared.AccessLevels;
using Npgsql;
using System.Data.Common;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage, IVideoServersConfigurationRepository, IAnalyticsServersConfigurationRepository, 
	IUsersRepository, IRolesRepository, 
	IChannelsReservingConfigStorage, IChannelsReservingStateStorage, IChannelsReservingHistoryStorage, IUserActionsRepository, 
	IUserActionsWriter, IEventsHandlingConfigStorage, IEventsHandlingHistoryStorage, IEventsHandlingHistoryWriter, INvrServersConfigurationRepository
{
	/// <summary>
	/// Deletes the video server configuration whose InternalId equals the id's string form and
	/// raises VideoServerRemoved. If the server had reserving channels, it also raises
	/// ReservingChannelsChanged with a freshly loaded channel list.
	/// </summary>
	async Task<bool> IVideoServersConfigurationRepository.RemoveVideoServerConfigurationAsync(VideoServerId serverId,
		IServerConfigurationReporter reporter, CancellationToken cancellationToken)
	{
		await using var context = GetContext();
		// The Include loads the server's reserving channels along with it. The count check below
		// reads that navigation after the row is deleted, and without the Include the collection
		// would not be loaded from the database.
		var config = await context.ServerConfigurations.Include(static r => r.ReservingChannels)
			.FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);

		if (config is null)
		{
			reporter.ServerNotFound();
			return false;
		}

		context.ServerConfigurations.Remove(config);
		await context.SaveChangesAsync(cancellationToken);

		// Raised only after SaveChangesAsync returns, so handlers never see a server that is still
		// stored. The null-conditional call skips it when nobody has subscribed.
		VideoServerRemoved?.Invoke(serverId);

		if (config.ReservingChannels.Count > 0)
		{
			// No filter is applied here: every reserving channel row is read back, untracked and
			// with its server configuration. The rows are passed through ConvertToChannels with
			// the same reporter before being published.
			var releasedChannels = await context.ReservingChannels.AsNoTracking().Include(static r => r.ServerConfiguration)
				.ToListAsync(cancellationToken);

			var changedChannels = ConvertToChannels(releasedChannels, reporter);

			ReservingChannelsChanged?.Invoke(changedChannels);
		}

		return true;
	}

	/// <summary>
	/// Renames a video server by overwriting InternalId on the tracked row. The returned value is
	/// whatever SaveChangesAnd returns when given a filter that is true for any argument and the
	/// reporter's IdIsBusy callback.
	/// </summary>
	async Task<bool> IVideoServersConfigurationRepository.ChangeVideoServerIdAsync(VideoServerId oldServerId, VideoServerId newServerId,
		IUpdateIdOnExistingConfigurationReporter reporter, CancellationToken cancellationToken)
	{
		await using var context = GetContext();

		var serverConfiguration = await context.ServerConfigurations.FirstOrDefaultAsync(r => r.InternalId == oldServerId.ToString(), cancellationToken);
		if (serverConfiguration is null)
		{
			reporter.ServerNotFound();
			return false;
		}

		serverConfiguration.InternalId = newServerId.ToString();

		return await SaveChangesAnd(static _ => true, context, () => reporter.IdIsBusy(), cancellationToken);
	}

	/// <summary>
	/// The title is written as given, with no check. A missing server is reported and yields false,
	/// and no event is raised.
	/// </summary>
	async Task<bool> IVideoServersConfigurationRepository.ChangeVideoServerTitleAsync(VideoServerId serverId, string title,
		IServerConfigurationReporter reporter, CancellationToken cancellationToken)
	{
		await using var context = GetContext();
		var serverConfiguration = await context.ServerConfigurations.FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);
		if (serverConfiguration is null)
		{
			reporter.ServerNotFound();
			return false;
		}

		serverConfiguration.Title = title;
		await context.SaveChangesAsync(cancellationToken);
		return true;
	}

	/// <summary>
	/// Same lookup and delete as the video variant, but nothing is included and only
	/// NvrServerRemoved is raised after the save.
	/// </summary>
	async Task<bool> INvrServersConfigurationRepository.RemoveNvrServerConfigurationAsync(NvrServerId serverId,
		IServerConfigurationReporter reporter, CancellationToken cancellationToken)
	{
		await using var context = GetContext();
		var config = await context.NvrServerConfigurations.FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);
		if (config is null)
		{
			reporter.ServerNotFound();
			return false;
		}

		context.NvrServerConfigurations.Remove(config);
		await context.SaveChangesAsync(cancellationToken);

		NvrServerRemoved?.Invoke(serverId);

		return true;
	}

	/// <summary>
	/// Mirrors the video rename for NVR servers, with the same filter and IdIsBusy callback handed
	/// to SaveChangesAnd.
	/// </summary>
	async Task<bool> INvrServersConfigurationRepository.ChangeNvrServerIdAsync(NvrServerId oldServerId, NvrServerId newServerId,
		IUpdateIdOnExistingConfigurationReporter reporter, CancellationToken cancellationToken)
	{
		await using var context = GetContext();

		var serverConfiguration = await context.NvrServerConfigurations.FirstOrDefaultAsync(r => r.InternalId == oldServerId.ToString(), cancellationToken);
		if (serverConfiguration is null)
		{
			reporter.ServerNotFound();
			return false;
		}

		serverConfiguration.InternalId = newServerId.ToString();

		if (!await SaveChangesAnd(static _ => true, context, () => reporter.IdIsBusy(), cancellationToken))
			return false;

		return true;
	}

	async Task<bool> INvrServersConfigurationRepository.ChangeNvrServerTitleAsync(NvrServerId serverId, string title,
		IServerConfigurationReporter reporter, CancellationToken cancellationToken)
	{
		await using var context = GetContext();
		var serverConfiguration = await context.NvrServerConfigurations.FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);
		if (serverConfiguration is null)
		{
			reporter.ServerNotFound();
			return false;
		}

		serverConfiguration.Title = title;
		await context.SaveChangesAsync(cancellationToken);
		return true;
	}

	/// <summary>
	/// Analytics counterpart of the NVR removal: delete, save, then raise AnalyticsServerRemoved.
	/// </summary>
	async Task<bool> IAnalyticsServersConfigurationRepository.RemoveAnalyticsServerConfigurationAsync(AnalyticsServerId serverId,
		IServerConfigurationReporter reporter, CancellationToken cancellationToken)
	{
		await using var context = GetContext();
		var config = await context.AnalyticsServerConfigurations.FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);
		if (config is null)
		{
			reporter.ServerNotFound();
			return false;
		}

		context.AnalyticsServerConfigurations.Remove(config);
		await context.SaveChangesAsync(cancellationToken);

		AnalyticsServerRemoved?.Invoke(serverId);

		return true;
	}

	async Task<bool> IAnalyticsServersConfigurationRepository.ChangeAnalyticsServerIdAsync(AnalyticsServerId oldServerId, AnalyticsServerId newServerId,
		IUpdateIdOnExistingConfigurationReporter reporter, CancellationToken cancellationToken)
	{
		await using var context = GetContext();

		var serverConfiguration = await context.AnalyticsServerConfigurations.FirstOrDefaultAsync(r => r.InternalId == oldServerId.ToString(), cancellationToken);
		if (serverConfiguration is null)
		{
			reporter.ServerNotFound();
			return false;
		}

		serverConfiguration.InternalId = newServerId.ToString();

		if (!await SaveChangesAnd(static _ => true, context, () => reporter.IdIsBusy(), cancellationToken))
			return false;

		return true;
	}

	async Task<bool> IAnalyticsServersConfigurationRepository.ChangeAnalyticsServerTitleAsync(AnalyticsServerId serverId, string title,
		IServerConfigurationReporter reporter, CancellationToken cancellationToken)
	{
		await using var context = GetContext();
		var serverConfiguration = await context.AnalyticsServerConfigurations.FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);
		if (serverConfiguration is null)
		{
			reporter.ServerNotFound();
			return false;
		}

		serverConfiguration.Title = title;
		await context.SaveChangesAsync(cancellationToken);
		return true;
	}

	/// <summary>
	/// Users are matched on UserId rather than an InternalId column. UserRemoved fires after the
	/// save, carrying the same string that was passed in.
	/// </summary>
	async Task<bool> IUsersRepository.RemoveUserAsync(string userId, IUserRepositoryRemoveUserReporter reporter, CancellationToken cancellationToken)
	{
		await using var context = GetContext();
		var user = await context.WebUsers.FirstOrDefaultAsync(r => r.UserId == userId, cancellationToken);

		if (user is null)
		{
			reporter.UserNotFound();
			return false;
		}

		context.WebUsers.Remove(user);

		await context.SaveChangesAsync(cancellationToken);

		UserRemoved?.Invoke(userId);

		return true;
	}

	async Task<bool> IRolesRepository.RemoveRoleAsync(string roleName, IRolesRepositoryRemoveRoleReporter reporter, CancellationToken cancellationToken)
	{
		await using var context = GetContext();
		var role = await context.Roles.FirstOrDefaultAsync(r => r.InternalId == roleName, cancellationToken);

		if (role is null)
		{
			reporter.RoleNotFound(roleName);
			return false;
		}

		context.Roles.Remove(role);

		// When SaveChangesAnd returns false, the method returns early, so RoleRemoved is raised
		// only after a save it reports as successful. IsForeignKeyException and the UsedRole
		// callback are the filter and callback it receives.
		if (!await SaveChangesAnd(IsForeignKeyException, context, () => reporter.UsedRole(roleName), cancellationToken))
			return false;

		RoleRemoved?.Invoke(roleName);

		return true;
	}

	/// <summary>
	/// Configs are matched on Id against the id's InternalId, not its string form. A miss is
	/// reported through Error_ConfigurationWithSameIdNotExists.
	/// </summary>
	async Task<bool> IChannelsReservingConfigStorage.RemoveChannelsReservingConfigAsync(ChannelReservingConfigId id, 
		IRemoveChannelsReservingReporter reporter, CancellationToken cancellationToken)
	{
		await using var context = GetContext();
		var configDTO = await context.ChannelsReservingConfigs.FirstOrDefaultAsync(r => r.Id == id.InternalId, cancellationToken);
		if (configDTO is null)
		{
			reporter.Error_ConfigurationWithSameIdNotExists();
			return false;
		}

		context.ChannelsReservingConfigs.Remove(configDTO);
		await context.SaveChangesAsync(cancellationToken);

		ChannelsReservingConfigurationRemoved?.Invoke(id);

		return true;
	}

	/// <summary>
	/// Changes only the rule of an existing channels-reserving config, and no event is raised for
	/// it.
	/// </summary>
	async Task<bool> IChannelsReservingConfigStorage.ChangeChannelsReservingConfigRuleAsync(ChannelReservingConfigId id, ChannelsReservingRule rule, 
		IChangeChannelsReservingConfigReporter reporter, CancellationToken cancellationToken)
	{
		await using var context = GetContext();
		var dto = await context.ChannelsReservingConfigs.FirstOrDefaultAsync(r => r.Id == id.InternalId, cancellationToken);
		if(dto is null)
		{
			reporter.ConfigurationNotFound();
			return false;
		}

		// The rule enum is stored in the DTO's byte column by cast; for example, a member with
		// underlying value 2 is saved as 2.
		dto.Rule = (byte)rule;

		await context.SaveChangesAsync(cancellationToken);

		return true;
	}

	async Task<bool> IUserActionsRepository.RemoveUserActionHistoryItemAsync(UserActionHistoryItemId itemId,
		IUserActionsReporter reporter, CancellationToken cancellationToken)
	{
		await using var context = GetContext();

		// SingleOrDefaultAsync throws if more than one row shares the UserActionId, unlike the
		// FirstOrDefaultAsync lookups elsewhere here.
		var itemDTO = await context.UserActions.SingleOrDefaultAsync(r => r.UserActionId == itemId.Value, cancellationToken);
		if (itemDTO is null)
		{
			reporter.UserActionHistoryItemNotFound();
			return false;
		}

		context.UserActions.Remove(itemDTO);
		await context.SaveChangesAsync(cancellationToken);
		await context.DisposeAsync();

		return true;
	}

	/// <summary>
	/// Deletes an events-handling config looked up by the id's string form. Unlike the server
	/// removals, no event follows.
	/// </summary>
	async Task<bool> IEventsHandlingConfigStorage.RemoveEventsHandlingConfigAsync(EventsHandlingConfigId configId, IEventsHandlingConfigRemoveReporter reporter, CancellationToken cancellationToken)
	{
		await using var context = GetContext();

		// The row is read untracked. Remove then attaches it in the Deleted state, so
		// SaveChangesAsync still issues the delete.
		var configurationDTO = await context.EventsHandlingConfigs.AsNoTracking().FirstOrDefaultAsync(r => r.Id == configId.ToString(), cancellationToken);
		if (configurationDTO is null)
		{
			reporter.ConfigurationNotFound();
			return false;
		}

		context.EventsHandlingConfigs.Remove(configurationDTO);
		await context.SaveChangesAsync(cancellationToken);

		return true;
	}

	async Task<bool> IEventsHandlingHistoryStorage.RemoveToDoListAsync(ToDoListId toDoListId, IRemoveToDoListReporter reporter, CancellationToken cancellationToken)
	{
		await using var context = GetContext();
		var toDoListDTO = await context.EventsHandlingToDoLists.FirstOrDefaultAsync(l => l.Id == toDoListId.InternalId, cancellationToken);

		if(toDoListDTO is null)
		{
			reporter.ToDoListNotFound(toDoListId);
			return false;
		}

		context.EventsHandlingToDoLists.Remove(toDoListDTO);

		// CheckForeignKeyViolation and the ListOccupied callback are handed to SaveChangesAnd, and
		// a false result from it ends the method with false.
		if (!await SaveChangesAnd(CheckForeignKeyViolation, context, () => reporter.ListOccupied(toDoListId), cancellationToken))
			return false;

		return true;
	}
}
