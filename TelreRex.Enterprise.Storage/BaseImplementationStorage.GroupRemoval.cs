using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage
{
    /// <summary>
    /// Removes a group with its role entries. Its triggers lose their group, which marks them as
    /// removed, as TryRemoveAnalyticsTriggerFromGroupAsync does for one trigger, so
    /// ProcessMarkedAsRemoved deletes them once no history refers to them.
    /// </summary>
    public async Task<bool> TryRemoveGroupAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        await using DBContext deleteContext = GetContext();

        EventsHandlingConfigGroupDTO? groupDto = await deleteContext.EventsHandlingConfigGroups
            .Include(g => g.Triggers)
            .FirstOrDefaultAsync(g => g.Id == groupId.InternalId, cancellationToken);

        if (groupDto == null)
        {
            reporter.GroupNotFound(groupId);
            return false;
        }

        foreach (TriggerDTO trigger in groupDto.Triggers)
        {
            trigger.ToDoListId = null;
        }

        deleteContext.EventsHandlingConfigGroups.Remove(groupDto);
        await deleteContext.SaveChangesAsync(cancellationToken);

        ConfigGroupRolesChanged?.Invoke();
        ConfigGroupTriggersChanged?.Invoke();
        return true;
    }
}
