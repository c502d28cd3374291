/*
 * Serves as the reporter for operations on one config group, adding the group-not-found case to
 * repository reporting.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

public interface IConfigGroupOperationReporter : IRepositoryReporter
{
    void GroupNotFound(ConfigGroupId groupId);
}
