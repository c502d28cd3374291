/*
 * Holds the EF Core entities for channel reservation. ReservationHistoryDTO records an interval of
 * a reserved channel together with the backup channel and its interval. ReservingChannelDTO ties a
 * channel index and priority to a server configuration, and ChannelReplacementDTO records a
 * reserved channel that a backup channel currently replaces. Each class has a private
 * parameterless constructor for EF Core to build rows from the database, and a public one that
 * sets every column except Id.
 */
using System.ComponentModel.DataAnnotations.Schema;
using NodaTime;

namespace TelreRex.Enterprise.Storage.Entities;

/// <summary>
/// One reservation interval. The storage reads this table with plain SQL too, so the table and
/// the columns it names keep these snake_case names.
/// </summary>
[Table("channel_reservation_history")]
public class ReservationHistoryDTO
{
    /// <summary>
    /// EF Core uses this when it materializes query results; code creates rows through the other
    /// constructor.
    /// </summary>
    private ReservationHistoryDTO()
    {
    }

    /// <summary>
    /// Id is left at zero so the database can assign it when the row is inserted.
    /// </summary>
    public ReservationHistoryDTO(string reservedVideoServerInternalId, uint reservedChannelIndex,
        LocalDateTime reservedChannelDateTimeStart, LocalDateTime reservedChannelDateTimeEnd,
        string backupVideoServerInternalId, uint backupChannelIndex,
        LocalDateTime backupChannelDateTimeStart, LocalDateTime backupChannelDateTimeEnd,
        LocalDateTime ownStartTime)
    {
        ReservedVideoServerInternalId = reservedVideoServerInternalId;
        ReservedChannelIndex = reservedChannelIndex;
        ReservedChannelDateTimeStart = reservedChannelDateTimeStart;
        ReservedChannelDateTimeEnd = reservedChannelDateTimeEnd;
        BackupVideoServerInternalId = backupVideoServerInternalId;
        BackupChannelIndex = backupChannelIndex;
        BackupChannelDateTimeStart = backupChannelDateTimeStart;
        BackupChannelDateTimeEnd = backupChannelDateTimeEnd;
        OwnStartTime = ownStartTime;
    }

    [Column("id")]
    public int Id { get; set; }

    /// <summary>
    /// The column name says uuid while the property holds the server's internal id as a string.
    /// Both reserved_uuid and backup_uuid must keep those names for the plain SQL.
    /// </summary>
    [Column("reserved_uuid")]
    public string ReservedVideoServerInternalId { get; set; } = string.Empty;

    [Column("reserved_channel_index")]
    public uint ReservedChannelIndex { get; set; }

    /// <summary>
    /// LocalDateTime carries no time zone or offset, so these bounds are stored and compared as
    /// plain wall-clock values.
    /// </summary>
    [Column("reserved_channel_date_time_start")]
    public LocalDateTime ReservedChannelDateTimeStart { get; set; }

    [Column("reserved_channel_date_time_end")]
    public LocalDateTime ReservedChannelDateTimeEnd { get; set; }

    [Column("backup_uuid")]
    public string BackupVideoServerInternalId { get; set; } = string.Empty;

    [Column("backup_channel_index")]
    public uint BackupChannelIndex { get; set; }

    [Column("backup_channel_date_time_start")]
    public LocalDateTime BackupChannelDateTimeStart { get; set; }

    [Column("backup_channel_date_time_end")]
    public LocalDateTime BackupChannelDateTimeEnd { get; set; }

    [Column("own_start_time")]
    public LocalDateTime OwnStartTime { get; set; }
}

/// <summary>
/// A channel of a video server that is to be reserved, with its priority.
/// </summary>
public class ReservingChannelDTO
{
    private ReservingChannelDTO()
    {
    }

    public ReservingChannelDTO(uint index, int priority)
    {
        Index = index;
        Priority = priority;
    }

    public int Id { get; set; }

    public uint Index { get; set; }

    public int Priority { get; set; }

    /// <summary>
    /// Navigation to the owning server configuration. The null! only silences the nullable warning;
    /// EF Core fills it when the relation is loaded.
    /// </summary>
    public ServerConfigurationDTO ServerConfiguration { get; set; } = null!;
}

/// <summary>
/// The current replacement of a reserved channel by a backup channel.
/// </summary>
public class ChannelReplacementDTO
{
    private ChannelReplacementDTO()
    {
    }

    /// <summary>
    /// Takes the same reserved and backup pair as a history row, but without interval bounds; only
    /// OwnStartTime is kept.
    /// </summary>
    public ChannelReplacementDTO(string reservedVideoServerInternalId, uint reservedChannelIndex,
        string backupVideoServerInternalId, uint backupChannelIndex, LocalDateTime ownStartTime)
    {
        ReservedVideoServerInternalId = reservedVideoServerInternalId;
        ReservedChannelIndex = reservedChannelIndex;
        BackupVideoServerInternalId = backupVideoServerInternalId;
        BackupChannelIndex = backupChannelIndex;
        OwnStartTime = ownStartTime;
    }

    public int Id { get; set; }

    public string ReservedVideoServerInternalId { get; set; } = string.Empty;

    public uint ReservedChannelIndex { get; set; }

    public string BackupVideoServerInternalId { get; set; } = string.Empty;

    public uint BackupChannelIndex { get; set; }

    public LocalDateTime OwnStartTime { get; set; }
}
