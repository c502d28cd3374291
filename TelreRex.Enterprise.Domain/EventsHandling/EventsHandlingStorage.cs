using System.Linq.Expressions;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

public record ConfigGroupIdentity(ConfigGroupId Id, string Name);

/// <summary>
/// A handling group: the roles in priority order and the triggers whose alarms they handle.
/// </summary>
public record ConfigGroup(ConfigGroupId Id, string Name, IReadOnlyList<RoleEntry> Roles, IReadOnlyList<Trigger> Triggers);

/// <summary>
/// The whole alarm handling configuration.
/// </summary>
public record Config(IReadOnlyList<ConfigGroup> Groups);

public record ToDoListIdentity(ToDoListId Id, string Name);

public record ToDoList(ToDoListId Id, string Name, IReadOnlyList<string> Actions);

public abstract record Trigger(TriggerId Id, string Name, IReadOnlyList<IChannelId> Channels,
    HandlingEventSeverity Severity, TimeSpan SilenceTime, ToDoListIdentity? ToDoList);

/// <summary>
/// Raises an alarm on analytics events of one kind on the given channels that match Expression.
/// </summary>
public record AnalyticsEventTrigger(TriggerId Id, string Name, IReadOnlyList<IChannelId> Channels,
    AnalyticsEventKind EventKind, Expression? Expression, HandlingEventSeverity Severity, TimeSpan SilenceTime,
    ToDoListIdentity? ToDoList)
    : Trigger(Id, Name, Channels, Severity, SilenceTime, ToDoList);

/// <summary>
/// A stored trigger that can't be read as any known kind; Error tells why.
/// </summary>
public record InvalidTrigger(string Error, TriggerId Id, string Name, IReadOnlyList<IChannelId> Channels,
    HandlingEventSeverity Severity, TimeSpan SilenceTime, ToDoListIdentity? ToDoList)
    : Trigger(Id, Name, Channels, Severity, SilenceTime, ToDoList);

public record AddAnalyticsEventTriggerRequest(string Name, IReadOnlyList<IChannelId> Channels, AnalyticsEventKind EventKind,
    Expression? Expression, HandlingEventSeverity Severity, TimeSpan SilenceTime, ToDoListId? ToDoListId);

public record AddRoleEntryRequest(ConfigGroupId GroupId, RoleId RoleId, EscalateTimes EscalateTimes);

/// <param name="RolePriority">The new place of the role in the group; null keeps it.</param>
/// <param name="EscalateTimes">Null keeps the escalation times.</param>
public record UpdateRoleEntryRequest(ConfigGroupId GroupId, RoleId RoleId, uint? RolePriority,
    UpdateEscalateTimesRequest? EscalateTimes);

/// <summary>
/// Narrows a query of handled events; each Filter call adds a condition.
/// </summary>
public interface IHandlingEventsFilterBuilder
{
    void Abort(Action<IQueryBuilderReporter> reportError);

    IHandlingEventsFilterBuilder FilterByAction(Action<IHandlingEventsActionFilterBuilder> filterActions);

    IHandlingEventsFilterBuilder FilterByOperator(UserId userId);

    IHandlingEventsFilterBuilder FilterByStart(DateTime start);

    IHandlingEventsFilterBuilder FilterByEnd(DateTime end);

    IHandlingEventsFilterBuilder FilterByTrigger(IReadOnlyList<TriggerId> triggersIds);

    IHandlingEventsFilterBuilder FilterByMessage(string message);
}

/// <summary>
/// Picks the kinds of operator actions an event must have one of.
/// </summary>
public interface IHandlingEventsActionFilterBuilder
{
    IHandlingEventsActionFilterBuilder IncludeFalse();

    IHandlingEventsActionFilterBuilder IncludeDouble();

    IHandlingEventsActionFilterBuilder IncludeCaptured();

    IHandlingEventsActionFilterBuilder IncludeReleased();

    IHandlingEventsActionFilterBuilder IncludeProcess();

    IHandlingEventsActionFilterBuilder IncludeHandled();

    IHandlingEventsActionFilterBuilder IncludeReleaseBecauseOfExpired();

    IHandlingEventsActionFilterBuilder IncludeEscalated();
}

/// <summary>
/// The alarm handling configuration: groups, their roles and triggers, and the to-do lists.
/// </summary>
public interface IEventsHandlingConfigStorage
{
    event Action? ConfigGroupRolesChanged;

    event Action? ConfigGroupTriggersChanged;

    Task<Config?> TryGetEventsHandlingConfigAsync(IRepositoryReporter reporter, CancellationToken cancellationToken);

    Task<IReadOnlyList<ConfigGroupIdentity>?> TryGetGroupsNamesAsync(IRepositoryReporter reporter, CancellationToken cancellationToken);

