using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

/// <summary>
/// A reserved channel replaced by a backup channel since StartOwnTime (this side's clock).
/// </summary>
public record ChannelReplacement(ChannelId<VideoServerId> ReservedChannel, ChannelId<VideoServerId> BackupChannel, DateTime StartOwnTime);

/// <summary>
/// Failures while the reserving history is written.
/// </summary>
public interface IChannelReservingReporter : ICommonReporter
{
    /// <summary>
    /// No open record exists for the channel pair being closed.
    /// </summary>
    void NoOneReservingRecordFoundError(ChannelId<VideoServerId> reservedChannel);

    /// <summary>
    /// More than one open record exists for the channel pair being closed.
    /// </summary>
    void ManyReservingRecordsFoundError(ChannelId<VideoServerId> reservedChannel);
}

/// <summary>
/// Failures while a channel's settings are read from or written to its video server.
/// </summary>
public interface IChannelSettingsReaderWriterReporter : ICommonReporter
{
}
