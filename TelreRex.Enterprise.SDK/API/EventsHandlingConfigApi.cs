using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.SDK.API.EventsHandlingConfigApi;

/// <summary>
/// Configuration group: the roles that handle its events and the triggers that raise them.
/// </summary>
public record Group(ConfigGroupId Id, string Name, IReadOnlyList<RoleEntry> Roles, IReadOnlyList<EventTrigger> Triggers);

/// <summary>
/// Role of a group with its name, priority and escalation times.
/// </summary>
public record RoleEntry(RoleId RoleId, string RoleName, byte Priority, EscalateTimes EscalateTimes);

/// <summary>
/// New group; roles and triggers left out make empty lists.
/// </summary>
public record AddGroupRequest(string Name, IReadOnlyList<AddRoleRequest>? Roles, IReadOnlyList<TriggerId>? Triggers);

/// <summary>
/// New name of a group; null changes nothing.
/// </summary>
public record UpdateGroupRequest(string? Name);

public record AddRoleRequest(RoleId RoleId, EscalateTimes EscalateTimes);

/// <summary>
/// Changes of a group's role; null values are kept as they are.
/// </summary>
public record UpdateRoleRequest(uint? Priority, UpdateEscalateTimesRequest? EscalateTimes);

/// <summary>
/// Channel a trigger listens to.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(AnalyticsServerChannelId), nameof(AnalyticsServerChannelId))]
public abstract record ChannelId;

public record AnalyticsServerChannelId(AnalyticsServerId ServerId, uint Index) : ChannelId;

/// <summary>
/// Channel a trigger listens to, with the server and channel titles.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(AnalyticsServerChannelIdentity), nameof(AnalyticsServerChannelIdentity))]
public abstract record ChannelIdentity;

public record AnalyticsServerChannelIdentity(AnalyticsServerId ServerId, uint Index, string? ServerTitle, string? ChannelTitle) : ChannelIdentity;

/// <summary>
/// Trigger of a group.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(AnalyticsEventTrigger), nameof(AnalyticsEventTrigger))]
[JsonDerivedType(typeof(InvalidEventTrigger), nameof(InvalidEventTrigger))]
public abstract record EventTrigger(TriggerIdentity Id, IReadOnlyList<ChannelIdentity> Channels, HandlingEventSeverity Severity, TimeSpan SilenceTime, ToDoListIdentity? ToDoList);

/// <summary>
/// Trigger on analytics events of one kind, filtered by an expression (null: every event).
/// </summary>
public record AnalyticsEventTrigger(TriggerIdentity Id, IReadOnlyList<ChannelIdentity> Channels, AnalyticsEventKind EventKind, JsonNode? Expression,
                                    HandlingEventSeverity Severity, TimeSpan SilenceTime, ToDoListIdentity? ToDoList)
    : EventTrigger(Id, Channels, Severity, SilenceTime, ToDoList);

/// <summary>
/// Trigger that could not be read; the error tells why.
/// </summary>
public record InvalidEventTrigger(string Error, TriggerIdentity Id, IReadOnlyList<ChannelIdentity> Channels, HandlingEventSeverity Severity,
                                  TimeSpan SilenceTime, ToDoListIdentity? ToDoList)
    : EventTrigger(Id, Channels, Severity, SilenceTime, ToDoList);

[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(AddAnalyticsServerEventTriggerRequest), nameof(AddAnalyticsServerEventTriggerRequest))]
public abstract record AddEventTriggerRequest;

public record AddAnalyticsServerEventTriggerRequest(string Name, IReadOnlyList<ChannelId> Channels, AnalyticsEventKind EventKind, JsonNode? Expression,
                                                    HandlingEventSeverity Severity, TimeSpan SilenceTime, ToDoListId? ToDoListId)
    : AddEventTriggerRequest;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(UpdateAnalyticsServerEventTriggerRequest), nameof(UpdateAnalyticsServerEventTriggerRequest))]
public abstract record UpdateEventTriggerRequest;

/// <summary>
/// Changes of an analytics trigger. A value left out is not changed; for the expression and the
/// to-do list, which may be cleared with null, "left out" is told by the undefined values below.
/// </summary>
public record UpdateAnalyticsServerEventTriggerRequest : UpdateEventTriggerRequest
{
    public static readonly JsonNode UndefinedExpression = JsonValue.Create("undefined")!;

    public static readonly ToDoListId UndefinedToDoList = default;

    public string? Name { get; init; }

    public IReadOnlyList<ChannelId>? Channels { get; init; }

    public AnalyticsEventKind? EventKind { get; init; }

    public JsonNode? Expression { get; init; } = UndefinedExpression;

    public HandlingEventSeverity? Severity { get; init; }

    public TimeSpan? SilenceTime { get; init; }

    public ToDoListId? ToDoListId { get; init; } = UndefinedToDoList;
}

/// <summary>
/// New to-do list: its name and the actions an operator goes through (left out: none).
/// </summary>
public record AddToDoListRequest(string Name, IReadOnlyList<string>? Actions);

/// <summary>
/// Changes of a to-do list; null values are kept as they are.
/// </summary>
public record UpdateToDoListRequest(string? Name, IReadOnlyList<string>? Actions);
