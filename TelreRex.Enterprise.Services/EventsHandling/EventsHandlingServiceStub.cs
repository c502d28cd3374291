/*
 * Stands in for the events-handling service with no behavior: queries return empty results, and
 * every command reports failure without using its arguments, so no notify callback or reporter is
 * ever invoked and no state is kept.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Services.EventsHandling;

public class EventsHandlingServiceStub : IEventsHandlingService
{
    /// <summary>
    /// historyDepth is ignored; the result is always empty, even for zero or negative depths.
    /// </summary>
    public IReadOnlyList<EventFullDescription> GetHistoryFor(UserId userId, int historyDepth)
    {
        return Array.Empty<EventFullDescription>();
    }

    /// <summary>
    /// The sequence completes on first enumeration without yielding, and the cancellation token is
    /// never observed.
    /// </summary>
    public IAsyncEnumerable<NewEventDescription> StreamNewEventsFor(UserId userId, CancellationToken cancellationToken)
    {
        return AsyncEnumerable.Empty<NewEventDescription>();
    }

    public IAsyncEnumerable<HandlingEventNotification> StreamNotificationsFor(UserId userId,
        CancellationToken cancellationToken)
    {
        return AsyncEnumerable.Empty<HandlingEventNotification>();
    }

    /// <summary>
    /// Returns an already-completed task, so awaiting it never suspends.
    /// </summary>
    public Task<IReadOnlyList<EventFullDescription>> GetUnhandledEventsAsync(UserId userId, DateTime startTime,
        int count, CancellationToken cancellationToken)
    {
        return Task.FromResult<IReadOnlyList<EventFullDescription>>(Array.Empty<EventFullDescription>());
    }

    public bool TryGetCachedHistory(HandlingEventId eventId, [NotNullWhen(true)] out EventFullDescription? @event)
    {
        // Setting the out value to null and returning false matches the NotNullWhen(true)
        // contract, so callers must not read @event after a false result.
        @event = default;
        return false;
    }

    public bool MarkEventAsFalse(HandlingEventId eventId, UserIdentity user, string comment,
        NotifyEventIsFalseAction notify, IEventsHandlingReporter reporter)
    {
        // False signals the event was not marked; the notify action and reporter are left
        // uncalled, as in the other commands that follow.
        return false;
    }

    public bool MarkEventAsDouble(HandlingEventId eventId, UserIdentity user, string comment,
        NotifyEventIsDoubleAction notify, IEventsHandlingReporter reporter)
    {
        return false;
    }

    public bool CaptureEvent(HandlingEventId eventId, UserIdentity user, NotifyEventCapturedAction notify,
        IEventsHandlingReporter reporter)
    {
        return false;
    }

    public bool ReleaseEvent(HandlingEventId eventId, UserIdentity user, string comment,
        NotifyEventReleasedAction notify, IEventsHandlingReporter reporter)
    {
        return false;
    }

    public bool AddEventHandlingComment(HandlingEventId eventId, UserIdentity user, string comment,
        NotifyEventProcessingAction notify, IEventsHandlingReporter reporter)
    {
        return false;
    }

    public bool SetEventHandled(HandlingEventId eventId, UserIdentity user, string comment,
        NotifyEventHandledAction notify, IEventsHandlingReporter reporter)
    {
        return false;
    }
}
