/*
 * Reads and removes configuration records. Each method opens its own database context from
 * GetContext and disposes it before returning. Reading a role's permissions for one video server
 * returns null and tells the reporter whether the role or the server was missing. Removing an
 * analytics server or an events-handling config group reports a missing record and returns false.
 * Otherwise the removal is saved and only then announced, and group removal first detaches every
 * config that pointed at the group.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Expressions;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using Npgsql;
using TelreRex.Enterprise.Storage.Entities.ServersConfigurations;
using TelreRex.Enterprise.Storage.Entities.UserConfigurations;
using TelreRex.Enterprise.Domain.Shared;
using NpgsqlTypes;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TelreRex.Enterprise.Storage
{
    public abstract partial class BaseImplementationStorage : IStorage,
        IVideoServersConfigurationRepository,
        IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>,
        IAnalyticsServersConfigurationRepository,
        IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>,
        IUsersRepository,
        IRolesRepository,
        IChannelsReservingConfigStorage,
        IChannelsReservingStateStorage,
        IChannelsReservingHistoryStorage,
        IUserActionsRepository,
        IUserActionsWriter,
        IEventsHandlingConfigStorage,
        IEventsHandlingHistoryStorage,
        IEventsHandlingHistoryWriter,
        INvrServersConfigurationRepository,
        IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>
    {
        #region Users

        public async Task<ServerPermissions> GetServerPermissionsAsync(RoleId roleId, VideoServerId serverId, IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken = default)
        {
            await using var context = GetContext();
            // The filtered Include loads only the permission entry whose id matches the server
            // id's string form, with its channel permissions sorted by OrderNumber. AsNoTracking
            // fits a read that never saves.
            var role = await context.Roles
                                    .AsNoTracking()
                                    .Where(r => r.Id == roleId.InternalId)
                                    .Include(r => r.ServerPermissions.Where(s => s.InternalId == serverId.ToString()))
                                    .ThenInclude(s => s.ChannelPermissions.OrderBy(c => c.OrderNumber))
                                    .FirstOrDefaultAsync(cancellationToken);
            // The role is checked before the server, so the reporter gets exactly one call on
            // either failure path.
            if (role == null)
            {
                reporter.RoleNotFound(roleId);
                return null;
            }
            // Thanks to the filtered Include, an empty collection here means the role exists but
            // has no entry for this server.
            var sp = role.ServerPermissions.FirstOrDefault();
            if (sp == null)
            {
                reporter.ServerNotFound();
                return null;
            }
            return sp.ToServerPermissions();
        }

        #endregion

        #region Servers

        public async Task<bool> RemoveAnalyticsServerAsync(AnalyticsServerId serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken = default)
        {
            await using (var context = GetContext())
            {
                // Servers are matched by the string form of the id, the same key convention the
                // permissions query uses.
                var s = await context.AnalyticsServerConfigurations.FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);
                if (s == null)
                {
                    reporter.ServerNotFound();
                    return false;
                }
                context.AnalyticsServerConfigurations.Remove(s);
                await context.SaveChangesAsync(cancellationToken);
            }
            // This runs after the context is disposed, so subscribers hear of the removal only
            // once SaveChangesAsync has completed. If saving throws, no event fires. The
            // null-conditional call allows zero subscribers.
            AnalyticsServerRemoved?.Invoke(serverId);
            return true;
        }

        #endregion

        #region EventsHandling

        public async Task<bool> RemoveConfigGroupAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter, CancellationToken cancellationToken = default)
        {
            await using var context = GetContext();
            var s = await context.EventsHandlingConfigGroupes
                                 .FirstOrDefaultAsync(r => r.InternalId == groupId, cancellationToken);
            if (s == null)
            {
                reporter.ConfigGroupNotFound();
                return false;
            }
            context.EventsHandlingConfigGroupes.Remove(s);
            // ToListAsync sends this UPDATE at once, before the tracked group deletion is saved
            // below. Because SQL evaluates the right-hand sides against the old row,
            // deactivated_config_group_id receives the group id that config_group_id held before
            // it was nulled. The interpolated upper-cased id is passed as a query parameter, and
            // RETURNING yields one internal_id per detached config.
            var eventsReport = await context.Database.SqlQuery<Guid>($"""
                                                                    UPDATE events_handling_configs
                                                                    SET config_group_id = NULL,
                                                                        deactivated_config_group_id = config_group_id
                                                                    WHERE config_group_id = {groupId.ToString().ToUpper()}
                                                                    RETURNING internal_id
                                                                    """)
                                                    .ToListAsync(cancellationToken);
            // The reporter must also implement IEventsHandlingConfigReporter<Guid> whenever at
            // least one config was detached. With no matching rows the loop never casts.
            foreach (var id in eventsReport)
            {
                ((IEventsHandlingConfigReporter<Guid>)reporter).EventsHandlingConfigDeactivated(id);
            }
            // This commits the group deletion that was only marked by Remove above. The config
            // updates were already sent by the raw query.
            await context.SaveChangesAsync(cancellationToken);
            // Listeners are notified only after the save succeeded, matching the order used for
            // analytics server removal.
            OnRemoveEventsHandlingConfigGroupes(groupId);
            return true;
        }

        #endregion
    }
}
