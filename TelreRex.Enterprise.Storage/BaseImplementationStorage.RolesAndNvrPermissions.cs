using System.Globalization;

using Microsoft.EntityFrameworkCore;

using TelreRex.Enterprise.Domain;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Expressions;
using TelreRex.Enterprise.Storage.Entities;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage :
    IStorage,
    IVideoServersConfigurationRepository,
    IAnalyticsServersConfigurationRepository,
    IUsersRepository,
    IRolesRepository,
    IChannelsReservingConfigStorage,
    IChannelsReservingStateStorage,
    IChannelsReservingHistoryStorage,
    IUserActionsRepository,
    IUserActionsWriter,
    IEventsHandlingConfigStorage,
    IEventsHandlingHistoryStorage,
    IEventsHandlingHistoryWriter,
    INvrServersConfigurationRepository
{
    #region IRolesRepository

    public async Task<bool> TryUpdateRoleRelationsAsync(
        RoleId id,
        RoleRelations relations,
        IRoleOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        RoleGraphEntry roleInfo;
        DBContext updateContext = GetContext();
        await using (updateContext.ConfigureAwait(false)) {
            // Both collections are loaded so assigning a new list replaces the stored links
            // instead of only adding to them.
            RoleDTO? roleDto = updateContext.Roles
                .Include(r => r.Users)
                .Include(r => r.ParentRoles)
                .Include(r => r.Roles)
                .FirstOrDefault(r => r.Id == id.InternalId);
            if (roleDto == null) {
                reporter.RoleNotFound();
                return false;
            }

            // A null list leaves parent roles untouched, while an empty list clears them. Ids with
            // no matching row are dropped silently, so passing three ids where one is unknown
            // links only two.
            if (relations.ParentRoles is not null) {
                var parentRolesIds = relations.ParentRoles.Select(r => r.InternalId);
                roleDto.ParentRoles = await updateContext.Roles
                    .Where(r => parentRolesIds.Contains(r.Id))
                    .ToListAsync(cancellationToken);
            }

            // Same rule as parent roles: null keeps the current users, empty removes every user
            // from the role, and unknown user ids are ignored.
            if (relations.Users is not null) {
                var usersIds = relations.Users.Select(r => r.InternalId);
                roleDto.Users = await updateContext.Users
                    .Where(r => usersIds.Contains(r.Id))
                    .ToListAsync(cancellationToken);
            }

            await updateContext.SaveChangesAsync(cancellationToken)
                .ConfigureAwait(false);
            // Built from the tracked entity after saving, so the entry reflects the replaced
            // users. Roles is included in this query, so the child-role list is complete.
            roleInfo = CreateRoleGraphEntry(roleDto);
        }

        // Raised only after the context is disposed and the save succeeded, so handlers never see
        // a change that failed to persist; a not-found role returns before this and raises
        // nothing.
        RoleRelationsChanged?.Invoke(roleInfo);
        return true;
    }

#if STORAGE_REPEATS // repeat of UpdateRolePropertiesAsync in .TriggerAndRoleUpdates.cs
    public async Task<bool> TryUpdateRolePropertiesAsync(
        RoleId id,
        RolePropertiesUpdateRequest properties,
        ICreateOrUpdateRoleReporter reporter,
        CancellationToken cancellationToken)
    {
        DBContext updateContext = GetContext();
        await using (updateContext.ConfigureAwait(false)) {
            RoleDTO? roleDto = await updateContext.Roles
                .Include(r => r.ParentRoles)
                .FirstOrDefaultAsync(r => r.Id == id.InternalId, cancellationToken);
            if (roleDto == null) {
                reporter.RoleNotFound();
                return false;
            }

            // The name check compares the lowercased stored name with the invariant-culture
            // lowercase of the new name, excluding this role itself, so renaming "Admins" to
            // "admins" is allowed but taking another role's name in different case is not. It is
            // skipped when no name is given.
            var parentRoles = properties.Name is not null && await updateContext.Roles.AnyAsync(
                r => r.Id != roleDto.Id && r.InternalNameLower == properties.Name.ToLower(CultureInfo.InvariantCulture),
                cancellationToken);
            if (parentRoles) {
                reporter.DuplicateName();
                return false;
            }

            // Only supplied properties are written; a request with neither leaves the row
            // unchanged but still raises the event.
            if (properties.Name is not null) {
                roleDto.Name = properties.Name;
            }

            if (properties.Permissions is not null) {
                roleDto.Permissions  = properties.Permissions.Value;
            }

            await updateContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        // Name and permissions are passed as given in the request, so either may be null when that
        // property was not changed.
        RolePropertiesChanged?.Invoke(
            new RoleIdentity(id, properties.Name),
            properties.Permissions);
        return true;

    }
#endif

    public async Task<bool> TryDeleteRoleAsync(RoleId id, IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        RoleIdentity deletedIdentity;
        DBContext deleteContext = GetContext();
        await using (deleteContext.ConfigureAwait(false)) {
            RoleDTO? role = await deleteContext.Roles.FirstOrDefaultAsync(r => r.Id == id.InternalId, cancellationToken);
            if (role is null) {
                reporter.RoleNotFound();
                return false;
            }

            deleteContext.Roles.Remove(role);
            await deleteContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // The name is read from the entity loaded before removal, since the event needs it
            // after the row is gone.
            deletedIdentity = new RoleIdentity(id, role.Name);
        }

        // Raised only after a successful delete; a missing role reports not found and raises
        // nothing.
        RoleRemoved?.Invoke(deletedIdentity);
        return true;
    }

    public async Task<IReadOnlyList<RoleDescription>> GetRolesAsync(
        string? filter,
        IRolesOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        DBContext readContext = GetContext();
        await using (readContext.ConfigureAwait(false)) {
            // The filter is passed straight into the query; parent roles are included because
            // ToRoleDescription reads them.
            var result = await readContext.Roles
                .Include(user => user.ParentRoles)
                .Where(r => filter == null || EF.Functions.ILike(r.Name, $"%{filter}%"))
                .ToListAsync()
                .ConfigureAwait(false);
            return result.Select(r => r.ToRoleDescription()).ToArray();
        }
    }

    public async Task<RoleDescription?> TryGetRoleAsync(
        RoleId roleId,
        IRoleOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        DBContext readContext = GetContext();
        await using (readContext.ConfigureAwait(false)) {
            var description = readContext.Roles
                .AsNoTracking()
                .Include(r => r.ParentRoles)
                .FirstOrDefault(r => r.Id == roleId.InternalId);
            if (description is null) {
                reporter.RoleNotFound();
                return null;
            }

            return description.ToRoleDescription();
        }
    }

    public async Task<IDictionary<RoleId, string>> TryGetRolesNamesAsync(
        IReadOnlyList<RoleId> rolesIds,
        IRolesOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        // Materialized to a list so the provider can translate Contains into an IN query. Ids with
        // no role are simply absent from the result, and an empty input gives an empty dictionary.
        List<Guid> ids = rolesIds.Select(id => id.InternalId).ToList();
        DBContext readContext = GetContext();
        await using (readContext.ConfigureAwait(false)) {
            var query = readContext.Roles.AsNoTracking().Where(r => ids.Contains(r.Id));
            return query.ToDictionary(dto => new RoleId(dto.Id), dto => dto.Name);
        }
    }

    public async Task<RoleGraphEntry?> TryGetRoleFullInfoAsync(
        RoleId roleId,
        IRoleOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        DBContext readContext = GetContext();
        await using (readContext.ConfigureAwait(false)) {
            // Roles, users and parent roles are all included because CreateRoleGraphEntry reads
            // each of them; a missing include would yield empty lists instead of an error.
            var description = readContext.Roles
                .AsNoTracking()
                .Include(r => r.ParentRoles)
                .Include(r => r.Roles)
                .Include(r => r.Users)
                .FirstOrDefault(r => r.Id == roleId.InternalId);
            if (description is null) {
                reporter.RoleNotFound();
                return null;
            }

            return CreateRoleGraphEntry(description);
        }
    }

    /// <summary>
    /// Users are identified by login only, with an empty display name.
    /// </summary>
    private static RoleGraphEntry CreateRoleGraphEntry(RoleDTO roleDto) =>
        new(roleDto.ToRoleDescription(),
            roleDto.Users
                .Select(r => new UserIdentity(new UserId(r.Id), new UserName(String.Empty, r.Login)))
                .ToArray(),
            roleDto.Roles
                .Select(r => new RoleIdentity(new RoleId(r.Id), r.Name))
                .ToArray());

    public async Task<IReadOnlyList<RoleDescription>?> TryGetDirectRolesForUserAsync(
        UserId userId,
        IUserOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        DBContext readContext = GetContext();
        await using (readContext.ConfigureAwait(false)) {
            // ThenInclude loads each role's parents, which ToRoleDescription needs. Only roles
            // assigned directly to the user are returned, not roles inherited through parents.
            var user = readContext.Users
                .AsNoTracking()
                .Include(user => user.Roles)
                .ThenInclude(role => role.ParentRoles)
                .FirstOrDefault(user => user.Id == userId.InternalId);
            if (user is null) {
                reporter.UserNotFound();
                return null;
            }

            return user.Roles.Select(r => r.ToRoleDescription()).ToArray();
        }
    }

    #endregion

    #region INvrServersConfigurationRepository

    /// <summary>
    /// Ids that fail to parse are reported and skipped rather than aborting, so the result can be
    /// shorter than the input.
    /// </summary>
    private IReadOnlyList<AnalyticsServerId> ConvertToServerIds(
        IReadOnlyList<AnalyticsServerPermissionDTO> dtos,
        IRepositoryReporter reporter)
    {
        var result = new List<AnalyticsServerId>(dtos.Count);
        foreach (var dto in dtos) {
            if (AnalyticsServerId.TryCreate(dto.InternalId, out var serverId)) {
                result.Add(serverId);
            } else {
                reporter.DatabaseIntegrityViolated($"'{dto.InternalId}' isn't VideoServerId");
            }
        }
        return result;
    }

    public event NvrServerPermissionsChangedHandler? NvrServerPermissionsChanged;

    public async Task<IReadOnlyList<NvrServerId>?> TryGetNvrServersAsync(
        RoleId roleId,
        IRoleOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        DBContext readContext = GetContext();
        await using (readContext.ConfigureAwait(false)) {
            // A role with no NVR permissions yields an empty list, while a missing role yields
            // null after reporting.
            var role = await readContext.Roles
                .AsNoTracking()
                .Include(r => r.NvrServersPermissions)
                .FirstOrDefaultAsync(r => r.Id == roleId.InternalId, cancellationToken);
            if (role is null) {
                reporter.RoleNotFound();
                return null;
            }

            return role.NvrServersPermissions
                .Select(p => new NvrServerId(Guid.Parse(p.InternalId)))
                .ToList();
        }
    }

    public async Task<NvrServerPermissions?> TryGetServerPermissionsAsync(
        RoleId roleId,
        NvrServerId serverId,
        IServerPermissionsOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        DBContext readContext = GetContext();
        await using (readContext.ConfigureAwait(false)) {
            var role = await readContext.Roles
                .AsNoTracking()
                .Include(r => r.NvrServersPermissions)
                .FirstOrDefaultAsync(r => r.Id == roleId.InternalId, cancellationToken);
            if (role is null) {
                reporter.RoleNotFound(roleId);
                return null;
            }

            // The role and the server are checked separately, so callers can tell an unknown role
            // from a server this role has no permissions for.
            NvrServerPermissionDTO? serverPermissions = role.NvrServersPermissions
                .FirstOrDefault(r => r.InternalId == serverId.InternalId);
            if (serverPermissions is null) {
                reporter.ServerNotFound();
                return null;
            }

            return Convert(serverPermissions);
        }
    }

    #endregion
}
