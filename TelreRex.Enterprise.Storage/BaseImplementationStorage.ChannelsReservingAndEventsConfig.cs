/*
 * Reads and writes channel-reserving data and events-handling configuration, each public method
 * working through its own short-lived DBContext from GetContext that is disposed when the method
 * returns. Reads use AsNoTracking, and the private converters turn stored rows into domain values.
 * A row whose stored server id does not parse as a VideoServerId is reported through the reporter
 * as an integrity violation and skipped, so the rest of the read still succeeds. Open reservation
 * intervals are stored with LocalDateTime.MaxIsoValue as their end, and AmendEndByServerTime later
 * replaces that marker with real end times.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using NodaTime;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage, IVideoServersConfigurationRepository, IAnalyticsServersConfigurationRepository, IUsersRepository, IRolesRepository, IChannelsReservingConfigStorage, IChannelsReservingStateStorage, IChannelsReservingHistoryStorage, IUserActionsRepository, IUserActionsWriter, IEventsHandlingConfigStorage, IEventsHandlingHistoryStorage, IEventsHandlingHistoryWriter, INvrServersConfigurationRepository
{
    public event Action? ConfigGroupRolesChanged;

    public event Action? ConfigGroupTriggersChanged;

    /// <summary>
    /// Compares with a tolerance rather than exact equality: any value closer to DateTime.MaxValue
    /// than DateTimeSavingInaccuracy counts as the maximum.
    /// </summary>
    internal static bool IsMaxValue(DateTime value)
    {
        return DateTime.MaxValue - value < DateTimeSavingInaccuracy;
    }

    /// <summary>
    /// Exact match against the open-end marker written by StartReservingRecordAsync.
    /// </summary>
    private static bool IsMaxValue(LocalDateTime value)
    {
        return value == LocalDateTime.MaxIsoValue;
    }

    /// <summary>
    /// Inserts one history row whose reserved and backup ends are both LocalDateTime.MaxIsoValue,
    /// marking the reservation as still running. LocalDateTime.FromDateTime ignores DateTime.Kind,
    /// so the three times are stored as given, without any time zone conversion.
    /// </summary>
    public async Task StartReservingRecordAsync(ChannelId<VideoServerId> reservedChannel, ChannelId<VideoServerId> backupChannel, DateTime reservedServerTime, DateTime backupServerTime, DateTime ownTime, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        await using DBContext writeContext = GetContext();

        ReservationHistoryDTO history = new (reservedChannel.ServerId.ToString(), reservedChannel.Index, LocalDateTime.FromDateTime(reservedServerTime), LocalDateTime.MaxIsoValue, backupChannel.ServerId.ToString(), backupChannel.Index, LocalDateTime.FromDateTime(backupServerTime), LocalDateTime.MaxIsoValue, LocalDateTime.FromDateTime(ownTime));

        writeContext.ReservationHistories.Add(history);
        await writeContext.SaveChangesAsync(cancellationToken);
        return;
    }

    /// <summary>
    /// Returns only servers flagged IsBackup, in the form produced by ConvertToServersIdentities.
    /// </summary>
    public async Task<IReadOnlyList<VideoServerIdentity>> GetBackupVideoServersAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        await using DBContext readContext = GetContext();

        var backups = readContext.ServerConfigurations.AsNoTracking().Where(r => r.IsBackup);
        ServerConfigurationDTO[] backupsArray = await backups.ToArrayAsync(cancellationToken);
        return ConvertToServersIdentities(backupsArray, reporter);
    }

    /// <summary>
    /// The complement of GetBackupVideoServersAsync: every server not flagged IsBackup.
    /// </summary>
    public async Task<IReadOnlyList<VideoServerIdentity>> GetReservableVideoServersAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        await using DBContext readContext = GetContext();

        var backups = readContext.ServerConfigurations.AsNoTracking().Where(r => !r.IsBackup);
        ServerConfigurationDTO[] backupsArray = await backups.ToArrayAsync(cancellationToken);
        return ConvertToServersIdentities(backupsArray, reporter);
    }

    /// <summary>
    /// Narrows the reservable set to non-backup servers that have no reserving channels at all; the
    /// Count condition is part of the database query.
    /// </summary>
    public async Task<IReadOnlyList<VideoServerIdentity>> GetBackupableVideoServersAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        await using DBContext readContext = GetContext();

        var reservableServers = readContext.ServerConfigurations.AsNoTracking().Include(r => r.ReservingChannels).Where(r => !r.IsBackup && r.ReservingChannels.Count == 0);
        ServerConfigurationDTO[] reservableServersArray = await reservableServers.ToArrayAsync(cancellationToken);
        return ConvertToServersIdentities(reservableServersArray, reporter);
    }

    /// <summary>
    /// Opens its own context and hands it to ReadConfigInternalAsync, so the whole config is read
    /// through a single context.
    /// </summary>
    public async Task<Config?> TryGetEventsHandlingConfigAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        await using var context = GetContext();

        return await ReadConfigInternalAsync(context, reporter, cancellationToken);
    }

    private static async Task<Config> ReadConfigInternalAsync(DBContext readContext, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        // AsSplitQuery loads the roles, the triggers and the trigger channels with separate SQL
        // queries instead of one joined result that would repeat each group row for every
        // combination.
        var groupsQuery = readContext.EventsHandlingConfigGroups.AsNoTracking().AsSplitQuery()
                                     .Include(g => g.Roles).Include(g => g.Triggers).ThenInclude(t => t.Channels);
        EventsHandlingConfigGroupDTO[] groupsDtos = await groupsQuery.ToArrayAsync(cancellationToken);

        // The task is awaited at once, so the groups read and the to-do list read run one after
        // the other on the same context, which cannot serve two operations at the same time.
        var toDoListsNamesTask = GetToDoListsNamesInternal(readContext, cancellationToken);
        ToDoListIdentity[] toDoLists = await toDoListsNamesTask;

        // Every group is converted against the same to-do list array read above.
        return new Config(groupsDtos.Select(dto => Convert(dto, toDoLists, reporter)).ToList());
    }

    public async Task<IReadOnlyList<ConfigGroupIdentity>?> TryGetGroupsNamesAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        await using var context = GetContext();

        // Projects to id and name only, so no related rows are loaded; each anonymous pair then
        // becomes a ConfigGroupIdentity.
        return await context.EventsHandlingConfigGroups.AsNoTracking().AsSplitQuery().Select(g => new { g.Id, g.Name }).Select(g => new ConfigGroupIdentity(new ConfigGroupId(g.Id), g.Name)).ToArrayAsync();
    }

    /// <summary>
    /// Each dto's ServerConfiguration must already be loaded, because its InternalId is read
    /// directly. Invalid ids are reported and dropped, so the result can be shorter than the input.
    /// </summary>
    private static IReadOnlyList<ReservingChannelDescription> ConvertToDescriptions(IReadOnlyList<ReservingChannelDTO> dtos, IRepositoryReporter reporter)
    {
        List<ReservingChannelDescription> descriptions = new(dtos.Count);
        foreach (ReservingChannelDTO dto in dtos)
        {
            if (VideoServerId.TryCreate(dto.ServerConfiguration.InternalId, out VideoServerId serverId))
            {
                descriptions.Add(new ReservingChannelDescription(new VideoServerChannelId(serverId, dto.Index), dto.Priority));
            }
            else
            {
                reporter.DatabaseIntegrityViolated(@$"'{dto.ServerConfiguration.InternalId}' isn't {nameof(VideoServerId)}");
            }
        }

        return descriptions;
    }

    /// <summary>
    /// Same parsing and skipping as ConvertToDescriptions, but keeps only the channel ids and drops
    /// the priority.
    /// </summary>
    private static IReadOnlyList<ChannelId<VideoServerId>> ConvertToChannels(IReadOnlyList<ReservingChannelDTO> dtos, IRepositoryReporter reporter)
    {
        List<ChannelId<VideoServerId>> channels = new(dtos.Count);
        foreach (ReservingChannelDTO dto in dtos)
        {
            if (VideoServerId.TryCreate(dto.ServerConfiguration.InternalId, out VideoServerId serverId))
            {
                channels.Add(new VideoServerChannelId(serverId, dto.Index));
            }
            else
            {
                reporter.DatabaseIntegrityViolated(@$"'{dto.ServerConfiguration.InternalId}' isn't {nameof(VideoServerId)}");
            }
        }

        return channels;
    }

    /// <summary>
    /// predictedCount only presizes the list. A row is skipped when either server id fails to
    /// parse; the reserved id is checked first, so at most one violation is reported per row.
    /// </summary>
    private static IReadOnlyList<ChannelReservingRecord> Convert(IEnumerable<ReservationHistoryDTO> dtos, int predictedCount, IRepositoryReporter reporter)
    {
        List<ChannelReservingRecord> records = new(predictedCount);
        foreach (ReservationHistoryDTO dto in dtos)
        {
            if (!VideoServerId.TryCreate(dto.ReservedVideoServerInternalId, out VideoServerId reservedServerId))
            {
                reporter.DatabaseIntegrityViolated(@$"'{dto.ReservedVideoServerInternalId}' isn't {nameof(VideoServerId)}");
                continue;
            }
            if (!VideoServerId.TryCreate(dto.BackupVideoServerInternalId, out VideoServerId backupServerId))
            {
                reporter.DatabaseIntegrityViolated(@$"'{dto.BackupVideoServerInternalId}' isn't {nameof(VideoServerId)}");
                continue;
            }

            // Open ends stored as MaxIsoValue come out of ToDateTimeUnspecified at or next to
            // DateTime.MaxValue, the range that IsMaxValue(DateTime) treats as still running.
            ChannelReservingRecord record = new (new VideoServerChannelId(reservedServerId, dto.ReservedChannelIndex), new VideoServerChannelId(backupServerId, dto.BackupChannelIndex), new TimeRange(dto.ReservedChannelDateTimeStart.ToDateTimeUnspecified(), dto.ReservedChannelDateTimeEnd.ToDateTimeUnspecified()), new TimeRange(dto.BackupChannelDateTimeStart.ToDateTimeUnspecified(), dto.BackupChannelDateTimeEnd.ToDateTimeUnspecified()));
            records.Add(record);
        }

        return records;
    }

    private static IReadOnlyList<VideoServerIdentity> ConvertToServersIdentities(IReadOnlyList<ServerConfigurationDTO> dtos, IRepositoryReporter reporter)
    {
        List<VideoServerIdentity> descriptions = new(dtos.Count);
        foreach (ServerConfigurationDTO dto in dtos)
        {
            if (VideoServerId.TryCreate(dto.InternalId, out VideoServerId serverId))
            {
                descriptions.Add(new VideoServerIdentity(serverId, dto.LastKnowTitle));
            }
            else
            {
                reporter.DatabaseIntegrityViolated(@$"'{dto.InternalId}' isn't {nameof(VideoServerId)}");
            }
        }

        return descriptions;
    }

    /// <summary>
    /// Keeps only the entries that TryConvert accepts, in input order; TryConvert has already
    /// reported each rejected entry.
    /// </summary>
    private static IReadOnlyList<ChannelReplacement> Convert(IReadOnlyList<ChannelReplacementDTO> dtos, IRepositoryReporter reporter)
    {
        List<ChannelReplacement> replacements = new(dtos.Count);

        foreach (ChannelReplacementDTO dto in dtos)
        {
            if (!TryConvert(dto, reporter, out ChannelReplacement? replacement))
            {
                continue;
            }

            replacements.Add(replacement);
        }

        return replacements;
    }

    /// <summary>
    /// NotNullWhen(true) tells callers that replacement is non-null whenever this returns true. The
    /// reserved id is checked before the backup id, so a row with both ids bad reports only the
    /// first.
    /// </summary>
    private static bool TryConvert(ChannelReplacementDTO dto, IRepositoryReporter reporter, [NotNullWhen(true)] out ChannelReplacement? replacement)
    {
        if (!VideoServerId.TryCreate(dto.ReservedVideoServerInternalId, out VideoServerId reservedId))
        {
            reporter.DatabaseIntegrityViolated(@$"'{dto.ReservedVideoServerInternalId}' isn't {nameof(VideoServerId)}");
            replacement = null;
            return false;
        }
        if (!VideoServerId.TryCreate(dto.BackupVideoServerInternalId, out VideoServerId backupId))
        {
            reporter.DatabaseIntegrityViolated(@$"'{dto.BackupVideoServerInternalId}' isn't {nameof(VideoServerId)}");
            replacement = null;
            return false;
        }

        replacement = new ChannelReplacement(new VideoServerChannelId(reservedId, dto.ReservedChannelIndex), new VideoServerChannelId(backupId, dto.BackupChannelIndex), dto.OwnStartTime.ToDateTimeUnspecified());
        return true;
    }

    /// <summary>
    /// A lazy iterator: nothing changes until the result is enumerated, and each open row is then
    /// modified in place on the passed object rather than copied. Rows whose backup end is already
    /// set pass through untouched.
    /// </summary>
    private static IEnumerable<ReservationHistoryDTO> AmendEndByServerTime(IEnumerable<ReservationHistoryDTO> history, DateTime reservedServerTime)
    {
        LocalDateTime reservedChannelDateTimeEnd = LocalDateTime.FromDateTime(reservedServerTime);
        foreach (ReservationHistoryDTO dto in history)
        {
            if (!IsMaxValue(dto.BackupChannelDateTimeEnd))
            {
                yield return dto;
                continue;
            }

            // Keeps the backup interval shifted from the reserved one by the same amount at both
            // ends. For example, reserved start 10:00, backup start 10:02 and reservedServerTime
            // 11:00 give a reserved end of 11:00 and a backup end of 11:02.
            Period backupIntervalOffset = dto.BackupChannelDateTimeStart - dto.ReservedChannelDateTimeStart;

            dto.BackupChannelDateTimeEnd = reservedChannelDateTimeEnd + backupIntervalOffset;
            // Only the backup end is tested for the open marker; the reserved end of an open row
            // is overwritten whatever it held.
            dto.ReservedChannelDateTimeEnd = reservedChannelDateTimeEnd;
            yield return dto;
        }
    }
}
