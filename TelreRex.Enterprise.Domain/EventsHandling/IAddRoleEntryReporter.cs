/*
 * Adds to config group reporting the case where a role entry is already in the group, passing
 * along the group id, the group name and the role.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

public interface IAddRoleEntryReporter : IConfigGroupOperationReporter
{
    void RoleEntryAlreadyExistInGroup(ConfigGroupId groupId, string groupName, RoleId roleId);
}
