using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Expressions;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.UserActions;
using NodaTime;
using NodaTime.Serialization.SystemTextJson;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage,
                                                          IVideoServersConfigurationRepository,
                                                          IAnalyticsServersConfigurationRepository,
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
                                                          INvrServersConfigurationRepository
{
    #region PurgeEntities

#if STORAGE_REPEATS // repeat of IUserActionsRepository.RemoveOutdated
    public async Task CleanUserActionHistoryAsync(DateTime now, CancellationToken cancellationToken = default)
    {
        var threshold = now.Subtract(_userActionsArchiveDepth);

        try
        {
            await using (var dbContext = GetContext())
            {
                // ExecuteDeleteAsync issues one bulk DELETE in the database without loading or
                // tracking entities. The strict "<" keeps rows stamped exactly at the threshold.
                // For example, a depth of 30 days and a now of 31 Mar 10:00 removes rows before 1
                // Mar 10:00.
                await dbContext.UserActions.Where(dto => dto.EnterpriseTime < LocalDateTime.FromDateTime(threshold))
                               .ExecuteDeleteAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception? exc)
        {
            // The exception is rethrown after logging, so callers still observe the failure.
            // Logging is skipped when there is no logger.
            _logger?.LogError(exc, "CleanUserActionHistoryAsync fail");
            throw;
        }
    }
#endif

#if STORAGE_REPEATS // repeat of IUserActionsRepository.RemoveByServer
    /// <summary>
    /// Removes every user action of the server regardless of age. A row matches only if its stored
    /// ServerId equals serverId.ToString() exactly.
    /// </summary>
    public async Task CleanUserActionHistoryAsync(TelreRex.Enterprise.Domain.Shared.IServerId serverId, CancellationToken cancellationToken = default)
    {
        try
        {
            await using (var dbContext = GetContext())
            {
                await dbContext.UserActions
                               .Where(dto => dto.ServerId == serverId.ToString())
                               .ExecuteDeleteAsync(cancellationToken: cancellationToken)
                               .ConfigureAwait(false);
            }
        }
        catch (Exception? exc)
        {
            _logger?.LogError(exc, "CleanUserActionHistoryAsync fail");
            throw;
        }
    }
#endif

#if STORAGE_REPEATS // repeat of IEventsHandlingHistoryStorage.RemoveOutdated
    public async Task CleanEventsHandlingHistoryAsync(DateTime now, CancellationToken cancellationToken = default)
    {
        // Computed once outside the query, so it is sent to the database as a single parameter.
        var threshold = LocalDateTime.FromDateTime(now.Subtract(_eventsHandlingArchiveDepth));
        
        try
        {
            await using (var dbContext = GetContext())
            {
                await dbContext.EventsHandlingHistory.Where(dto => dto.TimeStamp < threshold)
                               .ExecuteDeleteAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception? exc)
        {
            _logger?.LogError(exc, "CleanEventsHandlingHistoryAsync fail");
            throw;
        }
    }
#endif

    #endregion

    #region IChannelsReservingHistoryStorage

    public async Task<IReadOnlyList<DaysOfChannelHistory>> GetDaysOfChannelHistoryReservedAsync(VideoServerId serverId, IReadOnlyList<uint> channelsIndexes,
                                                                                                DateTime serverCurrentTime, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var dbContext = GetContext();

            // Read-only query, so tracking is off. If channelsIndexes is empty, no rows match and
            // the result is an empty list.
            var reservesIntervals = await dbContext.ReservationHistories
                                                   .AsNoTracking()
                                                   .Where(r => r.ReservedVideoServerInternalId == serverId.ToString() &&
                                                               channelsIndexes.Contains(r.ReservedChannelIndex))
                                                   .OrderBy((dto => dto.ReservedChannelDateTimeStart))
                                                   .ToArrayAsync(cancellationToken).ConfigureAwait(false);

            // Channels without any reservation rows get no entry in the result.
            var days = new Dictionary<uint, SortedSet<DateTime>>();

            foreach (var reserve in reservesIntervals)
            {
                // When the backup end equals LocalDateTime.MaxIsoValue, serverCurrentTime is used
                // as the end instead of the stored reserved end, so the interval ends at the
                // server's current time.
                var end = reserve.BackupChannelDateTimeEnd == LocalDateTime.MaxIsoValue
                              ? LocalDateTime.FromDateTime(serverCurrentTime)
                              : reserve.ReservedChannelDateTimeEnd;

                // Steps in whole calendar days from the start's date through the end's date.
                // For example, a start of 1 Mar 08:00 and an end of 3 Mar 10:00 visit 1,
                // 2 and 3 Mar.
                for (var day = reserve.ReservedChannelDateTimeStart.Date; day <= end.Date; day = day.PlusDays(1))
                {
                    if (!days.TryGetValue(reserve.ReservedChannelIndex, out var channelDays))
                    {
                        channelDays = [];
                        days.Add(reserve.ReservedChannelIndex, channelDays);
                    }

                    // Only the date is kept, with DateTimeKind Unspecified. The SortedSet drops
                    // days repeated across overlapping intervals and keeps them ascending.
                    channelDays.Add(day.ToDateTimeUnspecified());
                }
            }

            return days.Select(x => new DaysOfChannelHistory(x.Key, x.Value)).ToList();
        }
        finally
        {
            // Logged from finally, so it appears on both success and failure. Exceptions still
            // propagate to the caller.
            _logger?.LogInformation("{Method}({serverId}) execution was finished",
                                    nameof(GetDaysOfChannelHistoryReservedAsync), serverId);
        }
    }

#if STORAGE_REPEATS // repeat of ReadHistoryAsync
    public async Task<IReadOnlyList<ChannelReservingRecord>> GetChannelReservingRecordsAsync(VideoServerId serverId, IReadOnlyList<uint> channelsIndexes,
                                                                                             TimeRange timeRange, DateTime serverCurrentTime,
                                                                                             IRepositoryReporter? reporter,
                                                                                             CancellationToken cancellationToken = default)
    {
        try
        {
            await using var dbContext = GetContext();

            var reservesIntervals = await dbContext.ReservationHistories
                                                   .AsNoTracking()
                                                   .Where(r => r.ReservedVideoServerInternalId == serverId.ToString() &&
                                                               channelsIndexes.Contains(r.ReservedChannelIndex))
                                                   .OrderBy((dto => dto.ReservedChannelDateTimeStart))
                                                   .ToArrayAsync(cancellationToken).ConfigureAwait(false);

            // Filtering happens in memory after every row for the server and channels is loaded.
            // Only records whose backup end is after timeRange.Start are kept, and records ending
            // at MaxIsoValue always pass.
            var result = reservesIntervals.Where(x => x.BackupChannelDateTimeEnd > LocalDateTime.FromDateTime(timeRange.Start))
                                          .Select(x => new ChannelReservingRecord(x))
                                          .OrderBy(x => x.DateTimeStart)
                                          .ToArray();
            
            // Reports how many rows were loaded and how many survived the filter.
            reporter?.Writer.WriteLine("Оценено [{0}] записей резервирования. На выходе [{1}] записей",
                                       reservesIntervals.Length, result.Length);
            
            return result;
        }
        finally
        {
            _logger?.LogInformation("{Method}({serverId}) execution was finished",
                                    nameof(GetChannelReservingRecordsAsync), serverId);
        }
    }
#endif

    #endregion
}
