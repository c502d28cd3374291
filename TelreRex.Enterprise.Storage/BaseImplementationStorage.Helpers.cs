using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging;
using Npgsql;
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
using TelreRex.Enterprise.Storage.Entities.UserActions;

namespace TelreRex.Enterprise.Storage;

/// <summary>
/// Members the other parts of the class call and no file holds.
/// </summary>
public abstract partial class BaseImplementationStorage
{
    /// <summary>
    /// Handlers of the alarm handling configuration that follow analytics server ids; nothing in
    /// the program sets them yet, so the calls to them do nothing.
    /// </summary>
    private sealed record EventsHandlingConfigHandlers(
        Action<AnalyticsServerId, AnalyticsServerId>? ServerIdUpdated,
        Action<AnalyticsServerId>? LastServerConfigurationRemoved);

    private EventsHandlingConfigHandlers? _eventsHandlingConfigHandlers = null;

    /// <summary>
    /// The history of the given channels over a time range: GetHistorical in .ChannelsReservingHistory.cs.
    /// </summary>
    public Task<IReadOnlyList<ChannelReservingRecord>> ReadHistoryAsync(VideoServerId serverId,
        IReadOnlyList<uint> channelsIndexes, TimeRange timeRange, DateTime serverCurrentTime,
        IRepositoryReporter reporter, CancellationToken cancellationToken) =>
        ((IChannelsReservingHistoryStorage)this).GetHistorical(serverId, channelsIndexes, timeRange, serverCurrentTime,
            reporter, cancellationToken);

    /// <summary>
    /// The records of the given channels before, at and after an instant: GetReservationsForServer
    /// in .NearbyReservationsAndRemoval.cs.
    /// </summary>
    public Task<IReadOnlyList<ChannelReservingRecord>> ReadNearbyHistoryAsync(VideoServerId serverId,
        IReadOnlyList<uint> channelsIndexes, DateTime time, DateTime serverCurrentTime,
        IRepositoryReporter reporter, CancellationToken cancellationToken) =>
        GetReservationsForServer(serverId, channelsIndexes, time, serverCurrentTime, reporter, cancellationToken);

    /// <summary>
    /// The tables of the calls that read and save through one context: each call into the storage
    /// (each async flow) opens its own context on first use, and saving closes it.
    /// </summary>
    protected StorageSet Set => _set ??= new StorageSet(this);

    private StorageSet? _set;

    protected sealed class StorageSet(BaseImplementationStorage storage)
    {
        private readonly AsyncLocal<DBContext?> _context = new();

        private DBContext Context => _context.Value ??= storage.GetContext();

        public DbSet<ServerConfigurationDTO> Video => Context.ServerConfigurations;

        public DbSet<ReservingChannelDTO> ReservingChannels => Context.ReservingChannels;

        public void Remove<TEntity>(TEntity entity) where TEntity : class => Context.Remove(entity);

        /// <summary>
        /// Saves the call's changes; the next use opens a new context.
        /// </summary>
        public Task<int> SaveChangesAsync(CancellationToken cancellationToken)
        {
            DBContext context = Context;
            _context.Value = null;
            return SaveAndDisposeAsync(context, cancellationToken);
        }

