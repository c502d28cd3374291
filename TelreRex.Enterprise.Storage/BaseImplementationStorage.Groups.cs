/*
 * Reads and edits event-handling configuration groups, the ordered role entries inside them, and
 * the triggers attached to them, using Entity Framework Core. Each public method opens its own
 * context through GetContext and disposes it when done. A missing group, a missing role entry or a
 * duplicate entry is handed to the caller's reporter, and the method returns null or false instead
 * of throwing. Role order is kept as a separate list of role ids on the group (RolesOrder), and a
 * role's priority is its index in that list, so adding, moving or removing an entry also edits
 * that list. The methods that change role entries raise ConfigGroupRolesChanged once their save
 * has finished.
 */
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using NodaTime;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage
{
    public async Task<ConfigGroup?> TryGetGroupAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
        await using DBContext readContext = GetContext();

        // Roles are loaded together with the group, while triggers come from a separate query
        // below and are attached to the untracked DTO so that Convert receives a complete graph.
        EventsHandlingConfigGroupDTO? groupDto = await readContext.EventsHandlingConfigGroups
            .AsNoTracking()
            .Include(g => g.Roles)
            .FirstOrDefaultAsync(g => g.Id == groupId.InternalId, cancellationToken);

        if (groupDto == null)
        {
            reporter.GroupNotFound(groupId);
            return null;
        }

        // Only the in-memory DTO is filled here. Because the query is untracked, nothing is
        // written back.
        groupDto.Triggers = await readContext.EventsHandlingTriggers
            .AsNoTracking()
            .Where(t => t.GroupId == groupId.InternalId)
            .Include(t => t.Channels)
            .ToListAsync(cancellationToken);

        // The to-do list identities are read through the same context and passed to Convert along
        // with the group.
        ToDoListIdentity[] toDoLists = await GetToDoListsNamesInternal(readContext, cancellationToken);

        return Convert(groupDto, toDoLists, reporter);
    }

    public async Task<ConfigGroupIdentity?> TryUpdateGroupAsync(ConfigGroupId groupId, string name, IConfigGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
        await using DBContext updateContext = GetContext();

        EventsHandlingConfigGroupDTO? groupDto = await updateContext.EventsHandlingConfigGroups
            .FirstOrDefaultAsync(g => g.Id == groupId.InternalId, cancellationToken);

        if (groupDto == null)
        {
            reporter.GroupNotFound(groupId);
            return null;
        }

        // The database is only written when the name actually differs. Either way, the returned
        // identity carries the requested name.
        if (groupDto.Name != name)
        {
            groupDto.Name = name;
            await updateContext.SaveChangesAsync(cancellationToken);
        }

        return new ConfigGroupIdentity(groupId, name);
    }

    public async Task<IReadOnlyList<RoleEntry>?> TryGetGroupRolesAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
        await using DBContext readContext = GetContext();

        Entities.EventsHandling.EventsHandlingConfigGroupDTO? groupDto = await readContext.EventsHandlingConfigGroups
            .AsNoTracking()
            .Where(dto => dto.Id == groupId.InternalId)
            .Include(g => g.Roles)
            .FirstOrDefaultAsync(cancellationToken);

        if (groupDto == null)
        {
            reporter.GroupNotFound(groupId);
            return null;
        }

        // Entries are sorted by the position of their RoleId in RolesOrder. For example,
        // RolesOrder [7, 3, 5] yields roles 7, 3, 5. A role absent from RolesOrder gets IndexOf -1
        // and sorts ahead of all listed roles.
        return groupDto.Roles
            .Order(Comparer<Entities.EventsHandling.RoleEntryDTO>.Create((x, y) =>
            {
                return groupDto.RolesOrder
                    .IndexOf(x.RoleId)
                    .CompareTo(groupDto.RolesOrder
                        .IndexOf(y.RoleId));
            }))
            .Select(Convert)
            .ToList();
    }

    public async Task<RoleEntry?> TryAddRoleToGroupAsync(AddRoleEntryRequest request, IAddRoleEntryReporter reporter, CancellationToken cancellationToken)
    {
        ConfigGroupId groupId = request.GroupId;
        RoleId roleId = request.RoleId;

        await using DBContext writeContext = GetContext();

        Entities.EventsHandling.EventsHandlingConfigGroupDTO? groupDto = await writeContext.EventsHandlingConfigGroups
            .Where(dto => dto.Id == groupId.InternalId)
            .FirstOrDefaultAsync(cancellationToken);

        if (groupDto == null)
        {
            reporter.GroupNotFound(groupId);
            return null;
        }

        (Entities.EventsHandling.RoleEntryDTO roleDto, int index) = AddRoleToGroupInternal(new RoleEntry(request.RoleId, 0, request.EscalateTimes), groupDto, roleId, writeContext);

        // A false result from SaveChangesAnd ends the call with null, before the event fires. The
        // predicate passed in matches the role entries' primary-key constraint, and the callback
        // reports the entry as already present in the group.
        if (!await SaveChangesAnd(
            exception => CheckConstraintViolation(exception, "PK_EventsHandlingRolesEntries"),
            writeContext,
            () => reporter.RoleEntryAlreadyExistInGroup(groupId, groupDto.Name, roleId),
            cancellationToken)) return null;

        RoleEntry roleEntry = Convert(roleDto, index);

        // Raised only after a successful save, so listeners read committed data.
        ConfigGroupRolesChanged?.Invoke();

        return roleEntry;
    }

    /// <summary>
    /// The role id is appended to the end of RolesOrder, so a new entry gets the largest index,
    /// whatever priority the passed RoleEntry holds. For example, with RolesOrder [7, 3], adding
    /// role 5 gives index 2. Nothing is saved here: the group change and the new entry are only
    /// staged in the caller's context.
    /// </summary>
    private static (Entities.EventsHandling.RoleEntryDTO RoleDto, int Index) AddRoleToGroupInternal(RoleEntry roleEntry, Entities.EventsHandling.EventsHandlingConfigGroupDTO groupDto, RoleId roleId, DBContext writeContext)
    {
        groupDto.RolesOrder.Add(roleEntry.RoleId.InternalId);
        int index = groupDto.RolesOrder.Count - 1;

        EscalateTimes escalateTimes = roleEntry.EscalateTimes;
        Entities.EventsHandling.RoleEntryDTO roleDto = Entities.EventsHandling.RoleEntryDTO.Create(groupDto, roleId.InternalId,
            Duration.FromTimeSpan(escalateTimes.Low), Duration.FromTimeSpan(escalateTimes.Medium),
            Duration.FromTimeSpan(escalateTimes.High), Duration.FromTimeSpan(escalateTimes.Critical));

        writeContext.EventsHandlingRolesEntries.Add(roleDto);

        return (roleDto, index);
    }

    public async Task<RoleEntry?> TryUpdateRoleInGroupAsync(UpdateRoleEntryRequest request, IRoleEntryOperationReporter reporter, CancellationToken cancellationToken)
    {
        ConfigGroupId groupId = request.GroupId;
        RoleId roleId = request.RoleId;

        await using DBContext updateContext = GetContext();

        // The entry is matched on both group and role. Including Group loads the tracked group, so
        // the edit to its RolesOrder is saved together with the entry.
        Entities.EventsHandling.RoleEntryDTO? roleDto = await updateContext.EventsHandlingRolesEntries
            .Where(dto => dto.Group.Id == groupId.InternalId && dto.RoleId == roleId.InternalId)
            .Include(dto => dto.Group)
            .FirstOrDefaultAsync(cancellationToken);

        if (roleDto == null)
        {
            reporter.RoleNotFoundInGroup(groupId, roleId);
            return null;
        }

        if (request.RolePriority != null)
        {
            roleDto.Group.RolesOrder.Remove(roleId.InternalId);
            // To move a role, its id is first removed and then reinserted at the requested
            // priority, clamped to the list length. For example, with [7, 3, 5] and role 7 moved
            // to priority 10, removal leaves [3, 5], and Min(2, 10) = 2 gives [3, 5, 7].
            roleDto.Group.RolesOrder.Insert(Math.Min(roleDto.Group.RolesOrder.Count, (int)request.RolePriority.Value), roleId.InternalId);
        }

        if (request.EscalateTimes != null)
        {
            if (request.EscalateTimes.Low != null)
            {
                // Each severity is written only when the request supplies it and the value differs
                // from the stored one. A null field leaves the stored duration unchanged.
                if (roleDto.LowSeverityEscalateTime != Duration.FromTimeSpan(request.EscalateTimes.Low.Value))
                    roleDto.LowSeverityEscalateTime = Duration.FromTimeSpan(request.EscalateTimes.Low.Value);
            }

            if (request.EscalateTimes.Medium != null)
            {
                if (roleDto.MediumSeverityEscalateTime != Duration.FromTimeSpan(request.EscalateTimes.Medium.Value))
                    roleDto.MediumSeverityEscalateTime = Duration.FromTimeSpan(request.EscalateTimes.Medium.Value);
            }

            if (request.EscalateTimes.High != null)
            {
                if (roleDto.HighSeverityEscalateTime != Duration.FromTimeSpan(request.EscalateTimes.High.Value))
                    roleDto.HighSeverityEscalateTime = Duration.FromTimeSpan(request.EscalateTimes.High.Value);
            }

            if (request.EscalateTimes.Critical != null)
            {
                if (roleDto.CriticalSeverityEscalateTime != Duration.FromTimeSpan(request.EscalateTimes.Critical.Value))
                    roleDto.CriticalSeverityEscalateTime = Duration.FromTimeSpan(request.EscalateTimes.Critical.Value);
            }
        }

        // The save runs even when nothing changed. The returned index is read from the edited
        // RolesOrder, so it reflects any move.
        await updateContext.SaveChangesAsync(cancellationToken);
        RoleEntry roleEntry = Convert(roleDto, roleDto.Group.RolesOrder.IndexOf(roleId.InternalId));
        ConfigGroupRolesChanged?.Invoke();

        return roleEntry;
    }

    public async Task<bool> TryRemoveRoleFromGroupAsync(ConfigGroupId groupId, RoleId roleId, IRoleEntryOperationReporter reporter, CancellationToken cancellationToken)
    {
        await using DBContext deleteContext = GetContext();

        Entities.EventsHandling.RoleEntryDTO? roleDto = await deleteContext.EventsHandlingRolesEntries
            .Where(dto => dto.Group.Id == groupId.InternalId && dto.RoleId == roleId.InternalId)
            .Include(dto => dto.Group)
            .FirstOrDefaultAsync(cancellationToken);

        if (roleDto == null)
        {
            reporter.RoleNotFoundInGroup(groupId, roleId);
            return false;
        }

        // Removing the id shifts every later role up by one priority. The list edit and the entry
        // deletion are committed in one SaveChangesAsync.
        roleDto.Group.RolesOrder.Remove(roleId.InternalId);
        deleteContext.EventsHandlingRolesEntries.Remove(roleDto);
        await deleteContext.SaveChangesAsync(cancellationToken);
        ConfigGroupRolesChanged?.Invoke();

        return true;
    }

    public async Task<IReadOnlyList<Trigger>?> TryGetGroupTriggersAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
        await using DBContext readContext = GetContext();

        TriggerDTO[] dtos = await readContext.EventsHandlingTriggers
            .AsNoTracking()
            .Where(dto => dto.GroupId == groupId.InternalId)
            .Include(t => t.Channels)
            .ToArrayAsync(cancellationToken);

        // An empty result means either a group with no triggers or no such group. Existence is
        // checked only in that case, so an existing group without triggers yields an empty list
        // rather than null.
        if (dtos.Length == 0)
        {
            bool groupExists = readContext.EventsHandlingConfigGroups
                .Any(g => g.Id == groupId.InternalId);

            if (!groupExists)
            {
                reporter.GroupNotFound(groupId);
                return null;
            }
        }

        ToDoListIdentity[] toDoLists = await GetToDoListsNamesInternal(readContext, cancellationToken);

        return dtos
            .Select(t => Convert(t, toDoLists.FirstOrDefault(l => l.Id.InternalId == t.ToDoListId), reporter))
            .ToList();
    }
}
