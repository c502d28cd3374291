using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Nodes;

using Microsoft.EntityFrameworkCore;

using NodaTime;

using Npgsql;

using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;

using TelreRex.Enterprise.Expressions;

using TelreRex.Enterprise.Domain;

using TelreRex.Enterprise.Storage.Entities.EventsHandling;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage,
                                        IVideoServersConfigurationRepository, IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>,
                                        IAnalyticsServersConfigurationRepository, IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>,
                                        IUsersRepository, IRolesRepository,
                                        IChannelsReservingConfigStorage, IChannelsReservingStateStorage, IChannelsReservingHistoryStorage,
                                        IUserActionsRepository, IUserActionsWriter,
                                        IEventsHandlingConfigStorage, IEventsHandlingHistoryStorage, IEventsHandlingHistoryWriter,
                                        INvrServersConfigurationRepository, IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>
{
    private static Domain.EventsHandling.Trigger Convert(TriggerDTO dto, ToDoListIdentity toDoList, IRepositoryReporter reporter)
    {
        var triggerId = new TriggerId(dto.Id);

        // Only analytics-event triggers are supported. Any other stored type becomes an
        // InvalidTrigger that keeps its id, name, channels and settings, so it can still be listed
        // and the error shown instead of being lost.
        if (dto is AnalyticsEventTriggerDTO analyticsEventDTO)
            return Convert(analyticsEventDTO, toDoList, reporter);

        reporter.UnsupportedType(dto.GetType());
        var channels = Convert(dto.Channels, reporter);
        return new InvalidTrigger($"Type '{dto.GetType()}' is unknown", triggerId,
                                  dto.Name, channels, dto.Severity, dto.SilenceTime.ToTimeSpan(), toDoList);
    }

    private static AnalyticsEventTrigger Convert(AnalyticsEventTriggerDTO dto, ToDoListIdentity toDoList, IRepositoryReporter reporter)
    {
        var triggerId = new TriggerId(dto.Id);
        var channels = Convert(dto.Channels, reporter);
        var trigger = new AnalyticsEventTrigger(triggerId, dto.Name, channels, new AnalyticsEventKind(dto.EventKind),
                                                Convert(dto.Expression), dto.Severity, dto.SilenceTime.ToTimeSpan(), toDoList);
        return trigger;
    }

    private static IReadOnlyList<IChannelId> Convert(IReadOnlyList<ChannelsDTO> channels, IRepositoryReporter reporter)
    {
        // A ChannelsDTO that fails to convert adds no channels, so a trigger can load with fewer
        // channels than were stored, and possibly with none.
        return [..channels.SelectMany(c => TryConvert(c, reporter, out var channelIds) ? channelIds : Enumerable.Empty<IChannelId>())];
    }

    private static ToDoList Convert(ToDoListDTO dto)
    {
        // Actions are stored as one newline-separated string, and blank lines are dropped. For
        // example, "a\n\nb\n" gives ["a", "b"].
        return new ToDoList(new ToDoListId(dto.Id), dto.Name, dto.Actions.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    private static ToDoListIdentity? ConvertToIdentityOrNull(ToDoListDTO? dto)
    {
        if (dto == null)
            return null;
        else
            return new ToDoListIdentity(new ToDoListId(dto.Id), dto.Name);
    }

    private static List<ChannelsDTO> Convert(IReadOnlyList<IChannelId> channels, ICommonReporter reporter)
    {
        // Channels are grouped per server, so each server gets one ChannelsDTO holding all its
        // indices. Servers of an unsupported id type are reported and dropped from the result.
        // Each index is narrowed to a byte, so indices above 255 wrap around.
        return [..from c in channels
                  group c by c.ServerId into g
                  let dto = TryConvert(g.Key, [..from c in g select (byte)c.Index], reporter, out var channelsDTO) ? channelsDTO : null
                  where dto is { }
                  select dto];
    }

    private static bool TryConvert
    (
        IServerId serverId,
        byte[] indices,
        ICommonReporter reporter,
        [NotNullWhen(true)] out ChannelsDTO? dto
    )
    {
        if (serverId is AnalyticsServerId analyticsServerId)
        {
            dto = new AnalyticsServerChannelsDTO
            {
                ServerId = analyticsServerId.ToString(),
                ChannelIndices = indices,
            };
            return true;
        }

        if (serverId is VideoServerId videoServerId)
        {
            dto = new VideoServerChannelsDTO
            {
                ServerId = videoServerId.ToString(),
                ChannelIndices = indices,
            };
            return true;
        }

        reporter.UnsupportedType(serverId.GetType());
        dto = null;
        return false;
    }

    private string? Convert(Expression? expression)
    {
        if (expression is null)
            return null;

        return ConvertExpression(expression);
    }

    private string? Convert(Optional<Expression> expression)
    {
        if (!expression.TryGetValue(out var expr))
            return null;

        return ConvertExpression(expr);
    }

    private string? ConvertExpression(Expression expression)
    {
        var expressionJson = ExpressionsSerializer.ToJson(expression);
        // The expression is written as compact JSON on a single line. The read path parses it back
        // with JsonNode.Parse and expects a JSON object.
        var expressionString = JsonSerializer.Serialize(expressionJson, new JsonSerializerOptions { WriteIndented = false });
        return expressionString;
    }

    private static Expression? Convert(string? expressionString)
    {
        if (expressionString is null)
            return null;

        // The cast throws if the stored text is valid JSON but not an object. Literal "null"
        // parses to null and is returned as no expression.
        var jsonExpression = (JsonObject?)JsonNode.Parse(expressionString, null, default);

        if (jsonExpression is null)
            return null;

        return ExpressionsSerializer.FromJson(jsonExpression);
    }

    public async Task<EventFullDescription> TryAddEvent
    (
        DateTime now,
        AnalyticsEvent<AnalyticsServerId> @event,
        Trigger trigger,
        TimeSpan? escalateTime,
        string channelName,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken
    )
    {
        // EmptyAnalyticsEventArgs is stored as null, and reading a null maps it back to
        // EmptyAnalyticsEventArgs stamped with the event time, so the empty case needs no
        // serialized payload.
        var eventHistory = AnalyticsServerHandlingEventHistoryDTO.Create(LocalDateTime.FromDateTime(now),
                                                                         @event.ChannelId.ServerId.ToString(), @event.ChannelId.Index,
                                                                         @event.Id.InternalId, @event.EventKind.InternalName,
                                                                         @event.EventArgs is EmptyAnalyticsEventArgs ? null : @event.EventArgs,
                                                                         trigger.Id.InternalId);
        // Each call uses its own context and disposes it in finally, even when the save throws or
        // is cancelled.
        var writeContext = GetContext();
        try
        {
            await writeContext.EventsHandlingHistory.AddAsync(eventHistory, cancellationToken);
            await writeContext.SaveChangesAsync(cancellationToken);
            // The database assigns eventHistory.Id during SaveChangesAsync, so the description can
            // only be built after the save.
            return CreateEventDescription(new HandlingEventId(eventHistory.Id), now, @event, trigger, escalateTime, channelName);
        }
        finally { await writeContext.DisposeAsync(); }
    }

    public async Task<bool> TryAddNotification
    (
        HandlingEventNotification notification,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken
    )
    {
        if (!CreateActionDTO(notification, reporter, out var actionDTO))
            return false;

        var writeContext = GetContext();
        try
        {
            await writeContext.EventsHandlingHistoryActions.AddAsync(actionDTO, cancellationToken);
            await writeContext.SaveChangesAsync(cancellationToken);
            return true;
        }
        finally { await writeContext.DisposeAsync(); }
    }

    public async Task<HandlingEventHistoryBase?> TryGetEvent
    (
        HandlingEventId eventId,
        IEventsHandlingHistoryReporter reporter,
        CancellationToken cancellationToken
    )
    {
        var readContext = GetContext();
        try
        {
            var dto = await readContext.EventsHandlingHistory.Include(e => e.Actions).FirstOrDefaultAsync(e => e.Id == eventId.InternalId, cancellationToken);
            if (dto == null)
            {
                reporter.EventNotFound(eventId);
                return null;
            }

            // All triggers are loaded even for a single event, because the event row stores only
            // the trigger id.
            var triggers = await TryGetTriggersAsync(reporter, cancellationToken);

            if (!TryConvert(dto, triggers, reporter, out var eventHistory))
                return null;

            return eventHistory;
        }
        finally { await readContext.DisposeAsync(); }
    }

    public async Task<IReadOnlyList<HandlingEventHistoryBase>> TryGetHistoryAsync
    (
        Action<IHandlingEventsFilterBuilder> tryBuildFilter,
        IQueryBuilderReporter reporter,
        CancellationToken cancellationToken
    )
    {
        var readContext = GetContext();
        try
        {
            var query = readContext.EventsHandlingHistory.AsQueryable();
            query = ApplyFilter(query, tryBuildFilter, reporter);

            var results = await query.ToListAsync(cancellationToken);

            // Returning early skips loading triggers when there is nothing to convert.
            if (results.Count == 0)
                return [];

            var triggers = await TryGetTriggersAsync(reporter, cancellationToken);
            return ConvertToHistoryList(results, triggers, reporter, cancellationToken);
        }
        finally { await readContext.DisposeAsync(); }
    }

    public async Task<IReadOnlyList<HandlingEventHistoryBase>> TryGetInitialHistoryAsync
    (
        uint count,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken
    )
    {
        // Take needs an int. A count above int.MaxValue does not fit this cast.
        var findCount = (int)count;
        var readContext = GetContext();
        try
        {
            var query = readContext.EventsHandlingHistory.Include(e => e.Actions).AsQueryable();
            // Newest events come first, and only the most recent count rows are read.
            var results = await query.OrderByDescending(e => e.TimeStamp).Take(findCount).ToListAsync(cancellationToken);

            if (results.Count == 0)
                return [];

            var triggers = await TryGetTriggersAsync(reporter, cancellationToken);
            return ConvertToHistoryList(results, triggers, reporter, cancellationToken);
        }
        finally { await readContext.DisposeAsync(); }
    }

    void IEventsHandlingHistoryStorage.UpdateSettings(TimeSpan archiveDepth)
    {
        // This only affects later RemoveOutdated calls. Rows already stored are not touched here.
        _eventsHandlingArchiveDepth = archiveDepth;
    }

    async Task IEventsHandlingHistoryStorage.RemoveOutdated(DateTime now, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        // Everything older than now minus the archive depth is deleted. The depth is the value
        // last set by UpdateSettings.
        var oldestDateTime = LocalDateTime.FromDateTime(now - _eventsHandlingArchiveDepth);

        var writeContext = GetContext();
        try
        {
            // ExecuteDeleteAsync runs as one SQL DELETE without loading rows or using change
            // tracking, so no SaveChangesAsync is needed.
            await writeContext.EventsHandlingHistory.Where(a => a.TimeStamp < oldestDateTime).ExecuteDeleteAsync(cancellationToken);
        }
        finally { await writeContext.DisposeAsync(); }
    }

    async Task IEventsHandlingHistoryStorage.RemoveByServer(IServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        var writeContext = GetContext();
        try
        {
            // The match is on the string form of the id, so the id must format exactly as it did
            // when the events were written.
            await writeContext.EventsHandlingHistory.Where(a => a.ServerId == serverId.ToString()).ExecuteDeleteAsync(cancellationToken);
        }
        finally { await writeContext.DisposeAsync(); }
    }

    private static bool TryConvert
    (
        HandlingEventHistoryDTO dto,
        IReadOnlyList<TriggerInternalDescription> triggers,
        IRepositoryReporter reporter,
        [NotNullWhen(true)] out HandlingEventHistoryBase? eventHistory
    )
    {
        if (dto is AnalyticsServerHandlingEventHistoryDTO analyticsServerEventHistoryDTO)
        {
            // A server id that cannot be parsed makes the whole row unreadable. It is reported and
            // the event is skipped.
            if (!AnalyticsServerId.TryCreate(analyticsServerEventHistoryDTO.ServerId, out var serverId))
            {
                reporter.DatabaseIntegrityViolated($"'{analyticsServerEventHistoryDTO.ServerId}' isn't AnalyticsServerId");
                eventHistory = null;
                return false;
            }
            // The index is stored signed and reinterpreted as uint here.
            var channelId = new AnalyticsServerChannelId(serverId, (uint)analyticsServerEventHistoryDTO.ChannelIndex);

            // Looks up the stored trigger by id. If it no longer exists, the event still converts,
            // with the stored trigger id, an empty name and Information severity, so deleting a
            // trigger never hides past events.
            var triggerDescription = triggers.FirstOrDefault(t => t.Identity.Id.InternalId == dto.TriggerId)
                                     ?? new TriggerInternalDescription(new TriggerIdentity(new TriggerId(analyticsServerEventHistoryDTO.TriggerId), String.Empty),
                                                                       HandlingEventSeverity.Information);

            // Actions are sorted by their own timestamp after conversion, so the history order
            // does not depend on the order the database returns rows in.
            var history = (from actionDTO in analyticsServerEventHistoryDTO.Actions
                           let h = actionDTO.ToDomainObject()
                           orderby h.TimeStamp
                           select h).ToList();

            // Null args are valid and become EmptyAnalyticsEventArgs further down. Args of any
            // other type are reported as an integrity violation, but the event is still returned,
            // with empty args.
            IAnalyticsEventArgs? args = null;
            if (analyticsServerEventHistoryDTO.Args is IAnalyticsEventArgs actualArgs)
                args = actualArgs;
            else if (analyticsServerEventHistoryDTO.Args != null)
                reporter.DatabaseIntegrityViolated($"{nameof(HandlingEventHistoryDTO)}(Id={dto.Id}) has wrong Args type");

            // The stored LocalDateTime carries no zone, so the DateTime comes back with Kind
            // Unspecified whatever Kind was passed in when the event was written.
            var timeStamp = analyticsServerEventHistoryDTO.TimeStamp.ToDateTimeUnspecified();
            eventHistory = new HandlingEventHistory<AnalyticsServerId, IAnalyticsEventArgs>(new HandlingEventId(dto.Id), timeStamp, channelId,
                                        new AnalyticsEventId(dto.EventId), new AnalyticsEventKind(dto.EventKind),
                                        args ?? new EmptyAnalyticsEventArgs(), triggerDescription.Identity, triggerDescription.Severity, history);
            return true;
        }

        reporter.UnsupportedType(dto.GetType());
        eventHistory = null;
        return false;
    }

    private static bool CreateActionDTO
    (
        HandlingEventNotification notification,
        IRepositoryReporter reporter,
        [NotNullWhen(true)] out HistoryActionBaseDTO? dto
    )
    {
        var eventId = notification.Id;
        var dateTime = LocalDateTime.FromDateTime(notification.TimeStamp);

        if (notification is EventMarkedAsFalse markedAsFalse)
        {
            dto = EventMarkedAsFalseActionDTO.Create(eventId, dateTime, markedAsFalse.Operator.Id, markedAsFalse.OperatorComment);
            return true;
        }

        if (notification is EventMarkedAsDouble markedAsDouble)
        {
            dto = EventMarkedAsDoubleActionDTO.Create(eventId, dateTime, markedAsDouble.Operator.Id, markedAsDouble.OperatorComment);
            return true;
        }

        if (notification is EventCaptured markedAsCaptured)
        {
            dto = EventCapturedActionDTO.Create(eventId, dateTime, markedAsCaptured.Operator.Id);
            return true;
        }

        if (notification is EventReleased markedAsReleased)
        {
            dto = EventReleasedActionDTO.Create(eventId, dateTime, markedAsReleased.Operator.Id, markedAsReleased.OperatorComment);
            return true;
        }

        if (notification is EventProcessing markedAsProcessing)
        {
            dto = EventProcessingActionDTO.Create(eventId, dateTime, markedAsProcessing.Operator.Id, markedAsProcessing.OperatorComment);
            return true;
        }

        if (notification is EventHandled markedAsHandled)
        {
            dto = EventHandledActionDTO.Create(eventId, dateTime, markedAsHandled.Operator.Id, markedAsHandled.OperatorComment);
            return true;
        }

        if (notification is EventReleasedBecauseOfExpired)
        {
            dto = EventReleasedBecauseOfExpiredActionDTO.Create(eventId, dateTime);
            return true;
        }

        if (notification is EventEscalated)
        {
            dto = EventEscalatedActionDTO.Create(eventId, dateTime);
            return true;
        }

        // Pushed-out notifications are dropped on purpose and are not reported as unsupported. The
        // caller only sees false and nothing is written.
        if (notification is EventPushedOut)
        {
            dto = null;
            return false;
        }

        // Any notification type not listed above is reported and not stored. A new notification
        // kind needs its own branch here, or it is silently lost from history.
        reporter.UnsupportedType(notification.GetType());
        dto = null;
        return false;
    }

    private static EventFullDescription CreateEventDescription
    (
        HandlingEventId eventId,
        DateTime now,
        AnalyticsEvent<AnalyticsServerId> @event,
        Trigger trigger,
        TimeSpan? escalateTime,
        string channelName
    )
    {
        var serverId = @event.ChannelId.ServerId;
        // The to-do list id is null when the trigger has none.
        return new EventFullDescription(eventId, now,
                                        new SourceDescription(serverId, @event.ChannelId.Index, channelName),
                                        @event.Id, @event.EventKind, @event.EventArgs,
                                        new TriggerIdentity(trigger.Id, trigger.Name), trigger.Severity, escalateTime, trigger.ToDoList?.Id);
    }

    #region INvrServersConfigurationRepository(new)
#if STORAGE_REPEATS // repeat of the NVR ServerAdded in .NvrServersAndAnalyticsPermissions.cs
    /// <summary>
    /// The generic ServerAdded for NVR servers forwards subscriptions to NvrServerAdded, so both
    /// interfaces share one set of handlers.
    /// </summary>
    event Action<NvrServerId, NvrServerConfiguration> IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>.ServerAdded
    {
        add { NvrServerAdded += value; }
        remove { NvrServerAdded -= value; }
    }
#endif

    #endregion
}
