/*
 * Runs EventsHandlingService over substituted dependencies, each built with Fake.Create and a
 * handler that answers by method name. The watcher lists one analytics server and hands back an
 * events source whose NewEvent subscription is caught in _subscribed. The history writer puts what
 * it receives into two queues, and every role lookup returns the operators' role holding Operator
 * and Colleague. A test raises line events through the caught handler, takes the alarm from the
 * operator's new-events stream and then drives capture, handling and refusals. The service is
 * started in the constructor, so each test gets a fresh, started service.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Expressions;
using TelreRex.Enterprise.Expressions.TypeResolvers;
using TelreRex.Enterprise.Services.EventsHandling;
using TelreRex.Enterprise.Tests.Services;
using Xunit;

namespace TelreRex.Enterprise.Tests.EventsHandling;

/// <summary>
/// The alarm service over a connected analytics server with one channel, a handling group whose role
/// holds two operators, and a "Line" trigger on that channel for lines named Gate.
/// </summary>
public class EventsHandlingServiceTests
{
    /// <summary>
    /// The empty domain in each name plays no part in the tests. Operator and Colleague belong to
    /// the handling role; Stranger belongs to no role.
    /// </summary>
    private static readonly UserIdentity Operator = new(new UserId(Guid.NewGuid()), new UserName("", "op"));
    private static readonly UserIdentity Colleague = new(new UserId(Guid.NewGuid()), new UserName("", "colleague"));
    private static readonly UserIdentity Stranger = new(new UserId(Guid.NewGuid()), new UserName("", "stranger"));
    /// <summary>
    /// Bounds every wait, so a missing subscription or alarm fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private readonly AnalyticsServerId _serverId = new(Guid.NewGuid());
    /// <summary>
    /// Completes with the handler the service attaches to the events source; raising an event means
    /// calling this handler.
    /// </summary>
    private readonly TaskCompletionSource<Action<AnalyticsEvent<AnalyticsServerId>>> _subscribed = new();
    /// <summary>
    /// Concurrent queues let the service add entries while the test reads them, without a lock.
    /// </summary>
    private readonly ConcurrentQueue<AnalyticsEventTrigger> _writtenEvents = new();
    private readonly ConcurrentQueue<HandlingEventNotification> _writtenActions = new();
    private readonly EventsHandlingService _service;

    public EventsHandlingServiceTests()
    {
        var role = new RoleIdentity(new RoleId(Guid.NewGuid()), "operators");
        // The condition is LineName == "Gate", typed through the resolver for the "Line" kind; the
        // ! asserts that such a resolver exists.
        var condition = ExpressionsSerializer.FromJson(JsonNode.Parse(
            """{"$type":"Equal","left":{"$type":"MemberAccess","name":"LineName"},"right":{"$type":"Constant","value":"Gate"}}""")!
            .AsObject(), EventArgsTypeResolversFactory.TryCreateFor(new AnalyticsEventKind("Line"))!);
        // The trigger watches channel 1 of the server only, for "Line" events, and raises High
        // severity alarms.
        var trigger = new AnalyticsEventTrigger(new TriggerId(Guid.NewGuid()), "gate", [new AnalyticsServerChannelId(_serverId, 1)],
            new AnalyticsEventKind("Line"), condition, HandlingEventSeverity.High, TimeSpan.Zero, null);
        var minute = TimeSpan.FromMinutes(1);
        // One group "guards" whose role has four one-minute escalate times; the alarm's
        // EscalateTime of one minute comes from here.
        var config = new Config([new ConfigGroup(new ConfigGroupId(Guid.NewGuid()), "guards",
            [new RoleEntry(role.Id, 0, new EscalateTimes(minute, minute, minute, minute))], [trigger])]);

        // GetSnapshot makes the server look connected, and SubscribeForEvents returns a source
        // that records its NewEvent handler. Any other call returns null.
        var watcher = Fake.Create<IConnectedAnalyticsServersWatcher>((method, _) => method switch
        {
            "GetSnapshot" => new List<ServerDescription<AnalyticsServerId>> { new(_serverId, null!, "analytics") },
            "SubscribeForEvents" => Fake.Create<IAnalyticsEventsSource<AnalyticsServerId>>((m, args) =>
            {
                // "add_NewEvent" is the add accessor of the NewEvent event. TrySetResult keeps the
                // first handler and ignores later ones.
                if (m == "add_NewEvent")
                    _subscribed.TrySetResult((Action<AnalyticsEvent<AnalyticsServerId>>)args[0]!);
                return null;
            }),
            _ => null,
        });
        var configStorage = Fake.Create<IEventsHandlingConfigStorage>((method, _) =>
            method == "TryGetEventsHandlingConfigAsync" ? Task.FromResult<Config?>(config) : null);
        // Positional arguments are unpacked into the typed helpers below, which record the call
        // and answer with a result the service can use.
        var writer = Fake.Create<IEventsHandlingHistoryWriter>((method, args) => method switch
        {
            "TryAddEvent" => WriteEvent((DateTime)args[0]!, (AnalyticsEvent<AnalyticsServerId>)args[1]!,
                (AnalyticsEventTrigger)args[2]!, (TimeSpan?)args[3], (string)args[4]!),
            "TryAddNotification" => WriteAction((HandlingEventNotification)args[0]!),
            _ => null,
        });
        // Any role lookup returns the same role with Operator and Colleague as its users, so both
        // receive the group's alarms.
        var roles = Fake.Create<IRolesRepository>((method, args) => method == "TryGetRoleFullInfoAsync"
            ? Task.FromResult(new RoleGraphEntry(new RoleDescription(role, new SubjectProperties("", false, SubjectLocalSecurity.Default), []),
                [Operator, Colleague], []))
            : null);
        // Every channel title is "Gate camera", which the alarm's source is expected to carry.
        var titles = Fake.Create<ITitlesCache<AnalyticsServerId>>((method, _) => method == "GetChannelTitle" ? "Gate camera" : null);

        // The history storage starts empty and the clock is the local time.
        _service = new EventsHandlingService(watcher, titles, configStorage, writer,
            Fake.Create<IEventsHandlingHistoryStorage>((_, _) => Task.FromResult<IReadOnlyList<HandlingEventHistoryBase>>([])), roles, () => DateTime.Now,
            Fake.Create<IHandlingEventsReportersFactory>());
        // A constructor cannot await, so the start is waited on synchronously before any test
        // runs.
        _service.StartAsync(CancellationToken.None).Wait();
    }

    /// <summary>
    /// Answers the writer's event call by building the stored description from the event and
    /// trigger, with a fresh handling id each time. Queuing the trigger lets a test count how many
    /// events were written.
    /// </summary>
    private Task<EventFullDescription> WriteEvent(DateTime now, AnalyticsEvent<AnalyticsServerId> @event,
        AnalyticsEventTrigger trigger, TimeSpan? escalateTime, string channelName)
    {
        _writtenEvents.Enqueue(trigger);
        return Task.FromResult(new EventFullDescription(new HandlingEventId(Guid.NewGuid()), now,
            new SourceDescription(_serverId, @event.ChannelId.Index, channelName), @event.Id, @event.EventKind,
            @event.EventArgs, new TriggerIdentity(trigger.Id, trigger.Name), trigger.Severity, escalateTime, null));
    }

    /// <summary>
    /// Records each handling notification and reports it as written.
    /// </summary>
    private Task<bool> WriteAction(HandlingEventNotification notification)
    {
        _writtenActions.Enqueue(notification);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Events always come from channel 1, the trigger's channel, with fixed direction and object,
    /// so only the line name decides whether the condition holds.
    /// </summary>
    private static AnalyticsEvent<AnalyticsServerId> LineEvent(AnalyticsServerId serverId, string lineName) =>
        new(new AnalyticsEventId(Guid.NewGuid()), DateTime.Now, new ChannelId<AnalyticsServerId>(serverId, 1),
            new AnalyticsEventKind("Line"), new LineEventArgs(lineName, "In", "Car"));

    /// <summary>
    /// Sends a line event that fails the condition, then one that passes it; returns the alarm the
    /// operator's new-events stream gives.
    /// </summary>
    private async Task<NewEventDescription> RaiseAlarmAsync()
    {
        // The same Timeout cancels the stream, so MoveNextAsync cannot block past it.
        using var cancellation = new CancellationTokenSource(Timeout);
        // The stream is opened before any event is raised.
        await using var events = _service.StreamNewEventsFor(Operator.Id, cancellation.Token).GetAsyncEnumerator();
        var raise = await _subscribed.Task.WaitAsync(Timeout);
        // "Side" fails the condition. If it produced an alarm, that alarm would come first and the
        // "Gate" check in the test would fail.
        raise(LineEvent(_serverId, "Side"));
        raise(LineEvent(_serverId, "Gate"));
        // Only one item is read: the first alarm on the stream must be the Gate event.
        Assert.True(await events.MoveNextAsync());
        return events.Current;
    }

    [Fact]
    public async Task MatchingEvent_BecomesAlarmOfferedToTheGroupsRole_AndHandlingIsWrittenAndNotified()
    {
        var alarm = await RaiseAlarmAsync();
        Assert.Equal("Gate", ((LineEventArgs)alarm.EventArgs).LineName);
        Assert.Equal("Gate camera", alarm.Source.ChannelName);
        Assert.Equal(TimeSpan.FromMinutes(1), alarm.EscalateTime);
        // Colleague is in the same role, so the new alarm is in Colleague's unhandled list as
        // well.
        Assert.Single(await _service.GetUnhandledEventsAsync(Colleague.Id, DateTime.MinValue, 10, default));

        var reporter = Fake.Create<IEventsHandlingReporter>();
        // Completes with the receivers the service passes to the notify callback of the handled
        // action.
        var handled = new TaskCompletionSource<IReadOnlyList<UserId>>();
        // The operator captures the alarm and then handles it with the comment "done".
        Assert.True(_service.CaptureEvent(alarm.Id, Operator, (_, _, _) => Task.CompletedTask, reporter));
        Assert.True(_service.SetEventHandled(alarm.Id, Operator, "done",
            (_, receivers, _) => Task.FromResult(handled.TrySetResult(receivers)), reporter));

        // Both role members receive the handled notification, Operator first.
        Assert.Equal([Operator.Id, Colleague.Id], await handled.Task.WaitAsync(Timeout));
        // Order() sorts the two action names, so the check holds whichever write happens first.
        Assert.Equal(["EventCaptured", "EventHandled"], _writtenActions.Select(a => a.GetType().Name).Order());
        // Only the Gate event matched, so only one event was written.
        Assert.Single(_writtenEvents);
        // Once handled, the alarm leaves Colleague's unhandled list.
        Assert.Empty(await _service.GetUnhandledEventsAsync(Colleague.Id, DateTime.MinValue, 10, default));
        // The cached history holds the alarm's notifications: the capture and the handling.
        Assert.True(_service.TryGetCachedHistory(alarm.Id, out var history));
        Assert.Equal(2, history.GetNotifications().Count);
    }

    [Fact]
    public async Task OperatorActions_AreRefused_ForOthersUsersOrClosedOrUnknownAlarms()
    {
        var alarm = await RaiseAlarmAsync();
        var calls = new ConcurrentQueue<string>();
        // Every reporter call is queued by method name, so the final check sees exactly which
        // refusals were reported.
        var reporter = Fake.Create<IEventsHandlingReporter>(calls: calls);

        // Stranger is in no role of the group, so the capture is refused.
        Assert.False(_service.CaptureEvent(alarm.Id, Stranger, (_, _, _) => Task.CompletedTask, reporter));
        Assert.True(_service.CaptureEvent(alarm.Id, Operator, (_, _, _) => Task.CompletedTask, reporter));
        // After Operator's capture, Colleague can neither handle nor mark the alarm as false.
        Assert.False(_service.SetEventHandled(alarm.Id, Colleague, "", (_, _, _) => Task.CompletedTask, reporter));
        Assert.False(_service.MarkEventAsFalse(alarm.Id, Colleague, "", (_, _, _) => Task.CompletedTask, reporter));
        // Marking as false by the capturing operator closes the alarm, after which a release is
        // refused.
        Assert.True(_service.MarkEventAsFalse(alarm.Id, Operator, "", (_, _, _) => Task.CompletedTask, reporter));
        Assert.False(_service.ReleaseEvent(alarm.Id, Operator, "", (_, _, _) => Task.CompletedTask, reporter));
        // An id the service never issued is refused as not found.
        Assert.False(_service.CaptureEvent(new HandlingEventId(Guid.NewGuid()), Operator, (_, _, _) => Task.CompletedTask, reporter));

        // The four refusals report ActionNotAllowed and the unknown id reports EventNotFound. The
        // successful calls add nothing to the list.
        Assert.Equal(["ActionNotAllowed", "ActionNotAllowed", "ActionNotAllowed", "ActionNotAllowed", "EventNotFound"], calls);
    }
}
