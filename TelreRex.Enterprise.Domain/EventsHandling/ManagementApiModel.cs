/*
 * Describes handling events for a management API. NewEventDescription is a read-only snapshot of
 * an event and where it came from. EventFullDescription adds a thread-safe queue of notifications.
 * Clone makes a copy with a different escalation time but shares that queue, so a notification
 * added through either instance shows up in both.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.EventsHandling;

public record SourceDescription(IServerId ServerId, uint ChannelIndex, string ChannelName);

public class NewEventDescription(HandlingEventId id, DateTime timeStamp, SourceDescription source, AnalyticsEventId eventId, AnalyticsEventKind eventKind, IEventArgs eventArgs, TriggerIdentity trigger, HandlingEventSeverity severity, TimeSpan? escalateTime, ToDoListId? toDoListId)
{
    public HandlingEventId Id { get; } = id;
    public DateTime TimeStamp { get; } = timeStamp;
    public SourceDescription Source { get; } = source;
    public AnalyticsEventId EventId { get; } = eventId;
    public AnalyticsEventKind EventKind { get; } = eventKind;
    public IEventArgs EventArgs { get; } = eventArgs;
    public TriggerIdentity Trigger { get; } = trigger;
    public HandlingEventSeverity Severity { get; } = severity;
    public TimeSpan? EscalateTime { get; } = escalateTime;
    public ToDoListId? ToDoListId { get; } = toDoListId;

    public override string ToString() => $"{{{nameof(Id)}: {Id}, {nameof(TimeStamp)}: {TimeStamp}, {nameof(Source)}: {Source}, {nameof(EventId)}: {EventId}, {nameof(EventKind)}: {EventKind}, {nameof(EventArgs)}: {EventArgs}, {nameof(Trigger)}: {Trigger}, {nameof(Severity)}: {Severity}, {nameof(EscalateTime)}: {EscalateTime}, {nameof(ToDoListId)}: {ToDoListId}}}";
}

public class EventFullDescription: NewEventDescription
{
    /// <summary>
    /// A concurrent queue lets AddNotification and GetNotifications run on different threads
    /// without extra locking.
    /// </summary>
    private ConcurrentQueue<HandlingEventNotification> Notifications { get; }

    /// <summary>
    /// Clone uses this constructor to pass in an existing queue instead of creating a new one.
    /// </summary>
    private EventFullDescription(
        HandlingEventId id, 
        DateTime timeStamp, 
        SourceDescription source, 
        AnalyticsEventId eventId, 
        AnalyticsEventKind eventKind, 
        IEventArgs eventArgs, 
        TriggerIdentity trigger,
        HandlingEventSeverity severity,
        TimeSpan? escalateTime, 
        ToDoListId? toDoListId,
        ConcurrentQueue<HandlingEventNotification> notifications) : base(id, timeStamp, source, eventId, eventKind, eventArgs, trigger, severity, escalateTime, toDoListId)
    {
        Notifications = notifications;
    }

    public EventFullDescription(
        HandlingEventId id, 
        DateTime timeStamp, 
        SourceDescription source, 
        AnalyticsEventId eventId, 
        AnalyticsEventKind eventKind, 
        IEventArgs eventArgs, 
        TriggerIdentity trigger,
        HandlingEventSeverity severity,
        TimeSpan? escalateTime, 
        ToDoListId? toDoListId) : base(id, timeStamp, source, eventId, eventKind, eventArgs, trigger, severity, escalateTime, toDoListId)
    {
        // Each public construction starts with its own empty queue.
        Notifications = new ConcurrentQueue<HandlingEventNotification>();
    }

    /// <summary>
    /// Every value is copied except the escalation time. The Notifications instance itself is
    /// passed on, not duplicated. For example, Clone(null) gives the same event with no escalation,
    /// and a notification added to it also appears in the original.
    /// </summary>
    public EventFullDescription Clone(TimeSpan? escalateTime) => new(
        Id,
        TimeStamp,
        Source,
        EventId,
        EventKind,
        EventArgs,
        Trigger,
        Severity,
        escalateTime,
        ToDoListId,
        Notifications
    );

    /// <summary>
    /// ToArray takes a snapshot in enqueue order, so notifications added later don't change the
    /// returned list.
    /// </summary>
    public IReadOnlyList<HandlingEventNotification> GetNotifications() => Notifications.ToArray();

    public void AddNotification(HandlingEventNotification notification) => Notifications.Enqueue(notification);
}
