/*
 * Holds the alarm state for operators under one lock. The state is a list of HandlingEvent objects
 * in raise order with an index by id, the last raise time per trigger and channel, and one events
 * source per subscribed analytics server. StartAsync rebuilds the cache from stored history, then
 * subscribes to config and server-list changes and starts the escalation timer. RaiseAsync matches
 * triggers under the lock but awaits role lookups and the history write outside it. Operator
 * actions change state under the lock and leave the history write and notify delegate to
 * background tasks. Per-user channels carry new alarms and notifications to open streams.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.EventsHandling;

/// <summary>
/// Raises alarms from the events of the connected analytics servers and keeps the recent ones for
/// the operators. An event of a trigger's kind on one of its channels whose args pass its condition
/// (and not within its silence time on that channel) becomes an alarm of every handling group holding
/// the trigger: it is written to the history and offered to the users of the group's first role;
/// while nobody captures it, it escalates after that role's escalation time for its severity to the
/// users of the next role. An operator the alarm was offered to may capture, comment and handle or
/// release it, or mark it false or double; an alarm captured by another operator or already closed
/// (false, double, handled) refuses the action. Each action is written to the history and sent
/// through the caller's notify delegate; escalations and push-outs go to the notifications streams.
/// At start the newest stored alarms come back with the handling their history tells.
/// </summary>
public sealed class EventsHandlingService(
    IConnectedAnalyticsServersWatcher serversWatcher,
    ITitlesCache<AnalyticsServerId> titles,
    IEventsHandlingConfigStorage configStorage,
    IEventsHandlingHistoryWriter historyWriter,
    IEventsHandlingHistoryStorage historyStorage,
    IRolesRepository rolesRepository,
    Func<DateTime> getTime,
    IHandlingEventsReportersFactory reportersFactory) : IEventsHandlingService, IHostedService, IDisposable
{
    /// <summary>
    /// The oldest alarms beyond this count leave the cache; open ones are pushed out to their users.
    /// </summary>
    private const int MaxCachedEvents = 1000;

    /// <summary>
    /// Deadlines are checked on this tick, so an alarm escalates up to about one interval after its
    /// EscalateAt.
    /// </summary>
    private static readonly TimeSpan EscalationCheckInterval = TimeSpan.FromSeconds(1);

    private readonly object _syncRoot = new();
    private readonly EventArgsExpressionsChecker _checker = new();
    private readonly CancellationTokenSource _lifeTime = new();
    private readonly List<HandlingEvent> _events = [];
    private readonly Dictionary<HandlingEventId, HandlingEvent> _eventsById = [];
    /// <summary>
    /// Keyed by trigger and channel, so one trigger's silence on one channel does not silence it on
    /// another.
    /// </summary>
    private readonly Dictionary<(TriggerId, ChannelId<AnalyticsServerId>), DateTime> _lastRaised = [];
    private readonly Dictionary<AnalyticsServerId, IAnalyticsEventsSource<AnalyticsServerId>> _sources = [];
    /// <summary>
    /// Each open stream's channel, mapped to the user it belongs to. Publish writes to every
    /// channel of that user, so each stream of one user gets its own copy of each item.
    /// </summary>
    private readonly ConcurrentDictionary<Channel<NewEventDescription>, UserId> _newEventsReaders = [];
    private readonly ConcurrentDictionary<Channel<HandlingEventNotification>, UserId> _notificationsReaders = [];
    /// <summary>
    /// Until the first successful config read there are no groups, so no trigger matches and no
    /// server is subscribed.
    /// </summary>
    private Config _config = new([]);
    private Timer? _escalationTimer;

    #region IHostedService

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // History comes back before the subscriptions, so the cache already holds stored alarms
        // when new events and config changes arrive. A failed load is reported inside, and
        // start-up goes on with an empty cache.
        await LoadInitialHistoryAsync(cancellationToken);
        configStorage.ConfigGroupRolesChanged += OnConfigChanged;
        configStorage.ConfigGroupTriggersChanged += OnConfigChanged;
        serversWatcher.ServersListChanged += OnServersListChanged;
        // The first tick comes one interval after start, and then one every interval.
        _escalationTimer = new Timer(_ => Escalate(), null, EscalationCheckInterval, EscalationCheckInterval);
        // Reads the config now rather than waiting for a change event. The read runs in the
        // background under the lifetime token.
        OnConfigChanged();
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        configStorage.ConfigGroupRolesChanged -= OnConfigChanged;
        configStorage.ConfigGroupTriggersChanged -= OnConfigChanged;
        serversWatcher.ServersListChanged -= OnServersListChanged;
        _escalationTimer?.Dispose();
        // Cancel runs before the sources are disposed, so UpdateSubscriptions, which returns early
        // once cancelled, can't subscribe a new source afterwards. It also stops background
        // raises, writes and config reads that were started with this token.
        _lifeTime.Cancel();
        lock (_syncRoot)
        {
            foreach (var source in _sources.Values)
                source.Dispose();
            _sources.Clear();
        }
    }

    #endregion

    #region Configuration and subscriptions

    private void OnConfigChanged() => TaskHelper.SafeRunTask(async cancellationToken =>
    {
        using var reporter = reportersFactory.CreateRepositoryReporter();
        try
        {
            // When the config can't be read, the one in force stays.
            if (await configStorage.TryGetEventsHandlingConfigAsync(reporter, cancellationToken) is not { } config)
                return;
            lock (_syncRoot)
            {
                _config = config;
                UpdateSubscriptions();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            reporter.UnknownError(ex);
        }
    }, _lifeTime.Token);

    private void OnServersListChanged(IConnectedServersWatcher<AnalyticsServerId> sender,
        ServersListChangedArgs<ServerIdentity<AnalyticsServerId>> args)
    {
        lock (_syncRoot)
            UpdateSubscriptions();
    }

    /// <summary>
    /// Each connected server is asked for the kinds of events the triggers want on its channels; a
    /// server no trigger names, or one that left, has no subscription.
    /// </summary>
    private void UpdateSubscriptions()
    {
        // After Dispose nothing is subscribed again, even if a server-list change or config read
        // arrives late.
        if (_lifeTime.IsCancellationRequested)
            return;

        var connected = serversWatcher.GetSnapshot().Select(s => s.Id).ToHashSet();
        // Both known sources and connected servers are visited. A server that left is unsubscribed
        // and a newly connected one is subscribed in the same pass.
        foreach (var serverId in _sources.Keys.Concat(connected).Distinct().ToList())
        {
            // A server that is no longer connected gets no request, and neither does a connected
            // one that no trigger names. Either way its source, if any, is disposed.
            var request = connected.Contains(serverId) ? TryBuildRequest(serverId) : null;
            if (request is null)
            {
                if (_sources.Remove(serverId, out var removed))
                    removed.Dispose();
            }
            else if (_sources.TryGetValue(serverId, out var source))
                source.Apply(request);
            else
            {
                // A new server is subscribed once with its logger and kept. Later changes reach it
                // through Apply rather than a new subscription.
                source = serversWatcher.SubscribeForEvents(serverId, request,
                    reportersFactory.CreateEventsSourceLogger(serverId));
                source.NewEvent += OnNewEvent;
                _sources[serverId] = source;
            }
        }
    }

    private EventsSubscribeRequest? TryBuildRequest(AnalyticsServerId serverId)
    {
        // Stays null until some trigger names a channel of this server. For example, triggers on
        // (S,1) for kind X and on (S,3) for kind Y give one request with both pairs.
        EventsSubscribeRequest? request = null;
        foreach (var trigger in _config.Groups.SelectMany(g => g.Triggers).OfType<AnalyticsEventTrigger>())
            foreach (var channel in trigger.Channels.Where(c => serverId.Equals(c.ServerId)))
                (request ??= new EventsSubscribeRequest()).Add(channel.Index, trigger.EventKind);
        return request;
    }

    #endregion

    #region Raising alarms

    /// <summary>
    /// Each event is handed to a background task under the lifetime token, so the events source
    /// does not wait for storage or role lookups.
    /// </summary>
    private void OnNewEvent(AnalyticsEvent<AnalyticsServerId> @event) =>
        TaskHelper.SafeRunTask(cancellationToken => RaiseAsync(@event, cancellationToken), _lifeTime.Token);

    private async Task RaiseAsync(AnalyticsEvent<AnalyticsServerId> @event, CancellationToken cancellationToken)
    {
        var matched = new List<(ConfigGroup Group, AnalyticsEventTrigger Trigger)>();
        lock (_syncRoot)
        {
            // One time is taken for all triggers, so every trigger this event matches records the
            // same raise time.
            var now = getTime();
            foreach (var group in _config.Groups)
                foreach (var trigger in group.Triggers.OfType<AnalyticsEventTrigger>())
                {
                    // Both kind and channel must match. The channel is compared by index and by
                    // server id.
                    if (trigger.EventKind != @event.EventKind || !trigger.Channels.Any(c =>
                            c.Index == @event.ChannelId.Index && @event.ChannelId.ServerId.Equals(c.ServerId)))
                        continue;

                    var key = (trigger.Id, @event.ChannelId);
                    // Within the silence time the event is dropped for this trigger on this
                    // channel only. For example, with a 30 s silence and a raise at t=0, an event
                    // at t=20 s is skipped and one at t=31 s raises.
                    if (_lastRaised.TryGetValue(key, out var last) && now - last < trigger.SilenceTime)
                        continue;
                    if (!TryCheck(trigger, @event.EventArgs))
                        continue;

                    // The raise time is recorded before the alarm is written, so a second event
                    // arriving during the write is already silenced.
                    _lastRaised[key] = now;
                    matched.Add((group, trigger));
                }
        }

        // Matches are raised in turn outside the lock, since role lookups and the history write
        // are awaited. One event can raise several alarms, one per matching group and trigger.
        foreach (var (group, trigger) in matched)
            await RaiseAsync(@event, group, trigger, cancellationToken);
    }

    /// <summary>
    /// A condition that can't be compiled against the event's args lets the event pass no trigger.
    /// </summary>
    private bool TryCheck(AnalyticsEventTrigger trigger, IEventArgs args)
    {
        try
        {
            return _checker.Check(trigger.Expression!, args);
        }
        catch (Exception ex)
        {
            using var reporter = reportersFactory.CreateRepositoryReporter();
            reporter.UnknownError(ex);
            return false;
        }
    }

    private async Task RaiseAsync(AnalyticsEvent<AnalyticsServerId> @event, ConfigGroup group,
        AnalyticsEventTrigger trigger, CancellationToken cancellationToken)
    {
        // Role users are read at raise time and fixed in the levels. Later role membership changes
        // don't change who this alarm goes to, even on escalation.
        var levels = await GetLevelsAsync(group, trigger, cancellationToken);

        // A group with no roles has nobody to handle its alarms.
        if (levels.Count == 0)
            return;

        using var reporter = reportersFactory.CreateRepositoryReporter();
        EventFullDescription description;
        try
        {
            // The alarm's id comes from the history write. If the write fails, nothing is cached
            // or offered.
            description = await historyWriter.TryAddEvent(getTime(), @event, trigger, levels[0].EscalateTime,
                titles.GetChannelTitle(@event.ChannelId), reporter, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            reporter.UnknownError(ex);
            return;
        }

        lock (_syncRoot)
        {
            // Cache, id index and offer change together under the lock, so an action or an
            // escalation tick never sees only part of them.
            var handlingEvent = new HandlingEvent(description, levels);
            _events.Add(handlingEvent);
            _eventsById[description.Id] = handlingEvent;
            Offer(handlingEvent, 0);
            // The new alarm is appended last, and trimming works from the front, so older alarms
            // go first.
            PushOutOldest();
        }
    }

    private async Task<List<RoleLevel>> GetLevelsAsync(ConfigGroup group, Trigger trigger,
        CancellationToken cancellationToken)
    {
        var levels = new List<RoleLevel>();
        // Levels follow ascending Priority, so the lowest value is offered first. A role whose
        // user search gives null still makes a level, just with no users.
        foreach (var role in group.Roles.OrderBy(r => r.Priority))
        {
            using var searchReporter = reportersFactory.CreateSearchAllUsersForRoleReporter(role.RoleId);
            var users = await rolesRepository.GetAllUsersForRoleAsync(role.RoleId, searchReporter, cancellationToken);
            levels.Add(new RoleLevel(GetEscalateTime(role.EscalateTimes, trigger.Severity), users ?? []));
        }

        return levels;
    }

    /// <summary>
    /// A severity outside the four known ones gets no escalation time, so its alarms stay at their
    /// level.
    /// </summary>
    private static TimeSpan? GetEscalateTime(EscalateTimes times, HandlingEventSeverity severity) => severity switch
    {
        HandlingEventSeverity.Low => times.Low,
        HandlingEventSeverity.Medium => times.Medium,
        HandlingEventSeverity.High => times.High,
        HandlingEventSeverity.Critical => times.Critical,
        _ => null,
    };

    /// <summary>
    /// Gives the users of the role at the level their copy of the alarm, with that role's escalation
    /// time, and starts the wait for escalation.
    /// </summary>
    private void Offer(HandlingEvent handlingEvent, int level)
    {
        // If the role has no time for this severity, EscalateAt becomes null. A null EscalateAt
        // never passes the <= now check in Escalate, so the alarm stays at this level.
        var (escalateTime, users) = handlingEvent.Levels[level];
        handlingEvent.Level = level;
        handlingEvent.EscalateAt = getTime() + escalateTime;
        // Users who already got the alarm from an earlier level keep their copy and get no second
        // new-event item. A user in two roles sees it once.
        foreach (var user in users.Where(u => !handlingEvent.Receivers.ContainsKey(u.Id)))
        {
            var copy = handlingEvent.Description.Clone(escalateTime);
            handlingEvent.Receivers[user.Id] = copy;
            Publish(_newEventsReaders, user.Id, copy);
        }
    }

    private void Escalate()
    {
        lock (_syncRoot)
        {
            var now = getTime();
            // Captured and closed alarms don't escalate. ReleaseEvent sets a fresh deadline, so
            // the wait starts again after a release.
            foreach (var handlingEvent in _events.Where(e => !e.IsClosed && e.CapturedBy is null && e.EscalateAt <= now))
            {
                // At the last level there is no one further. The deadline is cleared, so the check
                // is not repeated on every tick. For example, with two levels at Level 1, 1+1 >=
                // 2.
                if (handlingEvent.Level + 1 >= handlingEvent.Levels.Count)
                {
                    handlingEvent.EscalateAt = null;
                    continue;
                }

                // The escalation notice goes to the users who already have the alarm before the
                // next level is offered. Users newly offered it get a new-event item instead.
                AddSystemNotification(handlingEvent, handlingEvent.Description.Escalated(now), write: true);
                Offer(handlingEvent, handlingEvent.Level + 1);
            }
        }
    }

    private void PushOutOldest()
    {
        while (_events.Count > MaxCachedEvents)
        {
            var oldest = _events[0];
            _events.RemoveAt(0);
            // Dropping the id from the index makes later actions on this alarm fail with
            // EventNotFound.
            _eventsById.Remove(oldest.Description.Id);
            // Closed alarms leave without notice. Open ones tell their users, but the push-out is
            // not written to history.
            if (!oldest.IsClosed)
                AddSystemNotification(oldest, oldest.Description.PushedOut(getTime()), write: false);
        }
    }

    private void AddSystemNotification(HandlingEvent handlingEvent, HandlingEventNotification notification, bool write)
    {
        handlingEvent.Description.AddNotification(notification);
        foreach (var userId in handlingEvent.Receivers.Keys)
            Publish(_notificationsReaders, userId, notification);
        if (write)
            WriteInBackground(notification, (_, _, _) => Task.CompletedTask, []);
    }

    #endregion

    #region Initial history

    /// <summary>
    /// The newest stored alarms of the triggers a group holds come back, oldest first, offered to the
    /// group's roles as they are now and replayed through their stored actions (escalated, captured,
    /// released, closed). An alarm whose trigger no group holds stays in the storage only.
    /// </summary>
    private async Task LoadInitialHistoryAsync(CancellationToken cancellationToken)
    {
        using var reporter = reportersFactory.CreateRepositoryReporter();
        try
        {
            // Without a config no trigger is found, so every stored alarm is skipped.
            var config = await configStorage.TryGetEventsHandlingConfigAsync(reporter, cancellationToken) ?? new Config([]);
            var history = await historyStorage.TryGetInitialHistoryAsync(MaxCachedEvents, reporter, cancellationToken);
            // Only analytics alarms come back. Reversing adds them oldest first, which keeps the
            // list in the raise order that PushOutOldest relies on.
            foreach (var stored in history.OfType<HandlingEventHistory<AnalyticsServerId, IAnalyticsEventArgs>>().Reverse())
            {
                // The first group holding the trigger is used, so each stored alarm is rebuilt
                // once even when several groups hold its trigger.
                var (group, trigger) = config.Groups
                    .SelectMany(g => g.Triggers.OfType<AnalyticsEventTrigger>().Select(t => (g, t)))
                    .FirstOrDefault(pair => pair.t.Id == stored.Trigger.Id);
                // A trigger no group holds skips the role lookup. An empty level list, from no
                // trigger or no roles, skips the alarm.
                var levels = trigger is null ? [] : await GetLevelsAsync(group, trigger, cancellationToken);
                if (levels.Count == 0)
                    continue;

                var description = new EventFullDescription(stored.Id, stored.TimeStamp,
                    new SourceDescription(stored.ChannelId.ServerId, stored.ChannelId.Index, titles.GetChannelTitle(stored.ChannelId)),
                    stored.EventId, stored.EventKind, stored.EventArgs, stored.Trigger, stored.TriggerSeverity,
                    levels[0].EscalateTime, trigger!.ToDoList?.Id);
                lock (_syncRoot)
                {
                    var handlingEvent = new HandlingEvent(description, levels);
                    _events.Add(handlingEvent);
                    _eventsById[description.Id] = handlingEvent;
                    // The alarm starts at level 0. The replay then moves it up once for each
                    // stored escalation and sets capture and closing from the stored actions.
                    Offer(handlingEvent, 0);
                    foreach (var action in stored.Actions)
                        Replay(handlingEvent, action);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            reporter.UnknownError(ex);
        }
    }

    /// <summary>
    /// An operator no longer among the group's users is named by id only, as the history API does.
    /// </summary>
    private void Replay(HandlingEvent handlingEvent, HistoryActionBase action)
    {
        var description = handlingEvent.Description;
        // Only users of the alarm's levels are searched. Anyone else gets an empty name.
        UserIdentity User(UserId id) => handlingEvent.Levels.SelectMany(l => l.Users).FirstOrDefault(u => u.Id == id)
                                        ?? new UserIdentity(id, UserName.Empty);
        HandlingEventNotification? notification = action switch
        {
            EventMarkedAsFalseAction a => description.MarkedAsFalse(a.TimeStamp, User(a.Operator), a.OperatorComment),
            EventMarkedAsDoubleAction a => description.MarkedAsDouble(a.TimeStamp, User(a.Operator), a.OperatorComment),
            EventCapturedAction a => description.Captured(a.TimeStamp, User(a.Operator)),
            EventReleasedAction a => description.Released(a.TimeStamp, User(a.Operator), a.OperatorComment),
            EventProcessingAction a => description.Processing(a.TimeStamp, User(a.Operator), a.OperatorComment),
            EventHandledAction a => description.Handled(a.TimeStamp, User(a.Operator), a.OperatorComment),
            EventReleasedBecauseOfExpiredAction a => description.ReleasedBecauseOfExpired(a.TimeStamp),
            EventEscalatedAction a => description.Escalated(a.TimeStamp),
            _ => null,
        };
        // Only the handling state is set here. The notification built above is added afterwards in
        // either case.
        switch (notification)
        {
            case EventMarkedAsFalse or EventMarkedAsDouble or EventHandled:
                handlingEvent.IsClosed = true;
                break;
            case EventCaptured captured:
                handlingEvent.CapturedBy = captured.Operator;
                break;
            case EventReleased or EventReleasedBecauseOfExpired:
                handlingEvent.CapturedBy = null;
                break;
            // A stored escalation beyond the last level makes no offer, but its notification is
            // still added.
            case EventEscalated when handlingEvent.Level + 1 < handlingEvent.Levels.Count:
                Offer(handlingEvent, handlingEvent.Level + 1);
                break;
        }

        if (notification is not null)
            description.AddNotification(notification);
    }

    #endregion

    #region Reading

    public IReadOnlyList<EventFullDescription> GetHistoryFor(UserId userId, int historyDepth)
    {
        // Keeps the newest historyDepth alarms this user got, oldest first, each as the user's own
        // copy. For example, if the user got 5 alarms and the depth is 3, the last three come back
        // in raise order.
        lock (_syncRoot)
            return _events.Where(e => e.Receivers.ContainsKey(userId)).TakeLast(historyDepth)
                .Select(e => e.Receivers[userId]).ToList();
    }

    public IAsyncEnumerable<NewEventDescription> StreamNewEventsFor(UserId userId, CancellationToken cancellationToken) =>
        Stream(_newEventsReaders, userId, cancellationToken);

    public IAsyncEnumerable<HandlingEventNotification> StreamNotificationsFor(UserId userId,
        CancellationToken cancellationToken) =>
        Stream(_notificationsReaders, userId, cancellationToken);

    public Task<IReadOnlyList<EventFullDescription>> GetUnhandledEventsAsync(UserId userId, DateTime startTime,
        int count, CancellationToken cancellationToken)
    {
        // Returns open alarms from startTime on, oldest first, at most count of them, each as the
        // user's own copy.
        lock (_syncRoot)
            return Task.FromResult<IReadOnlyList<EventFullDescription>>(_events
                .Where(e => !e.IsClosed && e.Description.TimeStamp >= startTime && e.Receivers.ContainsKey(userId))
                .Take(count).Select(e => e.Receivers[userId]).ToList());
    }

    public bool TryGetCachedHistory(HandlingEventId eventId, [NotNullWhen(true)] out EventFullDescription? @event)
    {
        lock (_syncRoot)
        {
            // Gives the shared description, not any user's copy.
            @event = _eventsById.TryGetValue(eventId, out var handlingEvent) ? handlingEvent.Description : null;
            return @event is not null;
        }
    }

    /// <summary>
    /// The reader is registered at once, so nothing raised after the call is missed; it leaves when
    /// the token is cancelled or its enumeration ends.
    /// </summary>
    private static IAsyncEnumerable<T> Stream<T>(ConcurrentDictionary<Channel<T>, UserId> readers, UserId userId,
        CancellationToken cancellationToken)
    {
        // Unbounded, so TryWrite in Publish finds room while the channel is open.
        var channel = Channel.CreateUnbounded<T>();
        readers[channel] = userId;
        // Cancelling removes the reader even if the enumeration never starts.
        var registration = cancellationToken.Register(() => readers.TryRemove(channel, out _));
        return ReadAll(channel, readers, registration, cancellationToken);

        static async IAsyncEnumerable<T> ReadAll(Channel<T> channel, ConcurrentDictionary<Channel<T>, UserId> readers,
            CancellationTokenRegistration registration, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            try
            {
                await foreach (var item in channel.Reader.ReadAllAsync(cancellationToken))
                    yield return item;
            }
            finally
            {
                // Any way out of the enumeration, whether ended, cancelled or thrown, removes the
                // reader and releases the cancel registration.
                readers.TryRemove(channel, out _);
                await registration.DisposeAsync();
            }
        }
    }

    private static void Publish<T>(ConcurrentDictionary<Channel<T>, UserId> readers, UserId userId, T item)
    {
        // Enumerating a ConcurrentDictionary while readers come and go does not throw. A reader
        // added during the loop may or may not get this item.
        foreach (var (channel, reader) in readers)
            if (reader.Equals(userId))
                channel.Writer.TryWrite(item);
    }

    #endregion

    #region Operator actions

    /// <summary>
    /// Allowed on a free alarm or on one this user captured, and it closes the alarm.
    /// </summary>
    public bool MarkEventAsFalse(HandlingEventId eventId, UserIdentity user, string comment,
        NotifyEventIsFalseAction notify, IEventsHandlingReporter reporter) =>
        DoAction(eventId, user, reporter, e => IsFreeOrCapturedBy(e, user), e => e.IsClosed = true,
            (e, time) => e.MarkedAsFalse(time, user, comment), notify.Invoke);

    public bool MarkEventAsDouble(HandlingEventId eventId, UserIdentity user, string comment,
        NotifyEventIsDoubleAction notify, IEventsHandlingReporter reporter) =>
        DoAction(eventId, user, reporter, e => IsFreeOrCapturedBy(e, user), e => e.IsClosed = true,
            (e, time) => e.MarkedAsDouble(time, user, comment), notify.Invoke);

    /// <summary>
    /// Only a free alarm can be captured. Once captured, Escalate skips it until it is released.
    /// </summary>
    public bool CaptureEvent(HandlingEventId eventId, UserIdentity user, NotifyEventCapturedAction notify,
        IEventsHandlingReporter reporter) =>
        DoAction(eventId, user, reporter, e => e.CapturedBy is null, e => e.CapturedBy = user,
            (e, time) => e.Captured(time, user), notify.Invoke);

    public bool ReleaseEvent(HandlingEventId eventId, UserIdentity user, string comment,
        NotifyEventReleasedAction notify, IEventsHandlingReporter reporter) =>
        DoAction(eventId, user, reporter, e => IsCapturedBy(e, user), e =>
            {
                e.CapturedBy = null;
                // The wait restarts at the current level, counting from the release. For example,
                // with a 5 min escalation time, an alarm released at t=12 min escalates at t=17
                // min.
                e.EscalateAt = getTime() + e.Levels[e.Level].EscalateTime;
            },
            (e, time) => e.Released(time, user, comment), notify.Invoke);

    /// <summary>
    /// Needs the alarm captured by this user, and leaves the state as it is.
    /// </summary>
    public bool AddEventHandlingComment(HandlingEventId eventId, UserIdentity user, string comment,
        NotifyEventProcessingAction notify, IEventsHandlingReporter reporter) =>
        DoAction(eventId, user, reporter, e => IsCapturedBy(e, user), _ => { },
            (e, time) => e.Processing(time, user, comment), notify.Invoke);

    public bool SetEventHandled(HandlingEventId eventId, UserIdentity user, string comment,
        NotifyEventHandledAction notify, IEventsHandlingReporter reporter) =>
        DoAction(eventId, user, reporter, e => IsCapturedBy(e, user), e => e.IsClosed = true,
            (e, time) => e.Handled(time, user, comment), notify.Invoke);

    private static bool IsCapturedBy(HandlingEvent handlingEvent, UserIdentity user) =>
        handlingEvent.CapturedBy?.Id.Equals(user.Id) == true;

    private static bool IsFreeOrCapturedBy(HandlingEvent handlingEvent, UserIdentity user) =>
        handlingEvent.CapturedBy is null || IsCapturedBy(handlingEvent, user);

    /// <summary>
    /// Only a user the alarm was offered to may act on it, and only while it is open and the action's
    /// rule allows it. The state changes at once; the history record and the notification follow in
    /// the background.
    /// </summary>
    private bool DoAction<TNotification>(HandlingEventId eventId, UserIdentity user, IEventsHandlingReporter reporter,
        Func<HandlingEvent, bool> isAllowed, Action<HandlingEvent> apply,
        Func<NewEventDescription, DateTime, TNotification> createNotification,
        Func<TNotification, IReadOnlyList<UserId>, CancellationToken, Task> notify)
        where TNotification : HandlingEventNotification
    {
        TNotification notification;
        IReadOnlyList<UserId> receivers;
        lock (_syncRoot)
        {
            if (!_eventsById.TryGetValue(eventId, out var handlingEvent))
            {
                reporter.EventNotFound(eventId);
                return false;
            }

            // A closed alarm refuses every action. So does a user it was never offered to,
            // including one in a later role before escalation reaches them.
            if (handlingEvent.IsClosed || !handlingEvent.Receivers.ContainsKey(user.Id) || !isAllowed(handlingEvent))
            {
                reporter.ActionNotAllowed(eventId);
                return false;
            }

            apply(handlingEvent);
            // The notification is built and added under the lock, so its place in the description
            // matches the order of the state changes.
            notification = createNotification(handlingEvent.Description, getTime());
            handlingEvent.Description.AddNotification(notification);
            // Receivers are copied under the lock, so the background notify gets the users as they
            // were at the time of the action.
            receivers = handlingEvent.Receivers.Keys.ToList();
        }

        // True means the state has changed. A later failure of the history write is only reported
        // and does not undo it.
        WriteInBackground(notification, notify, receivers);
        return true;
    }

    private void WriteInBackground<TNotification>(TNotification notification,
        Func<TNotification, IReadOnlyList<UserId>, CancellationToken, Task> notify, IReadOnlyList<UserId> receivers)
        where TNotification : HandlingEventNotification =>
        TaskHelper.SafeRunTask(async cancellationToken =>
        {
            using (var reporter = reportersFactory.CreateRepositoryReporter())
            {
                try
                {
                    // The history write comes first. If it fails the failure is reported, and the
                    // notify delegate still runs.
                    await historyWriter.TryAddNotification(notification, reporter, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    reporter.UnknownError(ex);
                }
            }

            await notify(notification, receivers, cancellationToken);
        }, _lifeTime.Token);

    #endregion

    /// <summary>
    /// One role's escalation time for the trigger's severity and its users. The list of these
    /// follows role priority.
    /// </summary>
    private sealed record RoleLevel(TimeSpan? EscalateTime, IReadOnlyList<UserIdentity> Users);

    /// <summary>
    /// An alarm and its handling state; changed under the service's lock only.
    /// </summary>
    private sealed class HandlingEvent(EventFullDescription description, IReadOnlyList<RoleLevel> levels)
    {
        public EventFullDescription Description { get; } = description;

        public IReadOnlyList<RoleLevel> Levels { get; } = levels;

        /// <summary>
        /// Each user's copy, with the escalation time of the role it was offered through.
        /// </summary>
        public Dictionary<UserId, EventFullDescription> Receivers { get; } = [];

        /// <summary>
        /// Index into Levels of the role most recently offered the alarm.
        /// </summary>
        public int Level { get; set; }

        public DateTime? EscalateAt { get; set; }

        public UserIdentity? CapturedBy { get; set; }

        public bool IsClosed { get; set; }
    }
}