        private static async Task<int> SaveAndDisposeAsync(DBContext context, CancellationToken cancellationToken)
        {
            await using (context)
                return await context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Ends the open record of a reservation: TrimBackupChannelHistoryAsync in .BackupChannelTrim.cs.
    /// </summary>
    public Task EndReservingRecordAsync(ChannelId<VideoServerId> reservedChannel, ChannelId<VideoServerId> backupChannel,
        DateTime ownTime, IChannelReservingReporter reporter, CancellationToken cancellationToken) =>
        TrimBackupChannelHistoryAsync(backupChannel, reporter, reservedChannel, ownTime, cancellationToken);

    /// <summary>
    /// UpdateTriggerAsync in .TriggerAndRoleUpdates.cs.
    /// </summary>
    public Task<AnalyticsEventTrigger?> TryUpdateTriggerAsync(TriggerId triggerId, UpdateAnalyticsEventTriggerRequest request,
        ITriggerOperationReporter reporter, CancellationToken cancellationToken) =>
        UpdateTriggerAsync(triggerId, request, reporter, cancellationToken);

    /// <summary>
    /// UpdateRolePropertiesAsync in .TriggerAndRoleUpdates.cs.
    /// </summary>
    public Task<bool> TryUpdateRolePropertiesAsync(RoleId id, RolePropertiesUpdateRequest properties,
        ICreateOrUpdateRoleReporter reporter, CancellationToken cancellationToken) =>
        UpdateRolePropertiesAsync(id, reporter, properties, cancellationToken);

    /// <summary>
    /// GetDaysOfChannelHistoryReservedAsync in .DaysOfChannelHistory.cs.
    /// </summary>
    public Task<IReadOnlyList<DaysOfChannelHistory>> ReadDaysHistoryAsync(VideoServerId serverId,
        IReadOnlyList<uint> channelsIndexes, DateTime serverCurrentTime, ICommonReporter reporter,
        CancellationToken cancellationToken) =>
        GetDaysOfChannelHistoryReservedAsync(serverId, channelsIndexes, serverCurrentTime, cancellationToken);

    /// <summary>
    /// TrimReservationHistoryAsync in .ReservationTrimAndGroupAdding.cs.
    /// </summary>
    public Task TrimAsync(VideoServerId serverId, DateTime trimTime, ICommonReporter reporter,
        CancellationToken cancellationToken) =>
        TrimReservationHistoryAsync(serverId, trimTime, cancellationToken);

    /// <summary>
    /// DeleteReservationHistoryAsync in .NearbyReservationsAndRemoval.cs.
    /// </summary>
    public Task RemoveBackupsAsync(VideoServerId serverId, ICommonReporter reporter, CancellationToken cancellationToken) =>
        DeleteReservationHistoryAsync(serverId, cancellationToken);

    /// <summary>
    /// AddGroupAsync in .ReservationTrimAndGroupAdding.cs.
    /// </summary>
    public Task<ConfigGroup?> TryAddGroupAsync(AddGroupRequest request, IAddConfigGroupReporter reporter,
        CancellationToken cancellationToken) =>
        AddGroupAsync(request, reporter, cancellationToken);

    /// <summary>
    /// The user action details' channels (and range), as .UserActionsWriting.cs reads them: Convert in .VideoServersAndEventsFilter.cs.
    /// </summary>
    internal static void TryRestore(ChannelsAndRangeDetails details, out List<ChannelIndexWithAudio> channels,
        out TimeRange range) => Convert(details, out channels, out range);

    internal static void TryRestore(ChannelsDetails details, out List<ChannelIndexWithAudio> channels) =>
        Convert(details, out channels);

    /// <summary>
    /// The logger under the name .UsersByName.cs uses.
    /// </summary>
    private ILogger m_logger => _logger!;

    public event Action<UserIdentity>? UserAdded;

    public event Action<UserIdentity>? UserUpdated;

    public event Action<UserGroupId, UserGroupId?>? UserGroupAdded;

    public event Action<UserGroupId>? UserGroupUpdated;

    public event Action<UserGroupId>? UserGroupRemoved;

    private const int PasswordSaltSize = 16;

    private const int PasswordHashIterations = 100_000;

    /// <summary>
    /// PBKDF2 (SHA-256) of the password with a fresh random salt, kept as "salt:hash" in Base64.
    /// </summary>
    private static string GeneratePasswordHashUsingSalt(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(PasswordSaltSize);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, PasswordHashIterations, HashAlgorithmName.SHA256, 32);
        return $"{System.Convert.ToBase64String(salt)}:{System.Convert.ToBase64String(hash)}";
    }

