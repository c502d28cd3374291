/*
 * Reads reserved-channel history for one video server from the database, keeping only records on
 * the requested channels whose reserved period overlaps a time range. The rows come back untracked
 * and ordered by start time. AmendEndByServerTime and Convert then shape them into the returned
 * list. Dispose here is empty.
 */
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using NodaTime;
using NodaTime.Extensions;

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
    IUserActionsRepository,
    IUserActionsWriter,
    IEventsHandlingConfigStorage,
    IEventsHandlingHistoryStorage,
    IEventsHandlingHistoryWriter,
    INvrServersConfigurationRepository
{
    #region IDisposable

    /// <summary>
    /// Nothing to release here; GetHistorical creates and disposes its own context.
    /// </summary>
    public void Dispose()
    {
    }

    #endregion

    #region ChannelsReserving


    async Task<IReadOnlyList<ChannelReservingRecord>> IChannelsReservingHistoryStorage.GetHistorical(VideoServerId serverId, IReadOnlyList<uint> channelsIndexes, TimeRange timeRange, DateTime serverCurrentTime, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        // NodaTime's FromDateTime ignores DateTime.Kind, so the bounds compare as plain wall-clock
        // values.
        var start = LocalDateTime.FromDateTime(timeRange.Start);
        var end = LocalDateTime.FromDateTime(timeRange.End);
        // The context stays open until ToArrayAsync has materialized the rows.
        await using var context = GetContext();
        // Overlap test with inclusive bounds. For a 10:00–11:00 range, a 09:00–12:00 reservation
        // matches through the third clause, and one ending exactly at 10:00 also matches. An empty
        // channelsIndexes list yields no rows.
        var reservations = await context.ReservationHistories.AsNoTracking()
            .Where(r =>
                r.ReservedVideoServerInternalId == serverId.ToString() &&

                ((r.ReservedChannelDateTimeStart >= start &&
                    r.ReservedChannelDateTimeStart <= end) || 
                 (r.ReservedChannelDateTimeEnd >= start &&
                    r.ReservedChannelDateTimeEnd <= end) || 
                 (start >= r.ReservedChannelDateTimeStart &&
                    start <= r.ReservedChannelDateTimeEnd) ||
                 (end >= r.ReservedChannelDateTimeStart &&
                    end <= r.ReservedChannelDateTimeEnd)) &&

                channelsIndexes.Contains(r.ReservedChannelIndex))
            .OrderBy(dto => dto.ReservedChannelDateTimeStart)
            .ToArrayAsync(cancellationToken);
        // The raw row count is passed to Convert alongside the amended sequence, and ToList forces
        // the whole result before returning.
        return Convert(AmendEndByServerTime(reservations, serverCurrentTime), reservations.Length, reporter).ToList();
    }

    #endregion
}
