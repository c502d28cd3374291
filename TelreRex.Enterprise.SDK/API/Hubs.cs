/*
 * Declares the calls a client can make on two real-time hubs. The events hub streams handling
 * events. It also lets an operator move one event, chosen by id, through its handling steps, and
 * each step returns an operation result. The notifications hub streams permission changes for one
 * user, with a separate stream for each kind of server. Every stream takes a cancellation token.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.SDK.API.EventsHandlingHub;
using TelreRex.Enterprise.SDK.Core;
using TelreRex.Enterprise.SDK.Models;

namespace TelreRex.Enterprise.SDK.API;

/// <summary>
/// Methods a client calls on the events handling hub.
/// </summary>
public interface IEventsHandlingHub
{
    IAsyncEnumerable<HandlingEventDTO> StreamEvents(int historyDepth, CancellationToken cancellationToken);

    Task<WebRequiredResult<IReadOnlyList<HandlingEventDTO>>> GetUnhandledEvents(DateTime startTime, int count);

    Task<WebOperationResult> MarkEventAsFalse(HandlingEventId eventId, string comment);

    Task<WebOperationResult> MarkEventAsDouble(HandlingEventId eventId, string comment);

    /// <summary>
    /// Capture is the only step that takes no comment. This matches EventCapturedAction in the
    /// history, which records only the operator.
    /// </summary>
    Task<WebOperationResult> CaptureEvent(HandlingEventId eventId);

    Task<WebOperationResult> ReleaseEvent(HandlingEventId eventId, string comment);

    Task<WebOperationResult> SetEventProcessingStage(HandlingEventId eventId, string comment);

    Task<WebOperationResult> SetEventHandled(HandlingEventId eventId, string comment);
}

/// <summary>
/// Methods a client calls on the notifications hub.
/// </summary>
public interface INotificationsHub
{
    /// <summary>
    /// The three streams differ only in the kind of server whose permission changes they carry.
    /// Each one is requested for a single user id.
    /// </summary>
    IAsyncEnumerable<ServerPermissionsChangedEventArgs> StreamVideoServersPermissionsChanges(UserId userId, CancellationToken cancellationToken);

    IAsyncEnumerable<AnalyticsServerPermissionsChangedEventArgs> StreamAnalyticsServersPermissionsChanges(UserId userId, CancellationToken cancellationToken);

    IAsyncEnumerable<NvrServerPermissionsChangedEventArgs> StreamNvrServersPermissionsChanges(UserId userId, CancellationToken cancellationToken);
}
