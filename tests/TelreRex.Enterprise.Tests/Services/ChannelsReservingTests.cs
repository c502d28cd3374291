/*
 * Checks that ChannelsReservingService switches a reserved channel to a free channel on a backup
 * server while the reserved channel's server is disconnected, and switches back when it returns.
 * ChannelsSwitchingRepository holds the active switches, and the history writer's method calls are
 * queued as names.
 */
using System.Collections.Concurrent;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Services.ChannelsReserving;
using TelreRex.Enterprise.Services.System;
using Xunit;

namespace TelreRex.Enterprise.Tests.Services;

public class ChannelsReservingTests
{
    [Fact]
    public void ReservedChannelGetsFreeBackupChannelWhileItsServerIsAway()
    {
        var main = VideoServerId.Parse("0A01");
        var backup = VideoServerId.Parse("0B01");
        var reporters = Fake.Create<IReportersFactory>();
        var switching = new ChannelsSwitchingRepository(Fake.Create<IChannelsReservingStateStorage>(), reporters);
        var calls = new ConcurrentQueue<string>();
        // The server time lookup reports failure for every server.
        var service = new ChannelsReservingService(switching, Fake.Create<IChannelsReservingHistoryWriter>(calls: calls),
            new TimesService<VideoServerId>(() => DateTime.UtcNow, (VideoServerId _, out DateTime t) => { t = default; return false; }),
            reporters);

        // Main's channels 0 and 1 and backup's channel 0 are reserved channels.
        service.UpdateConfig([new ChannelId<VideoServerId>(main, 0), new ChannelId<VideoServerId>(main, 1),
            new ChannelId<VideoServerId>(backup, 0)]);
        // Only the backup server is a backup.
        service.UpdateConfig([backup]);
        service.OnServerConnected(main, 2);
        service.OnServerConnected(backup, 2);
        // With both servers connected, nothing is switched.
        Assert.Empty(switching.GetAllReserving());

        // Backup channel 0 is itself reserved, so only channel 1 can stand in: one of two gets it.
        service.OnServerDisconnected(main);
        var replacement = Assert.Single(switching.GetAllReserving());
        Assert.Equal(new ChannelId<VideoServerId>(main, 0), replacement.ReservedChannel);
        Assert.Equal(new ChannelId<VideoServerId>(backup, 1), replacement.BackupChannel);

        // When main reconnects, the switch ends and the history records one start and one end.
        service.OnServerConnected(main, 2);
        Assert.Empty(switching.GetAllReserving());
        Assert.Equal(["StartReservingRecord", "EndReservingRecord"], calls.ToArray());
    }
}
