using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Failures while to-do lists are added or changed.
/// </summary>
public interface IToDoListWriteOperationReporter : IToDoListReadOperationReporter
{
}

/// <summary>
/// Failures while a to-do list is removed.
/// </summary>
public interface IRemoveToDoListReporter : IToDoListReadOperationReporter
{
    /// <summary>
    /// A trigger still uses the list.
    /// </summary>
    void ListOccupied(ToDoListId toDoListId);
}

/// <summary>
/// Failures while a role entry of a handling group is changed or removed.
/// </summary>
public interface IRoleEntryOperationReporter : IConfigGroupOperationReporter
{
    void RoleNotFoundInGroup(ConfigGroupId groupId, RoleId roleId);
}

/// <summary>
/// Failures while a trigger of a handling group is read, changed or removed.
/// </summary>
public interface ITriggerOperationReporter : IConfigGroupOperationReporter, IToDoListReadOperationReporter
{
    void TriggerNotFound(TriggerId triggerId);

    void InvalidTriggerName(string name);

    /// <summary>
    /// A stored trigger could not be read or written as expected.
    /// </summary>
    void UnexpectedError(string message);
}

/// <summary>
/// Failures while the alarm handling history is read.
/// </summary>
public interface IEventsHandlingHistoryReporter : IRepositoryReporter
{
    void EventNotFound(HandlingEventId eventId);
}

/// <summary>
/// Failures of an operator's action on one alarm.
/// </summary>
public interface IEventsHandlingReporter : ICommonReporter
{
    void EventNotFound(HandlingEventId eventId);

    /// <summary>
    /// The alarm's state or the operator doesn't allow the action.
    /// </summary>
    void ActionNotAllowed(HandlingEventId eventId);
}

/// <summary>
/// Log of the dispatcher that delivers alarms to operators.
/// </summary>
public interface IHandlingEventsDispatcherLogger
{
}
