/*
 * Declares the notifications a channel reserving service receives: a server connecting,
 * disconnecting or being removed, storage records being trimmed, and configuration being replaced.
 */
using System.Collections.Generic;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

public interface IChannelsReservingService
{
    void OnServerConnected(VideoServerId serverId, uint channelsCount);
    void OnServerDisconnected(VideoServerId serverId);
    void OnServerRemoved(VideoServerId serverId);
    /// <summary>
    /// DateTime is fully qualified here because the System namespace is not imported in this file.
    /// </summary>
    void OnServerStorageRecordRemoved(VideoServerId serverId, global::System.DateTime trimTime);
    
    void UpdateConfig(IReadOnlyList<ChannelId<VideoServerId>> channelsToReserve);
    /// <summary>
    /// Overload that takes the backup server list instead of the list of reserved channels.
    /// </summary>
    void UpdateConfig(IReadOnlyList<VideoServerId> backupServers);
}
