/*
 * Declares async persistence of channel reserving history, where each record pairs a reserved
 * channel with the backup channel standing in for it. Records are opened with
 * StartReservingRecordAsync and closed with EndReservingRecordAsync, and both calls are keyed by
 * that channel pair. The read methods filter by server, channel indexes and time. TrimAsync and
 * RemoveBackupsAsync each act on the records of one server.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

public interface IChannelsReservingHistoryStorage
{
    Task<IReadOnlyList<ChannelReservingRecord>> ReadHistoryAsync(
        IRepositoryReporter reporter,
        CancellationToken cancellationToken);
        
    /// <summary>
    /// Selects channels by their index within serverId rather than by ChannelId, and takes
    /// serverCurrentTime alongside timeRange, in the same way as GetHistorical.
    /// </summary>
    Task<IReadOnlyList<ChannelReservingRecord>> ReadHistoryAsync(
        VideoServerId serverId,
        IReadOnlyList<uint> channelsIndexes,
        TimeRange timeRange,
        DateTime serverCurrentTime,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken);

    /// <summary>
    /// The records of the given channels of serverId that overlap timeRange; records still open
    /// end at serverCurrentTime.
    /// </summary>
    Task<IReadOnlyList<ChannelReservingRecord>> GetHistorical(
        VideoServerId serverId,
        IReadOnlyList<uint> channelsIndexes,
        TimeRange timeRange,
        DateTime serverCurrentTime,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes a single point in time instead of a range.
    /// </summary>
    Task<IReadOnlyList<ChannelReservingRecord>> ReadNearbyHistoryAsync(
        VideoServerId serverId,
        IReadOnlyList<uint> channelsIndexes,
        DateTime time,
        DateTime serverCurrentTime,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns history grouped by day and reports through ICommonReporter rather than
    /// IRepositoryReporter.
    /// </summary>
    Task<IReadOnlyList<DaysOfChannelHistory>> ReadDaysHistoryAsync(
        VideoServerId serverId,
        IReadOnlyList<uint> channelsIndexes,
        DateTime serverCurrentTime,
        ICommonReporter reporter,
        CancellationToken cancellationToken);
        
    /// <summary>
    /// Takes three timestamps: the reserved server's time, the backup server's time and ownTime,
    /// whereas the matching end call takes only ownTime.
    /// </summary>
    Task StartReservingRecordAsync(
        ChannelId<VideoServerId> reservedChannel,
        ChannelId<VideoServerId> backupChannel,
        DateTime reservedServerTime,
        DateTime backupServerTime,
        DateTime ownTime,
        ICommonReporter reporter,
        CancellationToken cancellationToken);
        
    /// <summary>
    /// The record to close is identified by the same reserved and backup channel pair that was
    /// passed to StartReservingRecordAsync.
    /// </summary>
    Task EndReservingRecordAsync(
        ChannelId<VideoServerId> reservedChannel,
        ChannelId<VideoServerId> backupChannel,
        DateTime ownTime,
        IChannelReservingReporter reporter,
        CancellationToken cancellationToken);
        
    /// <summary>
    /// Scoped to a single server; trimTime is the cut-off value the caller supplies.
    /// </summary>
    Task TrimAsync(VideoServerId serverId,
        DateTime trimTime,
        ICommonReporter reporter,
        CancellationToken cancellationToken);

    Task RemoveBackupsAsync(
        VideoServerId serverId,
        ICommonReporter reporter,
        CancellationToken cancellationToken);
}
