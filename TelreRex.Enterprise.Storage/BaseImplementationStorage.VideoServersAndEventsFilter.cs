/*
 * Stores video server configurations through the EF Core context in Set. The public key and
 * password are encrypted with GuardantService, using the row's Salt as the IV, and change events
 * are raised only after a save succeeds. Reads use no tracking and turn rows back into
 * configurations through TryConvert. Updates load a tracked row, decode the old configuration,
 * change the row, save it and then publish the old and new values. The file also converts channel
 * detail records, builds user and group tree items, and builds history queries by chaining Where
 * clauses, one of them as a hand-made expression tree.
 */
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.UserActions;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using NodaTime;
using Npgsql;
using Entity = TelreRex.Enterprise.Domain.UsersConfig.Entity;
using Group = TelreRex.Enterprise.Domain.UsersConfig.Group;
using User = TelreRex.Enterprise.Domain.UsersConfig.User;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage
    : IStorage,
      IVideoServersConfigurationRepository,
      IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>,
      IAnalyticsServersConfigurationRepository,
      IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>,
      IUsersRepository,
      IRolesRepository,
      IChannelsReservingConfigStorage,
      IChannelsReservingStateStorage,
      IChannelsReservingHistoryStorage,
      IUserActionsRepository,
      IUserActionsWriter,
      IEventsHandlingConfigStorage,
      IEventsHandlingHistoryStorage,
      IEventsHandlingHistoryWriter,
      INvrServersConfigurationRepository,
      IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>
{
    #region IVideoServersConfigurationRepository

    /// <summary>
    /// The row is read without tracking, so later SaveChangesAsync calls never write it back. A
    /// missing row and a row that fails to decode both give null; the reporter is handed to the
    /// decoding calls.
    /// </summary>
    public async Task<VideoServerConfiguration?> TryGetServerConfigurationAsync(
        VideoServerId serverId,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        var dto = await Set.Video
                           .AsNoTracking()
                           .FirstOrDefaultAsync(s => s.InternalId == serverId.InternalId, cancellationToken);
        if (dto == null)
        {
            return null;
        }

        return TryConvert(dto, serverId, reporter, out var result)
                   ? result
                   : null;
    }

    /// <summary>
    /// The stored Salt becomes the IV for both the key and the password, and both are decoded with
    /// the same stored EncryptMethod. A failure in either gives false and a null result.
    /// </summary>
    private bool TryConvert(
        Entities.ServerConfigurationDTO dto,
        VideoServerId serverId,
        IServerConfigurationReporter reporter,
        [NotNullWhen(true)] out VideoServerConfiguration? result)
    {
        var iv = new IV(dto.Salt);
        
        if (!GuardantService.TryDecode(new EncryptedValue<byte[]>(dto.PublicKey, dto.EncryptMethod),
                                       iv,
                                       reporter,
                                       out var publicKey))
        {
            result = null;
            return false;
        }

        // Starting from an empty string means a null or empty stored password skips decoding and
        // gives an empty password instead of a failure.
        var password = string.Empty;
        if (!string.IsNullOrEmpty(dto.Password) &&
            !GuardantService.TryDecodeString(new EncryptedValue<string>(dto.Password, dto.EncryptMethod),
                                             iv,
                                             reporter,
                                             out password))
        {
            result = null;
            return false;
        }

        result = new VideoServerConfiguration(serverId, publicKey, password, dto.LastKnowTitle);
        return true;
    }

    /// <summary>
    /// The key is encoded first and its method is passed to the password encoding, so both share
    /// the one method written to EncryptMethod. Both also share the one random IV, which is stored
    /// as Salt.
    /// </summary>
    public async Task<bool> TryAddServerConfigurationAsync(
        VideoServerConfiguration cfg,
        IAddConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        var dto = new Entities.ServerConfigurationDTO(cfg);
        var iv = GuardantService.GetRandomIV(reporter);
        // If either encoding fails, the method returns before anything is staged in the context or
        // saved.
        if (!GuardantService.TryEncode(cfg.PublicKey, iv, reporter, out var encodedKey) ||
            !GuardantService.TryEncodeString(cfg.Password, iv, reporter, out var encodedPassword, encodedKey.Method))
            return false;
        (dto.Salt, dto.PublicKey, dto.Password, dto.EncryptMethod) = (iv.Value, encodedKey.Value, encodedPassword.Value, encodedKey.Method);
        // Add only stages the row; it is written by SaveChangesAsync below.
        Set.Video.Add(dto);
        
        try
        {
            // SqlState 23505 is PostgreSQL's unique_violation, as when the server id already
            // exists. That case is reported through Demystify and gives false, and any other
            // exception propagates.
            await Set.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException e) when (e.InnerException is PostgresException { SqlState: "23505" } pe)
        {
            pe.Demystify(reporter);
            return false;
        }

        // The event fires only after the row is stored, so subscribers never see a configuration
        // that failed to save.
        VideoServerAdded?.Invoke(cfg.ServerId, cfg);
        return true;
    }

    /// <summary>
    /// Only InternalId changes on the tracked row. A clash with an existing id surfaces as a unique
    /// violation on save. No change event is raised here.
    /// </summary>
    public async Task<bool> TryUpdateIdAsync(
        VideoServerId oldServerId,
        VideoServerId newServerId,
        IUpdateIdOnExistingConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        var dto = await Set.Video.FirstOrDefaultAsync(x => x.InternalId == oldServerId.InternalId,
                                                      cancellationToken);
        if (dto == null)
        {
            reporter.UpdateFailed<IUpdateIdOnExistingConfigurationReporter.Reasons.SourceNotFound>();
            return false;
        }

        dto.InternalId = newServerId.InternalId;

        try
        {
            await Set.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException e) when (e.InnerException is PostgresException { SqlState: "23505" } pe)
        {
            pe.Demystify(reporter);
            return false;
        }
        return true;
    }

    /// <summary>
    /// SingleOrDefaultAsync throws if more than one row has this id, unlike FirstOrDefaultAsync in
    /// the other lookups. The existing Salt is reused as the IV for the new key.
    /// </summary>
    public async Task<bool> TryUpdatePublicKeyAsync(
        VideoServerId serverId,
        byte[] publicKey,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        var dto = await Set.Video
                           .SingleOrDefaultAsync(x => x.InternalId == serverId.InternalId, cancellationToken);
        if (dto == null)
        {
            reporter.ServerNotFound();
            return false;
        }

        var iv = new IV(dto.Salt);
        // Decoding runs before the row is changed, so oldCfg holds the stored values. If decoding
        // fails, the new key is still saved but no update event is raised.
        var converted = TryConvert(dto, serverId, reporter, out var oldCfg);
        // Encode, unlike TryEncode, takes no reporter. The method it returns overwrites
        // EncryptMethod on the row.
        var (value, method) = GuardantService.Encode(publicKey, iv);
        dto.PublicKey = value;
        dto.EncryptMethod = method;

        await Set.SaveChangesAsync(cancellationToken);
        if (converted)
            VideoServerUpdated?.Invoke(serverId, oldCfg!, oldCfg! with { PublicKey = publicKey });
        return true;
    }

    /// <summary>
    /// Same flow as the public key update, but for the password. It also reuses the existing Salt,
    /// and the event is raised only when the old configuration decoded.
    /// </summary>
    public async Task<bool> TryUpdatePasswordAsync(
        VideoServerId serverId,
        string password,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        var dto = await Set.Video
                           .SingleOrDefaultAsync(x => x.InternalId == serverId.InternalId, cancellationToken);
        if (dto == null)
        {
            reporter.ServerNotFound();
            return false;
        }

        var iv = new IV(dto.Salt);
        var converted = TryConvert(dto, serverId, reporter, out var oldCfg);
        var (value, method) = GuardantService.EncodeString(password, iv);
        dto.Password = value;
        dto.EncryptMethod = method;

        await Set.SaveChangesAsync(cancellationToken);
        if (converted)
            VideoServerUpdated?.Invoke(serverId, oldCfg!, oldCfg! with { Password = password });
        return true;
    }

    /// <summary>
    /// The title is stored as plain text, so it needs no IV or encoding. The old configuration is
    /// still decoded only to build the event arguments.
    /// </summary>
    public async Task<bool> TryUpdateLastKnownTitleAsync(
        VideoServerId serverId,
        string title,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        var dto = await Set.Video.FirstOrDefaultAsync(x => x.InternalId == serverId.InternalId,
                                                      cancellationToken);
        if (dto == null)
        {
            reporter.ServerNotFound();
            return false;
        }

        var converted = TryConvert(dto, serverId, reporter, out var oldCfg);
        dto.LastKnowTitle = title;
        
        await Set.SaveChangesAsync(cancellationToken);
        if (converted)
            VideoServerUpdated?.Invoke(serverId, oldCfg!, oldCfg! with { LastKnownTitle = title });
        return true;
    }

    public async Task<bool> TryRemoveServerConfigurationAsync(
        VideoServerId serverId,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        var dto = await Set.Video.FirstOrDefaultAsync(x => x.InternalId == serverId.InternalId,
                                                      cancellationToken);
        if (dto == null)
        {
            reporter.ServerNotFound();
            return false;
        }

        // Whether the server held reserving channels is read before they go with it.
        var heldReservingChannels = await Set.ReservingChannels.AnyAsync(c => c.ServerConfiguration.InternalId == serverId.InternalId, cancellationToken);
        // Remove stages the delete, and SaveChangesAsync performs it; VideoServerRemoved fires
        // only after that.
        Set.Remove(dto);
        await Set.SaveChangesAsync(cancellationToken);
        VideoServerRemoved?.Invoke(serverId);
        // The reserving-channel list is published only if the removed server held reserving
        // channels. The whole remaining list is reloaded, with each channel's server
        // configuration, and sent rather than a difference.
        if (heldReservingChannels)
            ReservingChannelsChanged?.Invoke(ConvertToChannels(await Set.ReservingChannels.AsNoTracking()
                .Include(static r => r.ServerConfiguration).ToListAsync(cancellationToken), reporter));
        return true;
    }
    #endregion

    #region IChannelsReservingHistoryStorage

    // ReSharper disable once PrivateFieldCanBeConvertedToLocalVariable
    private const double DeviationForComparingDates = 100;

    /// <summary>
    /// A tolerance of 100 milliseconds, built from DeviationForComparingDates.
    /// </summary>
    private static readonly TimeSpan DateTimeSavingInaccuracy
        = TimeSpan.FromMilliseconds(DeviationForComparingDates);

    /// <summary>
    /// Each Video entry is parsed as a uint, and its audio flag is set when the same string appears
    /// in Audio. For example, Video ["1","2"] with Audio ["2"] gives (1,false) and (2,true). The
    /// match is on the text, so "02" in Audio would not match "2". A non-numeric or negative entry
    /// makes uint.Parse throw.
    /// </summary>
    internal static void Convert(ChannelsAndRangeDetails details,
                                 out List<ChannelIndexWithAudio> channels,
                                 out TimeRange range)
    {
        // Start and End pass through GetDateTime, so the range carries Unspecified kinds.
        range = new(GetDateTime(details.Start), GetDateTime(details.End));
        channels = details.Video
                          .Select(channel
                                      => new ChannelIndexWithAudio(uint.Parse(channel),
                                                                   details.Audio.Contains(channel)))
                          .ToList();
    }

    /// <summary>
    /// Same channel parsing and audio matching as the overload above, without a time range.
    /// </summary>
    internal static void Convert(ChannelsDetails details,
                                 out List<ChannelIndexWithAudio> channels)
    {
        channels = details.Video
                          .Select(channel
                                      => new
                                         ChannelIndexWithAudio(uint.Parse(channel),
                                                               details.Audio.Contains(channel)))
                          .ToList();
    }

    #endregion

    /// <summary>
    /// Keeps the ticks and only resets Kind, with no time zone conversion. For example, 12:00 UTC
    /// becomes 12:00 Unspecified.
    /// </summary>
    internal static DateTime GetDateTime(DateTime value) =>
        new(value.Ticks, DateTimeKind.Unspecified);

    /// <summary>
    /// Follows ParentGroup recursively up to the group with no parent and returns only that top
    /// group. All given users become its direct children, and the groups in between are not
    /// included. Both description strings are left empty.
    /// </summary>
    internal static TreeItem<Entity> GetGroupWithParents(GroupDTO groupDto, IEnumerable<UserDTO> userDtos)
    {
        if (groupDto.ParentGroup == null)
        {
            return new
                TreeItem<Entity>(new Group(new(groupDto.Id),
                                           groupDto.Name,
                                           string.Empty,
                                           string.Empty),
                                 userDtos.Select(GetUser));
        }

        return GetGroupWithParents(groupDto.ParentGroup, userDtos);
    }

    /// <summary>
    /// Builds a leaf item with null children. A null ProfileName becomes an empty string, and the
    /// first part of the inner name value is always empty.
    /// </summary>
    internal static TreeItem<Entity> GetUser(UserDTO userDto)
    {
        return new
            TreeItem<Entity>(
                             new
                                 User(new(new(userDto.Id),
                                          new(string.Empty,
                                              userDto.Login)),
                                      userDto.ProfileName ?? string.Empty,
                                      string.Empty), null);
    }

    #region Internals

    /// <summary>
    /// Pairs a trigger's identity with its severity.
    /// </summary>
    private sealed record TriggerInternalDescription(
        TriggerIdentity Identity,
        HandlingEventSeverity Severity);

    /// <summary>
    /// Each Filter method replaces _set with a narrower query and returns this, so calls can be
    /// chained. Nothing runs against the database until the caller enumerates Request.
    /// </summary>
    private sealed class HandlingEventsFilterBuilder : IHandlingEventsFilterBuilder
    {
        private IQueryable<HandlingEventHistoryDTO> _set;
        private readonly IQueryBuilderReporter _reporter;

        public bool HasError { get; private set; }

        public IQueryable<HandlingEventHistoryDTO> Request => _set;

        public HandlingEventsFilterBuilder(IQueryable<HandlingEventHistoryDTO> set, IQueryBuilderReporter reporter)
        {
            _set = set;
            _reporter = reporter;
        }

        /// <summary>
        /// Abort only sets HasError and lets the callback report through the reporter. Filters
        /// added afterwards still narrow the query, so checking HasError is up to the caller.
        /// </summary>
        public void Abort(Action<IQueryBuilderReporter> reportError)
        {
            HasError = true;
            reportError(_reporter);
        }

        /// <summary>
        /// The callback fills a fresh action builder. If it adds no types, TryGetExpression gives
        /// false and the query is left unchanged.
        /// </summary>
        public IHandlingEventsFilterBuilder FilterByAction(Action<IHandlingEventsActionFilterBuilder> filterActions)
        {
            var actionBuilder = new HandlingEventsActionFilterBuilder();
            filterActions(actionBuilder);
            if (actionBuilder.TryGetExpression(out var filter))
            {
                _set = _set.Where(filter);
            }

            return this;
        }

        public IHandlingEventsFilterBuilder FilterByOperator(UserId userId)
        {
            // Keeps events where at least one action was taken by the given operator.
            _set = _set.Where(dto => dto.Actions.Any(a => a.OperatorId == userId.InternalId));
            return this;
        }

        public IHandlingEventsFilterBuilder FilterByStart(DateTime start)
        {
            // The bound is inclusive. LocalDateTime.FromDateTime ignores the DateTime's Kind, so
            // start is compared as a local wall-clock time.
            _set = _set.Where(dto => dto.TimeStamp >= LocalDateTime.FromDateTime(start));
            return this;
        }

        public IHandlingEventsFilterBuilder FilterByEnd(DateTime end)
        {
            // Inclusive upper bound, converted the same way as the start bound.
            _set = _set.Where(dto => dto.TimeStamp <= LocalDateTime.FromDateTime(end));
            return this;
        }

        public IHandlingEventsFilterBuilder FilterByTrigger(IReadOnlyList<TriggerId> triggersIds)
        {
            // An empty list means no trigger filter at all, not a filter that matches nothing.
            if (triggersIds.Count == 0)
            {
                return this;
            }

            // The ids are gathered into a list of raw values that the query's Contains checks
            // against each row's TriggerId.
            var ids = triggersIds
                .Select(id => id.InternalId)
                .ToList();
            
            _set = _set.Where(dto => ids.Contains(dto.TriggerId));
            return this;
        }

        public IHandlingEventsFilterBuilder FilterByMessage(string message)
        {
            // A null or empty message skips the filter. Otherwise an event matches when any action
            // comment contains the text.
            if (string.IsNullOrEmpty(message))
            {
                return this;
            }
            
            _set = _set.Where(dto => dto.Actions.Any(a=>a.Comment.Contains(message)));
            return this;
        }
    }

    private sealed partial class HandlingEventsActionFilterBuilder : IHandlingEventsActionFilterBuilder
    {
        /// <summary>
        /// Builds h =&gt; h.Actions.Any(a =&gt; a is T1 || a is T2 ...), because the action types
        /// are held as Type values. A single type uses TypeIs directly, and two or more are joined
        /// through Or.
        /// </summary>
        public bool TryGetExpression([NotNullWhen(true)] out Expression<Func<HandlingEventHistoryDTO, bool>>?
                                         expression)
        {
            // With no types collected there is nothing to match, so no expression is produced.
            if (_types.Count == 0)
            {
                expression = null;
                return false;
            }
            
            var handlingEventExp = Expression.Parameter(typeof(HandlingEventHistoryDTO), "h");
            var property = Expression.Property(handlingEventExp, nameof(HandlingEventHistoryDTO.Actions));
            var actionExp = Expression.Parameter(typeof(HistoryActionBaseDTO), "a");
            var filter = Expression.Lambda<Func<HistoryActionBaseDTO, bool>>(
                _types.Count == 1
                    ? Expression.TypeIs(actionExp, _types.First())
                    : Or(actionExp, _types.ToArray()), actionExp);
            
            // The call applies the Any method from GetAnyMethod to the Actions property with the
            // type-test lambda. Wrapping it in a lambda over h gives a predicate usable in Where.
            var any = Expression.Call(GetAnyMethod<HistoryActionBaseDTO>(), 
                                      property, filter);
            expression = Expression.Lambda<Func<HandlingEventHistoryDTO, bool>>(any, handlingEventExp);
            return true;
        }
    }

    #endregion
}
