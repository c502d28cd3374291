/*
 * Keeps the reserving decisions under one lock: the connected servers with their channel counts,
 * the reserved channels, and the ordered backup servers. Every event first ends the replacements
 * it invalidates. Rebalance then gives each reserved channel that is away and unreplaced the first
 * free backup channel. Replacements are held by the switching repository, and each start or end is
 * also queued to the history writer.
 */
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;

namespace TelreRex.Enterprise.Services.ChannelsReserving;

/// <summary>
/// While the server of a reserved channel is away, the channel is replaced by a free channel of a
/// connected backup server (backup servers in the configured order, channels by index). The
/// replacement ends when the server returns, the backup server leaves or the configuration drops
/// either side; a channel left without a replacement gets the next one that frees up. Every start
/// and end is written to the reserving history.
/// </summary>
public sealed class ChannelsReservingService(
    IChannelsSwitchingRepository switching,
    IChannelsReservingHistoryWriter history,
    ITimesService<VideoServerId> times,
    IReportersFactory reportersFactory) : IChannelsReservingService
{
    private readonly object _syncRoot = new();
    /// <summary>
    /// A connected server's channels are indexes 0 to its count minus one. For example, a count of
    /// 4 gives channels 0, 1, 2 and 3.
    /// </summary>
    private readonly Dictionary<VideoServerId, uint> _connectedServers = [];
    private IReadOnlyList<ChannelId<VideoServerId>> _reservedChannels = [];
    private IReadOnlyList<VideoServerId> _backupServers = [];

    public void OnServerConnected(VideoServerId serverId, uint channelsCount)
    {
        lock (_syncRoot)
        {
            _connectedServers[serverId] = channelsCount;
            // The reserved server is back, so its channels give up their backups. Rebalance may
            // then hand those freed channels to other waiting channels.
            EndReplacements(r => r.ReservedChannel.ServerId == serverId);
            Rebalance();
        }
    }

    public void OnServerDisconnected(VideoServerId serverId)
    {
        lock (_syncRoot)
        {
            _connectedServers.Remove(serverId);
            // Only replacements that used the leaving server as a backup end here. The server's
            // own reserved channels start waiting and may get a backup in Rebalance.
            EndReplacements(r => r.BackupChannel.ServerId == serverId);
            Rebalance();
        }
    }

    public void OnServerRemoved(VideoServerId serverId)
    {
        lock (_syncRoot)
        {
            _connectedServers.Remove(serverId);
            // The removed server leaves both lists, so it is neither reserved nor used as a backup
            // from now on.
            _reservedChannels = _reservedChannels.Where(c => c.ServerId != serverId).ToList();
            _backupServers = _backupServers.Where(s => s != serverId).ToList();
            EndReplacements(r => r.ReservedChannel.ServerId == serverId || r.BackupChannel.ServerId == serverId);
            history.OnServerRemoved(serverId);
            Rebalance();
        }
    }

    public void OnServerStorageRecordRemoved(VideoServerId serverId, DateTime trimTime) =>
        history.Trim(serverId, trimTime);

    public void UpdateConfig(IReadOnlyList<ChannelId<VideoServerId>> channelsToReserve)
    {
        lock (_syncRoot)
        {
            _reservedChannels = channelsToReserve.ToList();
            // Contains uses channel-id equality. A replacement whose channel is no longer reserved
            // ends.
            EndReplacements(r => !_reservedChannels.Contains(r.ReservedChannel));
            Rebalance();
        }
    }

    public void UpdateConfig(IReadOnlyList<VideoServerId> backupServers)
    {
        lock (_syncRoot)
        {
            _backupServers = backupServers.ToList();
            // A replacement ends if its backup channel's server is no longer in the backup list.
            EndReplacements(r => !_backupServers.Contains(r.BackupChannel.ServerId));
            Rebalance();
        }
    }

    private void EndReplacements(Func<ChannelReplacement, bool> predicate)
    {
        // The list is copied before the loop because RemoveSwitching changes the repository. A
        // failure on one replacement is logged and the rest still end.
        foreach (var replacement in switching.GetAllReserving().Where(predicate).ToList())
        {
            using var logger = reportersFactory.CreateChannelsReservingSwitchOperationLogger(replacement.ReservedChannel);
            try
            {
                switching.RemoveSwitching(replacement.ReservedChannel, replacement.BackupChannel);
                history.EndReservingRecord(replacement.ReservedChannel, replacement.BackupChannel, times.GetOwnTime());
                logger.BackupChannelReleased(replacement.BackupChannel);
            }
            catch (Exception ex)
            {
                logger.UnknownError(ex);
            }
        }
    }

    private void Rebalance()
    {
        // A channel waits if it is reserved, its server is not connected, and no replacement
        // stands for it. For example, reserved (A,2), with A away and unreplaced, waits.
        var replacements = switching.GetAllReserving();
        var busy = replacements.Select(r => r.BackupChannel).ToHashSet();
        var waiting = _reservedChannels
            .Where(c => !_connectedServers.ContainsKey(c.ServerId) && replacements.All(r => !r.ReservedChannel.Equals(c)));

        foreach (var reserved in waiting)
        {
            // The first free channel wins, taking backup servers in configured order and then
            // channels by index. It skips the channel's own server, disconnected servers, busy
            // channels and reserved channels. For example, with backups [B,C], B has 2 channels
            // and (B,0) is busy, so (B,1) is taken before any of C.
            var backup = _backupServers
                .Where(s => s != reserved.ServerId && _connectedServers.ContainsKey(s))
                .SelectMany(s => Enumerable.Range(0, (int)_connectedServers[s])
                    .Select(i => new ChannelId<VideoServerId>(s, (uint)i)))
                .FirstOrDefault(c => !busy.Contains(c) && !_reservedChannels.Contains(c));
            // No free channel right now; this channel waits for a later event to free one.
            if (backup == null)
                continue;

            using var logger = reportersFactory.CreateChannelsReservingSwitchOperationLogger(reserved);
            try
            {
                var ownTime = times.GetOwnTime();
                if (!times.TryGetServerTime(backup.ServerId, out var backupServerTime))
                {
                    logger.GetServerTimeFailed();
                    // Without the backup server's clock, the own time is recorded in its place.
                    backupServerTime = ownTime;
                }

                // The reserved server is away, so its clock is known only from before it left.
                if (!times.TryGetServerTime(reserved.ServerId, out var reservedServerTime))
                    reservedServerTime = ownTime;

                switching.AddSwitching(new ChannelReplacement(reserved, backup, ownTime));
                history.StartReservingRecord(reserved, backup, reservedServerTime, backupServerTime, ownTime);
                // Marked busy at once, so the next waiting channel in this pass can't take the
                // same backup.
                busy.Add(backup);
                logger.BackupChannelAcquiredFor(backup);
            }
            catch (Exception ex)
            {
                logger.UnknownError(ex);
            }
        }
    }
}
