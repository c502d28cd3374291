/*
 * Stores the channel-reserving configuration for video servers: which servers act as backups and
 * which channels are assigned for reserving. Each method opens its own context from GetContext,
 * changes the ServerConfigurations and ReservingChannels sets, saves once, and then raises
 * BackupServersChanged or ReservingChannelsChanged. Problems are passed to the reporter instead of
 * thrown, and in those cases nothing is saved and no event is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;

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
        /// <summary>
        /// Marks exactly the requested servers as backups, unless one of them already has reserving
        /// channels assigned. In that case only the reporter is told.
        /// </summary>
        async Task IChannelsReservingConfigStorage.UpdateBackupVideoServers(IReadOnlyList<VideoServerId> backupVideoServers, IChannelReservingConfigReporter reporter, CancellationToken cancellationToken)
        {
            await using var context = GetContext();

            var servers = await context.ServerConfigurations.Include(r => r.ReservingChannels).ToArrayAsync(cancellationToken);

            // Ids are matched as strings against InternalId, so requested ids with no stored
            // server are ignored without a report.
            var backupVideoServersIds = backupVideoServers.Select(r => r.ToString()).ToArray();

            var validServers = servers.Where(r => backupVideoServersIds.Contains(r.InternalId)).ToArray();

            // A server can't be a backup while it has reserving channels, so any such server
            // blocks the whole update.
            var invalidServers = validServers.Where(r => r.ReservingChannels.Count > 0).ToArray();

            if (invalidServers.Length == 0)
            {
                // resolve broken config, swap backup flag between servers
                var invalidBackupsServers = servers.Where(r => r.IsBackup).ToArray();
                
                // Example: A is a backup and [B] is requested, so A is cleared here and B is set
                // by the next loop; a server in both sets keeps its flag.
                foreach (var item in invalidBackupsServers.Except(validServers))
                    item.IsBackup = false;

                foreach (var item in validServers.Except(invalidBackupsServers))
                    item.IsBackup = true;

                await context.SaveChangesAsync(cancellationToken);

                // The event gets the requested list as given, including ids that matched no
                // server.
                BackupServersChanged?.Invoke(backupVideoServers);
            }
            else
            {
                foreach (var item in invalidServers)
                {
                    // Conflicting servers whose InternalId doesn't parse as a VideoServerId are
                    // skipped in the report.
                    if (!VideoServerId.TryCreate(item.InternalId, out var videoServerId))
                        continue;

                    reporter.VideoServerIsReserving(videoServerId, item.LastKnowTitle);
                }
            }
        }

        /// <summary>
        /// Replaces all reserving-channel assignments with the given descriptions, then reloads
        /// them and publishes the result.
        /// </summary>
        async Task IChannelsReservingConfigStorage.UpdateReservingChannelsDescriptionsAsync(IReadOnlyList<ReservingChannelDescription> reservingChannelsDescriptions, IServersOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
        {
            await using var context = GetContext();

            // Every existing assignment is removed. The removal and the inserts are saved together
            // by one SaveChanges call, which a missing server below skips.
            context.ReservingChannels.RemoveRange(context.ReservingChannels.ToArray());
            
            // Grouping by server means one lookup per server, not per channel.
            var groups = reservingChannelsDescriptions.GroupBy(r => r.Channel.ServerId);

            foreach (var group in groups)
            {
                var serverConfig = await context.ServerConfigurations.FirstOrDefaultAsync(r => r.InternalId == group.Key.ToString(), cancellationToken);

                if (serverConfig is null)
                {
                    // Nothing is saved.
                    reporter.ServerNotFound(group.Key);

                    // The pending removal is dropped together with the context, so the old
                    // assignments stay in storage.
                    return;
                }

                foreach (var item in group)
                {
                    // Only the channel index and priority are stored; the server comes from the
                    // navigation set on the next line.
                    var reservingChannelDTO = new ReservingChannelDTO(item.Channel.Index, item.Priority);

                    reservingChannelDTO.ServerConfiguration = serverConfig;

                    await context.ReservingChannels.AddAsync(reservingChannelDTO, cancellationToken);
                }
            }

            await context.SaveChangesAsync(cancellationToken);

            // Reading back from storage, not reusing the added entities, publishes the saved state
            // with each entry's server loaded.
            var reservingChannelDTOs = await context.ReservingChannels.AsNoTracking().Include(r => r.ServerConfiguration).ToArrayAsync(cancellationToken);

            var reservingChannels = ConvertToChannels(reservingChannelDTOs, reporter);

            ReservingChannelsChanged?.Invoke(reservingChannels);
        }
    }
}