    Task<ConfigGroup?> TryGetGroupAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter, CancellationToken cancellationToken);

    Task<ConfigGroup?> TryAddGroupAsync(AddGroupRequest request, IAddConfigGroupReporter reporter, CancellationToken cancellationToken);

    Task<ConfigGroupIdentity?> TryUpdateGroupAsync(ConfigGroupId groupId, string name, IConfigGroupOperationReporter reporter, CancellationToken cancellationToken);

    Task<bool> TryRemoveGroupAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter, CancellationToken cancellationToken);

    Task<IReadOnlyList<RoleEntry>?> TryGetGroupRolesAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter, CancellationToken cancellationToken);

    Task<RoleEntry?> TryAddRoleToGroupAsync(AddRoleEntryRequest request, IAddRoleEntryReporter reporter, CancellationToken cancellationToken);

    Task<RoleEntry?> TryUpdateRoleInGroupAsync(UpdateRoleEntryRequest request, IRoleEntryOperationReporter reporter, CancellationToken cancellationToken);

    Task<bool> TryRemoveRoleFromGroupAsync(ConfigGroupId groupId, RoleId roleId, IRoleEntryOperationReporter reporter, CancellationToken cancellationToken);

    Task<IReadOnlyList<Trigger>?> TryGetGroupTriggersAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter, CancellationToken cancellationToken);

    Task<Trigger?> TryGetGroupTriggerAsync(TriggerId triggerId, ITriggerOperationReporter reporter, CancellationToken cancellationToken);

    Task<AnalyticsEventTrigger?> TryAddTriggerToGroupAsync(ConfigGroupId groupId, AddAnalyticsEventTriggerRequest request, IAddTriggerReporter reporter, CancellationToken cancellationToken);

    Task<AnalyticsEventTrigger?> TryUpdateTriggerAsync(TriggerId triggerId, UpdateAnalyticsEventTriggerRequest request, ITriggerOperationReporter reporter, CancellationToken cancellationToken);

    Task<bool> TryRemoveAnalyticsTriggerFromGroupAsync(ConfigGroupId groupId, TriggerId triggerId, ITriggerOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// The triggers taken out of their groups and not yet deleted.
    /// </summary>
    Task<IReadOnlyList<TriggerIdentity>?> TryGetAllTriggersAsync(IRepositoryReporter reporter, CancellationToken cancellationToken);

    Task<IReadOnlyList<ToDoListIdentity>?> TryGetToDoListsNamesAsync(IRepositoryReporter reporter, CancellationToken cancellationToken);

    Task<ToDoList?> TryGetToDoListAsync(ToDoListId toDoListId, IToDoListReadOperationReporter reporter, CancellationToken cancellationToken);

    Task<ToDoList?> TryAddToDoListAsync(string name, IReadOnlyList<string> actions, IToDoListWriteOperationReporter reporter, CancellationToken cancellationToken);

    Task<ToDoList?> TryUpdateToDoListAsync(ToDoListId toDoListId, string? name, IReadOnlyList<string>? actions, IToDoListWriteOperationReporter reporter, CancellationToken cancellationToken);

    Task<bool> TryRemoveToDoListAsync(ToDoListId toDoListId, IRemoveToDoListReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Deletes the triggers taken out of their groups that no history refers to any more.
    /// </summary>
    Task ProcessMarkedAsRemoved(IRepositoryReporter reporter, CancellationToken cancellationToken);
}

/// <summary>
/// The journal of handled alarms.
/// </summary>
public interface IEventsHandlingHistoryStorage
{
    void UpdateSettings(TimeSpan archiveDepth);

    Task RemoveOutdated(DateTime now, IRepositoryReporter reporter, CancellationToken cancellationToken);

    Task RemoveByServer(IServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken);

    Task<HandlingEventHistoryBase?> TryGetEvent(HandlingEventId eventId, IEventsHandlingHistoryReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Null when the filter was aborted.
    /// </summary>
    Task<IReadOnlyList<HandlingEventHistoryBase>?> TryGetHistoryAsync(Action<IHandlingEventsFilterBuilder> tryBuildFilter, IQueryBuilderReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// The newest count events.
    /// </summary>
    Task<IReadOnlyList<HandlingEventHistoryBase>> TryGetInitialHistoryAsync(uint count, IRepositoryReporter reporter, CancellationToken cancellationToken);
}

public interface IEventsHandlingHistoryWriter
{
    Task<EventFullDescription> TryAddEvent(DateTime now, AnalyticsEvent<AnalyticsServerId> @event, Trigger trigger,
        TimeSpan? escalateTime, string channelName, IRepositoryReporter reporter, CancellationToken cancellationToken);

    Task<bool> TryAddNotification(HandlingEventNotification notification, IRepositoryReporter reporter, CancellationToken cancellationToken);
}

/// <summary>
/// The steps of an alarm's handling history as stored; operators are kept by id only.
/// </summary>
public record EventMarkedAsFalseAction(DateTime TimeStamp, UserId Operator, string OperatorComment) : HistoryActionBase(TimeStamp);

public record EventMarkedAsDoubleAction(DateTime TimeStamp, UserId Operator, string OperatorComment) : HistoryActionBase(TimeStamp);

public record EventCapturedAction(DateTime TimeStamp, UserId Operator) : HistoryActionBase(TimeStamp);

public record EventReleasedAction(DateTime TimeStamp, UserId Operator, string OperatorComment) : HistoryActionBase(TimeStamp);

public record EventProcessingAction(DateTime TimeStamp, UserId Operator, string OperatorComment) : HistoryActionBase(TimeStamp);

public record EventHandledAction(DateTime TimeStamp, UserId Operator, string OperatorComment) : HistoryActionBase(TimeStamp);

public record EventReleasedBecauseOfExpiredAction(DateTime TimeStamp) : HistoryActionBase(TimeStamp);

public record EventEscalatedAction(DateTime TimeStamp) : HistoryActionBase(TimeStamp);
