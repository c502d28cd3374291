using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.SDK.API.UsersApi;

namespace TelreRex.Enterprise.SDK.API.EventsHandlingHub;

/// <summary>
/// What happened to a handled event: the event itself or one of its handling steps.
/// </summary>
public enum HandlingEventKind
{
    Event,
    MarkedAsFalse,
    MarkedAsDouble,
    Captured,
    Released,
    Processing,
    Handled,
    ReleasedBecauseOfExpired,
    Escalated,
    PushedOut,
    /// <summary>
    /// The name the history filter uses for <see cref="ReleasedBecauseOfExpired"/>.
    /// </summary>
    Expired = ReleasedBecauseOfExpired
}

public enum ServerKind
{
    AnalyticsServer,
    VideoServer
}

/// <summary>
/// Channel an event came from; the server id is sent as a string with its kind beside it.
/// </summary>
public record SourceDescriptionDTO(ServerKind ServerKind, string ServerId, uint ChannelIndex, string ChannelName);

/// <summary>
/// An event or a handling step of it; operator and comment are set only for the steps an operator made.
/// </summary>
public record HandlingEventDTO(
    HandlingEventKind Kind,
    HandlingEventId Id,
    DateTime TimeStamp,
    TimeSpan? EscalateTime,
    SourceDescriptionDTO Source,
    AnalyticsEventId EventId,
    AnalyticsEventKind EventKind,
    TriggerIdentity Trigger,
    HandlingEventSeverity Severity,
    ToDoListId? ToDoListId,
    UserDescription? Operator,
    string? OperatorComment);
