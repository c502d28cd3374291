/*
 * Combines config group reporting with to-do list read reporting, and adds the case of an invalid
 * trigger name.
 */
namespace TelreRex.Enterprise.Domain.EventsHandling;

public interface IAddTriggerReporter : IConfigGroupOperationReporter, IToDoListReadOperationReporter
{
    void InvalidTriggerName(string requestName);
}
