using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using System.Linq.Expressions;
using NodaTime;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain;
using TelreRex.Enterprise.Expressions;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using System.Linq;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Threading;
using System.Threading.Tasks;

namespace TelreRex.Enterprise.Storage
{
    public abstract partial class BaseImplementationStorage :
         IStorage, IVideoServersConfigurationRepository,
        IAnalyticsServersConfigurationRepository,
        IUsersRepository, IRolesRepository,
        IChannelsReservingConfigStorage, IChannelsReservingStateStorage,
        IChannelsReservingHistoryStorage, IUserActionsRepository,
        IUserActionsWriter, IEventsHandlingConfigStorage,
        IEventsHandlingHistoryStorage, IEventsHandlingHistoryWriter,
        INvrServersConfigurationRepository
    {
        /// <summary>
        /// Closes or deletes the one open reservation record held by the backup channel.
        /// </summary>
        private async Task TrimBackupChannelHistoryAsync(ChannelId<VideoServerId> backupChannel,
            IChannelReservingReporter reporter,
            ChannelId<VideoServerId> reservedChannel,
            DateTime ownTime,
            CancellationToken cancellationToken)
        {
            await using var context = GetContext();
            // An open record has both end times at LocalDateTime.MaxIsoValue. It is matched by the
            // backup server's id string and channel index.
            var query = context.ReservationHistories
                .Where(r =>
                r.ReservedChannelDateTimeEnd == LocalDateTime.MaxIsoValue &&
                r.BackupChannelDateTimeEnd == LocalDateTime.MaxIsoValue &&
                r.BackupVideoServerInternalId == backupChannel.ServerId.ToString() &&
                r.BackupChannelIndex == backupChannel.Index);
            var all = await query.ToListAsync(cancellationToken);
            switch (all.Count)
            {
                case 0:
                    reporter.NoOneReservingRecordFoundError(reservedChannel);
                    break;
                case 1:
                    var last = all[0];
                    // Elapsed own time since the record opened, e.g. OwnStartTime 10:00 and
                    // ownTime 10:05 give 5 minutes. Both ends become their own start plus that
                    // span, so the reserved and backup intervals stay the same length.
                    var diff = LocalDateTime.FromDateTime(ownTime) - last.OwnStartTime;
                    // A zero or negative span would give an end at or before the start, so the
                    // record is deleted instead.
                    if (diff.ToDuration() > Duration.Zero)
                    {
                        last.ReservedChannelDateTimeEnd = last.ReservedChannelDateTimeStart + diff;
                        last.BackupChannelDateTimeEnd = last.BackupChannelDateTimeStart + diff;
                    }
                    else
                    {
                        context.ReservationHistories.Remove(last);
                    }
                    break;
                // With several open records, none is trimmed; the ambiguity is only reported.
                default:
                    reporter.ManyReservingRecordsFoundError(reservedChannel);
                    break;
            }
            // Runs in every branch. Only the single-record branch changes tracked entities, so the
            // other branches write nothing.
            await context.SaveChangesAsync(cancellationToken);
        }

        #region IVideoServersConfigurationRepository

#if STORAGE_REPEATS // repeat of GetReservingChannelsDescriptionsAsync(videoServerId)
        async Task<IReadOnlyList<ReservingChannelDescription>> IVideoServersConfigurationRepository.GetReservingChannelsAsync(
            VideoServerId videoServerId,
            IRepositoryReporter reporter,
            CancellationToken cancellationToken)
        {
            await using var context = GetContext();
            var filter = videoServerId.ToString();
            var query = context.ReservingChannels.AsNoTracking()
                .Include(r => r.ServerConfiguration)
                .Where(r => r.ServerConfiguration.InternalId == filter);
            var entities = await query.ToArrayAsync(cancellationToken); ;
            return ConvertToDescriptions(entities, reporter);
        }
#endif

        #endregion

        #region IUsersRepository, IRolesRepository

#if STORAGE_REPEATS // repeat of GetRolesAsync in .RolesAndNvrPermissions.cs
        async Task<IReadOnlyList<RoleDescription>> IRolesRepository.GetRolesAsync(string? filter, CancellationToken cancellationToken)
        {
            var s = Normal(filter);
            // A null normalized filter returns every role.
            if (s == null)
            {
                await using var context = GetContext();
                var query = context.Roles.AsNoTracking();
                var set = await query.ToListAsync(cancellationToken);
                return ConvertToDescriptions(set);
            }
            else
            {
                await using var context = GetContext();
                var query = context.Roles.AsNoTracking()
                    .Where(r => r.Name!.Contains(s) || r.Description!.Contains(s));
                var set = await query.ToListAsync(cancellationToken);
                return ConvertToDescriptions(set);
            }
        }
#endif
        #endregion
    }
}
