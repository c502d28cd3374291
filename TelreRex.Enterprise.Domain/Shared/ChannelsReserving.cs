namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// A channel to reserve, with its priority among the channels competing for a backup.
/// </summary>
public record ReservingChannelDescription(ChannelId<VideoServerId> Channel, int Priority);

/// <summary>
/// One reservation: the reserved channel and the backup channel that stood in for it, each with
/// the time range by its own server's clock.
/// </summary>
public record ChannelReservingRecord(
    ChannelId<VideoServerId> ReservedChannel,
    ChannelId<VideoServerId> BackupChannel,
    TimeRange ReservedChannelRange,
    TimeRange BackupChannelRange);

/// <summary>
/// The days on which a channel has reserving history, in ascending order.
/// </summary>
public record DaysOfChannelHistory(uint ChannelIndex, IReadOnlyCollection<DateTime> Days);