    private static bool VerifyPassword(string password, UserDTO userDto)
    {
        string[] parts = userDto.PasswordHash.Split(':');
        if (parts.Length != 2)
            return false;

        byte[] salt = System.Convert.FromBase64String(parts[0]);
        byte[] expected = System.Convert.FromBase64String(parts[1]);
        byte[] actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, PasswordHashIterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>
    /// Id, name and severity of every trigger, read on a context of its own.
    /// </summary>
    private async Task<IReadOnlyList<TriggerInternalDescription>> TryGetTriggersAsync(IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await using DBContext readContext = GetContext();

        return await readContext.EventsHandlingTriggers
            .AsNoTracking()
            .Select(t => new TriggerInternalDescription(new TriggerIdentity(new TriggerId(t.Id), t.Name, TriggerIdentity.TriggerKind.Analytics), t.Severity))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Applies the caller's filter and keeps the oldest HandlingEventsResponseMaxLength events. A
    /// filter the caller aborted matches nothing.
    /// </summary>
    private static IQueryable<HandlingEventHistoryDTO> ApplyFilter(IQueryable<HandlingEventHistoryDTO> query,
        Action<IHandlingEventsFilterBuilder> tryBuildFilter, IQueryBuilderReporter reporter)
    {
        HandlingEventsFilterBuilder filter = new(query.Include(e => e.Actions), reporter);

        tryBuildFilter(filter);

        if (filter.HasError)
            return query.Where(_ => false);

        return filter.Request.OrderBy(e => e.TimeStamp).Take(HandlingEventsResponseMaxLength);
    }

    private static IReadOnlyList<HandlingEventHistoryBase> ConvertToHistoryList(IEnumerable<HandlingEventHistoryDTO> dtos,
        IReadOnlyList<TriggerInternalDescription> triggers, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        List<HandlingEventHistoryBase> result = [];
        foreach (HandlingEventHistoryDTO dto in dtos)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (TryConvert(dto, triggers, reporter, out HandlingEventHistoryBase? history))
                result.Add(history);
        }

        return result;
    }

    private static bool TryConvert(ChannelsDTO dto, IRepositoryReporter reporter,
        [NotNullWhen(true)] out IReadOnlyList<IChannelId>? channelIds)
    {
        switch (dto)
        {
            case AnalyticsServerChannelsDTO when AnalyticsServerId.TryCreate(dto.ServerId, out AnalyticsServerId? analyticsServerId):
                channelIds = [..dto.ChannelIndices.Select(i => new AnalyticsServerChannelId(analyticsServerId, i))];
                return true;
            case VideoServerChannelsDTO when VideoServerId.TryCreate(dto.ServerId, out VideoServerId? videoServerId):
                channelIds = [..dto.ChannelIndices.Select(i => new VideoServerChannelId(videoServerId, i))];
                return true;
            case AnalyticsServerChannelsDTO or VideoServerChannelsDTO:
                reporter.DatabaseIntegrityViolated($"'{dto.ServerId}' isn't a server id");
                break;
            default:
                reporter.UnsupportedType(dto.GetType());
                break;
        }

        channelIds = null;
        return false;
    }

    /// <summary>
    /// Channels rows are equal when they name the same kind of server, the same server and the
    /// same channel indices in the same order.
    /// </summary>
    private sealed class ChannelsDTOContentEqualityComparer : IEqualityComparer<ChannelsDTO>
    {
        public bool Equals(ChannelsDTO? x, ChannelsDTO? y) =>
            ReferenceEquals(x, y) ||
            (x is not null && y is not null && x.GetType() == y.GetType() && x.ServerId == y.ServerId &&
             x.ChannelIndices.SequenceEqual(y.ChannelIndices));

        public int GetHashCode(ChannelsDTO obj) => HashCode.Combine(obj.GetType(), obj.ServerId, obj.ChannelIndices.Length);
    }
}

/// <summary>
/// Reads a row into a server identity; false when the row can't be read, after reporting it.
/// </summary>
internal delegate bool TryConvertToIdentity<in TDto, TIdentity>(TDto dto, IRepositoryReporter reporter,
    [NotNullWhen(true)] out TIdentity? identity);

internal static class ServerConfigurationsExtensions
{
    /// <summary>
    /// A unique violation on adding a configuration: one is already stored for the server.
    /// </summary>
    public static void Demystify(this PostgresException exception, IAddConfigurationReporter reporter)
    {
        if (exception.SqlState == PostgresErrorCodes.UniqueViolation)
            reporter.ConfigurationAlreadyExist();
        else
            reporter.DatabaseIntegrityViolated(exception.MessageText);
    }

    /// <summary>
    /// A unique violation on moving a configuration to a new id: the new id is taken.
    /// </summary>
    public static void Demystify(this PostgresException exception, IUpdateIdOnExistingConfigurationReporter reporter)
    {
        if (exception.SqlState == PostgresErrorCodes.UniqueViolation)
            reporter.IdIsBusy();
        else
            reporter.DatabaseIntegrityViolated(exception.MessageText);
    }

    /// <summary>
    /// Moves a stored configuration to a new server id. An unknown old id and a new id that is
    /// already taken are reported and give false.
    /// </summary>
    public static async Task<bool> TryUpdateId<TDto>(this DBContext context, string oldId, string newId,
        IUpdateIdOnExistingConfigurationReporter reporter, CancellationToken cancellationToken)
        where TDto : class, IServerConfigurationDTO
    {
        TDto? dto = await context.Set<TDto>().FirstOrDefaultAsync(c => c.InternalId == oldId, cancellationToken);
        if (dto is null)
        {
            reporter.ServerNotFound();
            return false;
        }

        if (await context.Set<TDto>().AnyAsync(c => c.InternalId == newId, cancellationToken))
        {
            reporter.IdIsBusy();
            return false;
        }

        dto.InternalId = newId;
        await context.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Removes the configuration of one server. Gives the removed server's identity (null when
    /// there was none, after reporting) and whether no configuration of that server is left.
    /// </summary>
    public static async Task<(TIdentity? Identity, bool LastRemoved)> ProcessRemoveServerConfiguration<TDto, TServerId, TIdentity>(
        this DbSet<TDto> set, TServerId serverId, TryConvertToIdentity<TDto, TIdentity> convert,
        IServerConfigurationReporter reporter, CancellationToken cancellationToken)
        where TDto : class, IServerConfigurationDTO
        where TServerId : IServerId
        where TIdentity : class
    {
        string id = serverId.ToString()!;
        TDto? dto = await set.FirstOrDefaultAsync(c => c.InternalId == id, cancellationToken);
        if (dto is null)
        {
            reporter.ServerNotFound();
            return (null, false);
        }

        convert(dto, reporter, out TIdentity? identity);

        set.Remove(dto);
        await set.GetService<ICurrentDbContext>().Context.SaveChangesAsync(cancellationToken);

        bool lastRemoved = !await set.AnyAsync(c => c.InternalId == id, cancellationToken);
        return (identity, lastRemoved);
    }
}
