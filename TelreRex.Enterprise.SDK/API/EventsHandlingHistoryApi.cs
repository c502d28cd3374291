using System.Text.Json.Serialization;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.SDK.API.EventsHandlingHub;
using TelreRex.Enterprise.SDK.API.UsersApi;

namespace TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi;

/// <summary>
/// History filter; every criterion left null is not applied.
/// </summary>
public record GetEventsRequest(
    IReadOnlyList<TriggerId>? Triggers,
    IReadOnlyList<HandlingEventKind>? Actions,
    UserId? Operator,
    DateTime? Start,
    DateTime? End,
    string? Message);

/// <summary>
/// A handled event with its handling steps in time order.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(AnalyticsServerHandlingEventHistory), nameof(AnalyticsServerHandlingEventHistory))]
[JsonDerivedType(typeof(VideoServerHandlingEventHistory), nameof(VideoServerHandlingEventHistory))]
[JsonDerivedType(typeof(InvalidHandlingEventHistory), nameof(InvalidHandlingEventHistory))]
public abstract record HandlingEventHistoryBase(HandlingEventId Id, DateTime TimeStamp, TriggerIdentity Trigger, IReadOnlyList<HistoryActionBase> Actions);

/// <summary>
/// Event of an analytics server channel; the event arguments travel with their own shape.
/// </summary>
public record AnalyticsServerHandlingEventHistory(
    HandlingEventId Id,
    DateTime TimeStamp,
    AnalyticsServerChannelId Channel,
    AnalyticsEventId EventId,
    AnalyticsEventKind EventKind,
    object EventArgs,
    TriggerIdentity Trigger,
    IReadOnlyList<HistoryActionBase> Actions) : HandlingEventHistoryBase(Id, TimeStamp, Trigger, Actions);

public record VideoServerHandlingEventHistory(
    HandlingEventId Id,
    DateTime TimeStamp,
    VideoServerChannelId Channel,
    AnalyticsEventId EventId,
    AnalyticsEventKind EventKind,
    object EventArgs,
    TriggerIdentity Trigger,
    IReadOnlyList<HistoryActionBase> Actions) : HandlingEventHistoryBase(Id, TimeStamp, Trigger, Actions);

/// <summary>
/// Event whose source could not be recognised; only its time, trigger and steps are kept.
/// </summary>
public record InvalidHandlingEventHistory(HandlingEventId Id, DateTime TimeStamp, TriggerIdentity Trigger, IReadOnlyList<HistoryActionBase> Actions)
    : HandlingEventHistoryBase(Id, TimeStamp, Trigger, Actions);

/// <summary>
/// One handling step of an event.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(EventMarkedAsFalseAction), nameof(EventMarkedAsFalseAction))]
[JsonDerivedType(typeof(EventMarkedAsDoubleAction), nameof(EventMarkedAsDoubleAction))]
[JsonDerivedType(typeof(EventCapturedAction), nameof(EventCapturedAction))]
[JsonDerivedType(typeof(EventReleasedAction), nameof(EventReleasedAction))]
[JsonDerivedType(typeof(EventProcessingAction), nameof(EventProcessingAction))]
[JsonDerivedType(typeof(EventHandledAction), nameof(EventHandledAction))]
[JsonDerivedType(typeof(EventExpiredAction), nameof(EventExpiredAction))]
[JsonDerivedType(typeof(EventEscalatedAction), nameof(EventEscalatedAction))]
[JsonDerivedType(typeof(InvalidEventAction), nameof(InvalidEventAction))]
public abstract record HistoryActionBase(DateTime TimeStamp);

public record EventMarkedAsFalseAction(DateTime TimeStamp, UserDescription Operator, string OperatorComment) : HistoryActionBase(TimeStamp);

public record EventMarkedAsDoubleAction(DateTime TimeStamp, UserDescription Operator, string OperatorComment) : HistoryActionBase(TimeStamp);

public record EventCapturedAction(DateTime TimeStamp, UserDescription Operator) : HistoryActionBase(TimeStamp);

public record EventReleasedAction(DateTime TimeStamp, UserDescription Operator, string OperatorComment) : HistoryActionBase(TimeStamp);

public record EventProcessingAction(DateTime TimeStamp, UserDescription Operator, string OperatorComment) : HistoryActionBase(TimeStamp);

public record EventHandledAction(DateTime TimeStamp, UserDescription Operator, string OperatorComment) : HistoryActionBase(TimeStamp);

public record EventExpiredAction(DateTime TimeStamp) : HistoryActionBase(TimeStamp);

public record EventEscalatedAction(DateTime TimeStamp) : HistoryActionBase(TimeStamp);

/// <summary>
/// Step of a kind the server does not know; only its time is kept.
/// </summary>
public record InvalidEventAction(DateTime TimeStamp) : HistoryActionBase(TimeStamp);
