using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// One step of an alarm's handling history.
/// </summary>
public abstract record HistoryActionBase(DateTime TimeStamp);

/// <summary>
/// A role taking part in a handling group, with its priority and escalation times.
/// </summary>
public record RoleEntry(RoleId RoleId, byte Priority, EscalateTimes EscalateTimes);

/// <summary>
/// Failures while to-do lists are read.
/// </summary>
public interface IToDoListReadOperationReporter : IRepositoryReporter
{
    void ToDoListNotFound(ToDoListId toDoListId);

    void InvalidToDoListName(string name);
}

/// <summary>
/// Failures while the alarm handling report is built.
/// </summary>
public interface IReportBuilderReporter : ICommonReporter
{
}
