/*
 * Declares void versions of the history writes, with no reporter and no cancellation token:
 * starting and ending a record for a reserved and backup channel pair, trimming one server's
 * history, and handling a removed server.
 */
using System;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

public interface IChannelsReservingHistoryWriter
{
    void StartReservingRecord(ChannelId<VideoServerId> reservedChannel,
        ChannelId<VideoServerId> backupChannel,
        DateTime reservedServerTime,
        DateTime backupServerTime,
        DateTime ownTime);
        
    /// <summary>
    /// Takes the same channel pair as StartReservingRecord, but only ownTime.
    /// </summary>
    void EndReservingRecord(ChannelId<VideoServerId> reservedChannel,
        ChannelId<VideoServerId> backupChannel,
        DateTime ownTime);
        
    void Trim(VideoServerId serverId, DateTime trimTime);
    void OnServerRemoved(VideoServerId serverId);
}
