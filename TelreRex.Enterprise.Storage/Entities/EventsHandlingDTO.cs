/*
 * Defines the EF Core entities for event handling: configuration groups with their role entries
 * and triggers, the channels and to-do list a trigger refers to, and the history of handled
 * events. Triggers, channel sets and history rows are abstract bases with concrete kinds. The
 * static Create methods build new rows by setting navigations and values while leaving Id at its
 * default.
 */
using NodaTime;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Storage.Entities.EventsHandling;

/// <summary>
/// A group of alarm triggers and the roles that handle them. RolesOrder keeps the roles' ids in
/// priority order.
/// </summary>
public class EventsHandlingConfigGroupDTO
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Only ids are kept here, apart from Roles, so the priority order does not depend on the order
    /// in which EF Core loads the Roles collection.
    /// </summary>
    public List<Guid> RolesOrder { get; set; } = [];

    public List<RoleEntryDTO> Roles { get; set; } = [];

    public List<TriggerDTO> Triggers { get; set; } = [];

    public static EventsHandlingConfigGroupDTO Create(string name) => new() { Name = name };
}

public class RoleEntryDTO
{
    public Guid GroupId { get; set; }

    public Guid RoleId { get; set; }

    public EventsHandlingConfigGroupDTO Group { get; set; } = null!;

    /// <summary>
    /// Holds one Duration per severity level; Create takes them in the order low, medium, high,
    /// critical.
    /// </summary>
    public Duration LowSeverityEscalateTime { get; set; }

    public Duration MediumSeverityEscalateTime { get; set; }

    public Duration HighSeverityEscalateTime { get; set; }

    public Duration CriticalSeverityEscalateTime { get; set; }

    /// <summary>
    /// GroupId copies group.Id as it stands at the call. Because the Group navigation is set too,
    /// EF Core can keep the key in step with the group.
    /// </summary>
    public static RoleEntryDTO Create(EventsHandlingConfigGroupDTO group, Guid roleId,
        Duration low, Duration medium, Duration high, Duration critical) =>
        new()
        {
            Group = group,
            GroupId = group.Id,
            RoleId = roleId,
            LowSeverityEscalateTime = low,
            MediumSeverityEscalateTime = medium,
            HighSeverityEscalateTime = high,
            CriticalSeverityEscalateTime = critical,
        };
}

/// <summary>
/// A trigger; a null GroupId marks a trigger removed from its group and waiting for deletion.
/// </summary>
public abstract class TriggerDTO
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public HandlingEventSeverity Severity { get; set; }

    public Duration SilenceTime { get; set; }

    public Guid? GroupId { get; set; }

    public EventsHandlingConfigGroupDTO? Group { get; set; }

    /// <summary>
    /// Each entry names one server and the channel indices on it, so a trigger that watches several
    /// servers has one ChannelsDTO per server.
    /// </summary>
    public List<ChannelsDTO> Channels { get; set; } = [];

    public Guid? ToDoListId { get; set; }

    public ToDoListDTO? ToDoList { get; set; }
}

public class AnalyticsEventTriggerDTO : TriggerDTO
{
    public string EventKind { get; set; } = string.Empty;

    /// <summary>
    /// The condition as the JSON of TelreRex.Enterprise.Expressions; null means none.
    /// </summary>
    public string? Expression { get; set; }

    public static AnalyticsEventTriggerDTO Create(EventsHandlingConfigGroupDTO group, List<ChannelsDTO> channels,
        string eventKind, string? expression, string name, HandlingEventSeverity severity, Duration silenceTime) =>
        new()
        {
            Group = group,
            Channels = channels,
            EventKind = eventKind,
            Expression = expression,
            Name = name,
            Severity = severity,
            SilenceTime = silenceTime,
        };
}

public class ExternalSignalEventTriggerDTO : TriggerDTO
{
    public string EventKind { get; set; } = string.Empty;

    public string? Expression { get; set; }
}

/// <summary>
/// The channels of one server that a trigger watches.
/// </summary>
public abstract class ChannelsDTO
{
    public int Id { get; set; }

    public Guid TriggerId { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public byte[] ChannelIndices { get; set; } = [];
}

/// <summary>
/// Neither subclass adds members, so the concrete type alone tells analytics-server channel sets
/// from video-server ones.
/// </summary>
public class AnalyticsServerChannelsDTO : ChannelsDTO;

public class VideoServerChannelsDTO : ChannelsDTO;

public class ToDoListDTO
{
    /// <summary>
    /// EF Core uses this; code creates lists through the other constructor.
    /// </summary>
    private ToDoListDTO()
    {
    }

    public ToDoListDTO(string name, string actions)
    {
        Name = name;
        Actions = actions;
    }

    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The list's actions joined by '\n'.
    /// </summary>
    public string Actions { get; set; } = string.Empty;
}

public abstract class HandlingEventHistoryDTO
{
    public Guid Id { get; set; }

    public LocalDateTime TimeStamp { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public Guid EventId { get; set; }

    public string EventKind { get; set; } = string.Empty;

    public IEventArgs? Args { get; set; }

    public Guid TriggerId { get; set; }

    public TriggerDTO? Trigger { get; set; }

    public List<HistoryActionBaseDTO> Actions { get; set; } = [];
}

public class AnalyticsServerHandlingEventHistoryDTO : HandlingEventHistoryDTO
{
    /// <summary>
    /// Stored as int while Create takes uint. The cast keeps small values, so 5 stays 5, but in an
    /// unchecked context values above int.MaxValue turn negative.
    /// </summary>
    public int ChannelIndex { get; set; }

    public static AnalyticsServerHandlingEventHistoryDTO Create(LocalDateTime timeStamp, string serverId, uint channelIndex,
        Guid eventId, string eventKind, IEventArgs? args, Guid triggerId) =>
        new()
        {
            TimeStamp = timeStamp,
            ServerId = serverId,
            ChannelIndex = (int)channelIndex,
            EventId = eventId,
            EventKind = eventKind,
            Args = args,
            TriggerId = triggerId,
        };
}
