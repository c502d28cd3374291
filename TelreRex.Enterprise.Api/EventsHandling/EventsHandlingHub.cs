/*
 * Exposes event handling over SignalR to authenticated users. Connected clients can stream their
 * history and live events, query unhandled events, and change an event's handling state. Every hub
 * method first resolves the caller's UserIdentity from the connection manager and refuses with a
 * localized "user not found" result when that lookup fails. State-changing calls go through
 * DoEventOperation, which builds a per-call reporter and passes the domain service a notification
 * delegate from MessagesSender. That sender pushes the resulting notification to each receiver's
 * user group, leaving out the caller's own connection. Domain events and notifications are mapped
 * to SDK DTOs by the static Convert overloads; unknown subtypes throw NotSupportedException.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.System;
using IEventsHandlingMarkersService = TelreRex.Enterprise.Domain.EventsHandling.IEventsHandlingService;
using EnterpriseHandlingEventDescription = TelreRex.Enterprise.Domain.EventsHandling.EventFullDescription;
using EnterpriseHandlingEventNotification = TelreRex.Enterprise.Domain.EventsHandling.HandlingEventNotification;
using EnterpriseNewEventDescription = TelreRex.Enterprise.Domain.EventsHandling.NewEventDescription;
using EnterpriseSourceDescription = TelreRex.Enterprise.Domain.EventsHandling.SourceDescription;
using EnterpriseAnalyticsServerId = TelreRex.Enterprise.Domain.Shared.AnalyticsServerId;
using EnterpriseVideoServerId = TelreRex.Enterprise.Domain.Shared.VideoServerId;


namespace TelreRex.Enterprise.Api.EventsHandling
{
    /// <summary>
    /// Only bearer-authenticated connections reach the hub, and the per-connection data kept by the
    /// base class is the caller's UserIdentity.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    public class EventsHandlingHub : HubBase<UserIdentity>, TelreRex.Enterprise.SDK.API.IEventsHandlingHub
    {

        /// <summary>
        /// Domain service that owns event state; every hub method delegates its real work here and
        /// only adapts input and output.
        /// </summary>
        private readonly IEventsHandlingMarkersService _service;

        /// <summary>
        /// A new sender is built for each operation and bound to the given connection id, so that
        /// connection is excluded from the broadcast it makes.
        /// </summary>
        private MessagesSender CreateMessagesSender(string connectionId)
            => new(_hubContext, connectionId, _reportersFactory);

        /// <summary>
        /// Kept alongside the base class copy so MessagesSender can broadcast outside the lifetime
        /// of a single hub invocation.
        /// </summary>
        private readonly IHubContext<EventsHandlingHub> _hubContext;
        /// <summary>
        /// Supplies localized messages, per-operation reporters and the common logger used by the
        /// sender.
        /// </summary>
        private readonly IHandlingEventsHubReportersFactory _reportersFactory;

        /// <summary>
        /// The same hub context and reporters factory go both to the base class and to this class's
        /// own fields.
        /// </summary>
        public EventsHandlingHub(
            IHandlingEventsHubConnectionsManager connectionsManager,
            IEventsHandlingMarkersService service,
            IHubContext<EventsHandlingHub> hubContext,
            IHandlingEventsHubReportersFactory reportersFactory) : base(connectionsManager, hubContext, reportersFactory)
        {
            _service = service;
            _hubContext = hubContext;
            _reportersFactory = reportersFactory;
        }

        public IAsyncEnumerable<TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO> StreamEvents(int historyDepth, CancellationToken cancellationToken)
        {
            // This is a Hub method so ConnectionId must be available
            if (!ConnectionsManager.TryGetUser(Context.ConnectionId, out var user))
                return AsyncEnumerable.Empty<TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO>();

            // All three sources below are filtered by this user id, so a client only ever sees
            // events for its own user.
            var userId = user.Id;
            // Each historical event expands into itself followed by its notifications, keeping
            // them in order per event.
            var history = _service.GetHistoryFor(userId, historyDepth).SelectMany(ConvertWithActions);
            // New events and notifications are separate live streams, each cut off by the stream's
            // cancellation token.
            var events = _service.StreamNewEventsFor(userId, cancellationToken).Select(Convert);
            var notifications = _service.StreamNotificationsFor(userId, cancellationToken).Select(Convert);

            // Concat yields the whole history before the merged live streams are enumerated. Merge
            // then forwards new events and notifications in whatever order they arrive, so the two
            // kinds interleave.
            return history.ToAsyncEnumerable()
                .Concat(AsyncEnumerableEx.Merge(events, notifications));
        }

        public async Task<TelreRex.Enterprise.SDK.Core.WebRequiredResult<IReadOnlyList<TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO>>> GetUnhandledEvents(DateTime startTime, int count)
        {
            // This is a Hub method so ConnectionId must be available
            if (!ConnectionsManager.TryGetUser(Context.ConnectionId, out var user))
                return TelreRex.Enterprise.SDK.Core.WebRequiredResult<IReadOnlyList<TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO>>.OnFailure([_reportersFactory.Localization.UserNotFound]);

            // ConnectionAborted cancels the query if the client disconnects while it is running.
            var result = await _service.GetUnhandledEventsAsync(user.Id, startTime, count, Context.ConnectionAborted);

            // As with the stream history, each event is followed by its notifications in the flat
            // list; two events with one notification each give four DTOs.
            return TelreRex.Enterprise.SDK.Core.WebRequiredResult<IReadOnlyList<TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO>>.OnSuccess(result
                    .SelectMany(ConvertWithActions)
                    .ToList());
        }


        /// <summary>
        /// Records the operator's comment with the false mark, and other users receive an
        /// EventMarkedAsFalse message.
        /// </summary>
        public Task<TelreRex.Enterprise.SDK.Core.WebOperationResult> MarkEventAsFalse(HandlingEventId eventId, string comment)
        {
            // Context.ConnectionId is read inside the lambda, which DoEventOperation runs
            // synchronously, so it is still the calling connection.
            return DoEventOperation(
                eventId,
                (id, user, reporter) => _service.MarkEventAsFalse(
                    id,
                    user,
                    comment,
                    new NotifyEventIsFalseAction(CreateMessagesSender(Context.ConnectionId).EventIsFalse),
                    reporter));
        }

        /// <summary>
        /// Same flow as MarkEventAsFalse, but receivers get an EventMarkedAsDouble message.
        /// </summary>
        public Task<TelreRex.Enterprise.SDK.Core.WebOperationResult> MarkEventAsDouble(HandlingEventId eventId, string comment)
        {
            return DoEventOperation(
                eventId,
                (id, user, reporter) => _service.MarkEventAsDouble(
                    id,
                    user,
                    comment,
                    new NotifyEventIsDoubleAction(CreateMessagesSender(Context.ConnectionId).EventIsDouble),
                    reporter));
        }

        /// <summary>
        /// Capture takes no comment; receivers get an EventCaptured message.
        /// </summary>
        public Task<TelreRex.Enterprise.SDK.Core.WebOperationResult> CaptureEvent(HandlingEventId eventId)
        {
            return DoEventOperation(
                eventId,
                (id, user, reporter) => _service.CaptureEvent(
                    id,
                    user,
                    new NotifyEventCapturedAction(CreateMessagesSender(Context.ConnectionId).EventCaptured),
                    reporter));
        }

        /// <summary>
        /// Releasing passes the operator's comment on; receivers get an EventReleased message.
        /// </summary>
        public Task<TelreRex.Enterprise.SDK.Core.WebOperationResult> ReleaseEvent(HandlingEventId eventId, string comment)
        {
            return DoEventOperation(
                eventId,
                (id, user, reporter) => _service.ReleaseEvent(
                    id,
                    user,
                    comment,
                    new NotifyEventReleasedAction(CreateMessagesSender(Context.ConnectionId).EventReleased),
                    reporter));
        }

        /// <summary>
        /// The hub name differs from the service call: a processing stage is recorded as a handling
        /// comment, and receivers get an EventProcessing message.
        /// </summary>
        public Task<TelreRex.Enterprise.SDK.Core.WebOperationResult> SetEventProcessingStage(HandlingEventId eventId, string comment)
        {
            return DoEventOperation(
                eventId,
                (id, user, reporter) => _service.AddEventHandlingComment(
                    id,
                    user,
                    comment,
                    new NotifyEventProcessingAction(CreateMessagesSender(Context.ConnectionId).EventProcessing),
                    reporter));
        }

        /// <summary>
        /// Finishes handling with a closing comment; receivers get an EventHandled message.
        /// </summary>
        public Task<TelreRex.Enterprise.SDK.Core.WebOperationResult> SetEventHandled(HandlingEventId eventId, string comment)
        {
            return DoEventOperation(
                eventId,
                (id, user, reporter) => _service.SetEventHandled(
                    id, 
                    user, 
                    comment, 
                    new NotifyEventHandledAction(CreateMessagesSender(Context.ConnectionId).EventHandled),
                    reporter));
        }


        /// <summary>
        /// Shared wrapper for every state-changing call. The operation returns false on failure and
        /// leaves its reasons in the error list through the reporter. CallerMemberName stamps the
        /// reporter with the public hub method name, for example "CaptureEvent".
        /// </summary>
        private Task<TelreRex.Enterprise.SDK.Core.WebOperationResult> DoEventOperation(
            HandlingEventId eventId,
            Func<HandlingEventId, UserIdentity, IEventsHandlingReporter, bool> operation,
            [CallerMemberName]
            string method = "")
        {
            // This is a Hub method so ConnectionId must be available
            if (!ConnectionsManager.TryGetUser(Context.ConnectionId, out var user))
                return Task.FromResult(TelreRex.Enterprise.SDK.Core.WebOperationResult.OnFailure([_reportersFactory.Localization.UserNotFound]));

            // The reporter writes into this list, so it is the only source of the failure messages
            // returned below.
            var errors = new ErrorsList(16);
            // The reporter is scoped to this event, user and calling method and logs at Error
            // level.
            var reporter = _reportersFactory.CreateEventsHandlingReporter(eventId, user.Id, errors, LogLevel.Error, method);
            try
            {
                // The operation runs synchronously and the result is wrapped in a completed task.
                // errors.GetErrors() is evaluated inside the try, so the messages are read before
                // the finally block disposes the reporter.
                return Task.FromResult(operation(eventId, user, reporter) ?
                    TelreRex.Enterprise.SDK.Core.WebOperationResult.OnSuccess() :
                    TelreRex.Enterprise.SDK.Core.WebOperationResult.OnFailure(errors.GetErrors()));
            }
            finally
            {
                // The reporter is disposed on success, on failure and when the operation throws.
                reporter?.Dispose();
            }
        }

        /// <summary>
        /// Flattens one event with its history: an event with two notifications yields three DTOs,
        /// the event first.
        /// </summary>
        private static IEnumerable<TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO> ConvertWithActions(EnterpriseHandlingEventDescription @event)
        {
            var convertedEvent = Convert(@event);
            var notifications = @event.GetNotifications().Select(Convert);

            // Repeat with a count of one puts the single converted event in front of the
            // notification sequence without building a list.
            return Enumerable.Repeat(convertedEvent, 1).Concat(notifications);
        }

        /// <summary>
        /// A freshly raised event has no operator and no comment yet, so both trailing DTO fields
        /// stay null.
        /// </summary>
        private static TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO Convert(EnterpriseNewEventDescription @event)
        {
            var source = Convert(@event.Source);
            var escalate = @event.EscalateTime;

            var result = new TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO(
                TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventKind.Event,
                @event.Id,
                @event.TimeStamp,
                escalate,
                source,
                @event.EventId,
                @event.EventKind,
                @event.Trigger,
                @event.Severity,
                @event.ToDoListId,
                null,
                null);

            return result;
        }

        /// <summary>
        /// Maps a notification to a DTO by its runtime type; the first matching branch wins. All
        /// branches copy the same event fields and differ only in kind, operator and comment.
        /// </summary>
        private static TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO Convert(EnterpriseHandlingEventNotification @event)
        {
            var source = Convert(@event.Source);
            var escalate = @event.EscalateTime;

            TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO result;

            // Operator-driven kinds (false, double, captured, released, processing, handled) carry
            // the acting user, but only processing and handled also carry the operator comment.
            if (@event is EventMarkedAsFalse asFalse)
            {
                result = new TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO(
                    TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventKind.MarkedAsFalse,
                    @event.Id,
                    @event.TimeStamp,
                    escalate,
                    source,
                    @event.EventId,
                    @event.EventKind,
                    @event.Trigger,
                    @event.Severity,
                    @event.ToDoListId,
                    Convert(asFalse.Operator),
                    null);
            }
            else if (@event is EventMarkedAsDouble asDouble)
            {
                result = new TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO(
                    TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventKind.MarkedAsDouble,
                    @event.Id,
                    @event.TimeStamp,
                    escalate,
                    source,
                    @event.EventId,
                    @event.EventKind,
                    @event.Trigger,
                    @event.Severity,
                    @event.ToDoListId,
                    Convert(asDouble.Operator),
                    null);
            }
            else if (@event is EventCaptured captured)
            {
                result = new TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO(
                    TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventKind.Captured,
                    @event.Id,
                    @event.TimeStamp,
                    escalate,
                    source,
                    @event.EventId,
                    @event.EventKind,
                    @event.Trigger,
                    @event.Severity,
                    @event.ToDoListId,
                    Convert(captured.Operator),
                    null);
            }
            else if (@event is EventReleased released)
            {
                result = new TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO(
                    TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventKind.Released,
                    @event.Id,
                    @event.TimeStamp,
                    escalate,
                    source,
                    @event.EventId,
                    @event.EventKind,
                    @event.Trigger,
                    @event.Severity,
                    @event.ToDoListId,
                    Convert(released.Operator),
                    null);
            }
            else if (@event is EventProcessing processing)
            {
                result = new TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO(
                    TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventKind.Processing,
                    @event.Id,
                    @event.TimeStamp,
                    escalate,
                    source,
                    @event.EventId,
                    @event.EventKind,
                    @event.Trigger,
                    @event.Severity,
                    @event.ToDoListId,
                    Convert(processing.Operator),
                    processing.OperatorComment);
            }
            else if (@event is EventHandled handled)
            {
                result = new TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO(
                    TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventKind.Handled,
                    @event.Id,
                    @event.TimeStamp,
                    escalate,
                    source,
                    @event.EventId,
                    @event.EventKind,
                    @event.Trigger,
                    @event.Severity,
                    @event.ToDoListId,
                    Convert(handled.Operator),
                    handled.OperatorComment);
            }
            else if (@event is EventReleasedBecauseOfExpired)
            {
                // System-driven kinds (released on expiry, escalated, pushed out) have no acting
                // user, so operator and comment are null.
                result = new TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO(
                    TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventKind.ReleasedBecauseOfExpired,
                    @event.Id,
                    @event.TimeStamp,
                    escalate,
                    source,
                    @event.EventId,
                    @event.EventKind,
                    @event.Trigger,
                    @event.Severity,
                    @event.ToDoListId,
                    null,
                    null);
            }
            else if (@event is EventEscalated)
            {
                result = new TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO(
                    TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventKind.Escalated,
                    @event.Id,
                    @event.TimeStamp,
                    escalate,
                    source,
                    @event.EventId,
                    @event.EventKind,
                    @event.Trigger,
                    @event.Severity,
                    @event.ToDoListId,
                    null,
                    null);
            }
            else if (@event is EventPushedOut)
            {
                result = new TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventDTO(
                    TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventKind.PushedOut,
                    @event.Id,
                    @event.TimeStamp,
                    escalate,
                    source,
                    @event.EventId,
                    @event.EventKind,
                    @event.Trigger,
                    @event.Severity,
                    @event.ToDoListId,
                    null,
                    null);
            }
            else
                throw new NotSupportedException();

            // Any other notification subtype throws NotSupportedException from the else branch
            // above. In the stream this faults the sequence; in SendAsyncInternal it escapes
            // before anything is sent.
            return result;
        }

        /// <summary>
        /// The server kind comes from the runtime type of ServerId, while the id string is its
        /// ToString form.
        /// </summary>
        private static TelreRex.Enterprise.SDK.API.EventsHandlingHub.SourceDescriptionDTO Convert(EnterpriseSourceDescription @event)
        {
            // Only analytics and video server ids are mapped; any other id type throws
            // NotSupportedException.
            var serverKind = @event.ServerId switch
            {
                EnterpriseAnalyticsServerId => TelreRex.Enterprise.SDK.API.EventsHandlingHub.ServerKind.AnalyticsServer,
                EnterpriseVideoServerId => TelreRex.Enterprise.SDK.API.EventsHandlingHub.ServerKind.VideoServer,
                _ => throw new NotSupportedException()
            };

            return new TelreRex.Enterprise.SDK.API.EventsHandlingHub.SourceDescriptionDTO(
                serverKind,
                @event.ServerId.ToString(),
                @event.ChannelIndex,
                @event.ChannelName);
        }

        /// <summary>
        /// Only the id and user name of the operator are exposed to clients.
        /// </summary>
        private static TelreRex.Enterprise.SDK.API.UsersApi.UserDescription Convert(UserIdentity @operator) => new(@operator.Id, @operator.UserName);

        /// <summary>
        /// No extra per-connection state is built: the authenticated user's identity itself becomes
        /// the connection data.
        /// </summary>
        protected override Task<UserIdentity> CreateConnectionData(AuthenticatedUser<EnterpriseRoles> user, string connectionId, CancellationToken cancellationToken) => Task.FromResult(user.Identity);

        /// <summary>
        /// Nothing was allocated in CreateConnectionData, so releasing a connection has nothing to
        /// free.
        /// </summary>
        protected override Task ReleaseConnectionData(UserIdentity connection) => Task.CompletedTask;

        /// <summary>
        /// Turns service callbacks into SignalR client calls. Each public method fixes the
        /// client-side method name, matching its notification type, and hands off to
        /// SendAsyncInternal.
        /// </summary>
        private sealed class MessagesSender
        {

            private IHubContext<EventsHandlingHub> _hubContext;
            /// <summary>
            /// The originating connection, which is left out of every group broadcast so the caller
            /// does not receive its own change back.
            /// </summary>
            private string _connectionId;
            private IHandlingEventsHubReportersFactory _reportersFactory;

            public MessagesSender(IHubContext<EventsHandlingHub> hubContext, string connectionId, IHandlingEventsHubReportersFactory reportersFactory)
            {
                _hubContext = hubContext;
                _connectionId = connectionId;
                _reportersFactory = reportersFactory;
            }

            public Task EventIsFalse(EventMarkedAsFalse @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken)
                => SendAsyncInternal("EventMarkedAsFalse", @event, receivers, cancellationToken);

            public Task EventIsDouble(EventMarkedAsDouble @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken)
                => SendAsyncInternal("EventMarkedAsDouble", @event, receivers, cancellationToken);

            public Task EventCaptured(EventCaptured @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken)
                => SendAsyncInternal("EventCaptured", @event, receivers, cancellationToken);

            public Task EventReleased(EventReleased @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken)
                => SendAsyncInternal("EventReleased", @event, receivers, cancellationToken);

            public Task EventProcessing(EventProcessing @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken)
                => SendAsyncInternal("EventProcessing", @event, receivers, cancellationToken);

            public Task EventHandled(EventHandled @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken)
                => SendAsyncInternal("EventHandled", @event, receivers, cancellationToken);


            /// <summary>
            /// Converts the notification once and sends the same DTO to every receiver, bounded by
            /// both the hub timeout and the caller's token.
            /// </summary>
            private async Task SendAsyncInternal(string methodName, EnterpriseHandlingEventNotification @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken)
            {
                var convertedEvent = Convert(@event);
                using var timeout = new CancellationTokenSource(HubConstants.Timeout);
                // The linked token fires when either the timeout elapses or the caller cancels,
                // whichever comes first.
                using var combined = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, cancellationToken);
                var token = combined.Token;
                // Stays null while every send completes synchronously, so the common case
                // allocates no list.
                List<Task> incompleteTasks = null;
                
                // An empty receiver list sends nothing and returns at the null check below.
                foreach (var receiver in receivers)
                {
                    // Each receiver is addressed through its User-role group, which reaches all of
                    // that user's connections except the originating one.
                    var task = _hubContext.Clients
                        .GroupExcept(HubConstants.MakeGroupName(EnterpriseRoles.User, receiver), _connectionId)
                        .SendAsync(methodName, convertedEvent, token);
                    // Tasks that faulted or were cancelled synchronously are not
                    // IsCompletedSuccessfully, so they are still collected and their outcome is
                    // observed below.
                    if (!task.IsCompletedSuccessfully)
                    {
                        incompleteTasks ??= [];
                        incompleteTasks.Add(task);
                    }
                }

                if (incompleteTasks == null)
                    return;

                try
                {
                    // Awaiting WhenAll rethrows only the first failure, so at most one exception
                    // is logged per call.
                    await Task.WhenAll(incompleteTasks);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Other delivery failures are logged rather than rethrown, so a failed
                    // broadcast never turns a completed operation into an error for the caller.
                    using var reporter = _reportersFactory.CreateCommonLogger(_connectionId, LogLevel.Error, nameof(SendAsyncInternal));
                    reporter.UnknownError(ex);
                }
            }
        }
    }
}
