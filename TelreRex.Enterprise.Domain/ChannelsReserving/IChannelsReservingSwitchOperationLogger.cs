/*
 * Declares a disposable logger for a single switch operation. It has calls for settings and server
 * time failures, backup channel acquisition and release, and unexpected exceptions.
 */
using System;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

public interface IChannelsReservingSwitchOperationLogger : IDisposable
{
    void GetSettingsFailed();
    void BackupChannelAcquiredFor(ChannelId<VideoServerId> backupChannelId);
    void BackupChannelReleased(ChannelId<VideoServerId> backupChannelId);
    void GetServerTimeFailed();
    void UnknownError(Exception exception);
}
