/*
 * Declares the alarm handling service's contract and one notify delegate per operator action.
 * Callers read history and unhandled alarms, stream new alarms and notifications for one user, and
 * act on an alarm through six methods. Each action method takes its matching notify delegate,
 * which is given the action's event record and the receiving users, and an
 * IEventsHandlingReporter.
 */
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Sends an operator's action on an alarm to the users who must see it.
/// </summary>
public delegate Task NotifyEventIsFalseAction(EventMarkedAsFalse @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken);

/// <summary>
/// Each of these delegates has the same shape as NotifyEventIsFalseAction and differs only in the
/// event record it carries.
/// </summary>
public delegate Task NotifyEventIsDoubleAction(EventMarkedAsDouble @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken);

public delegate Task NotifyEventCapturedAction(EventCaptured @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken);

public delegate Task NotifyEventReleasedAction(EventReleased @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken);

public delegate Task NotifyEventProcessingAction(EventProcessing @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken);

public delegate Task NotifyEventHandledAction(EventHandled @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken);

/// <summary>
/// Alarms raised from analytics events and the operators' handling of them.
/// </summary>
public interface IEventsHandlingService
{
    IReadOnlyList<EventFullDescription> GetHistoryFor(UserId userId, int historyDepth);

    IAsyncEnumerable<NewEventDescription> StreamNewEventsFor(UserId userId, CancellationToken cancellationToken);

    IAsyncEnumerable<HandlingEventNotification> StreamNotificationsFor(UserId userId, CancellationToken cancellationToken);

    Task<IReadOnlyList<EventFullDescription>> GetUnhandledEventsAsync(UserId userId, DateTime startTime, int count,
        CancellationToken cancellationToken);

    bool TryGetCachedHistory(HandlingEventId eventId, [NotNullWhen(true)] out EventFullDescription? @event);

    /// <summary>
    /// The action methods share one shape: alarm id, acting user, comment, notify delegate and
    /// reporter. CaptureEvent alone takes no comment, as the stored EventCapturedAction also has no
    /// OperatorComment.
    /// </summary>
    bool MarkEventAsFalse(HandlingEventId eventId, UserIdentity user, string comment,
        NotifyEventIsFalseAction notify, IEventsHandlingReporter reporter);

    bool MarkEventAsDouble(HandlingEventId eventId, UserIdentity user, string comment,
        NotifyEventIsDoubleAction notify, IEventsHandlingReporter reporter);

    bool CaptureEvent(HandlingEventId eventId, UserIdentity user, NotifyEventCapturedAction notify,
        IEventsHandlingReporter reporter);

    bool ReleaseEvent(HandlingEventId eventId, UserIdentity user, string comment,
        NotifyEventReleasedAction notify, IEventsHandlingReporter reporter);

    bool AddEventHandlingComment(HandlingEventId eventId, UserIdentity user, string comment,
        NotifyEventProcessingAction notify, IEventsHandlingReporter reporter);

    bool SetEventHandled(HandlingEventId eventId, UserIdentity user, string comment,
        NotifyEventHandledAction notify, IEventsHandlingReporter reporter);
}
