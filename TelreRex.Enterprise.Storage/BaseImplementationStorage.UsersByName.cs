using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage //-V3073
{
#if STORAGE_REPEATS // repeat of GetRolesAsync in .RolesAndNvrPermissions.cs
    async Task<IReadOnlyList<RoleDescription>> IRolesRepository.Read(string? filter)
    {
        await using var context = GetContext();

        try
        {
            var roles = context.Roles
                .Include(r => r.ParentRoles)
                .AsNoTracking();

            if (!string.IsNullOrEmpty(filter))
                roles = roles.Where(r => EF.Functions.ILike(r.Name, $"%{filter}%"));

            return roles
                .Select(r => r.ToRoleDescription())
                .ToList();
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Read roles exception");
            throw;
        }
    }
#endif
    
    public async Task<IEnumerable<TreeItem<Entity>>> GetUsersByNameAsync(string filter, IUserGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
        await using var context = GetContext();

        try
        {
            var items = new List<TreeItem<Entity>>();
            // All groups are loaded into this context first so that, with change tracking, each
            // loaded user gets its Group and that group's ParentGroup filled in without an
            // Include.
            var groups = await context.Groups.ToListAsync(cancellationToken);

            // A null filter becomes "%%", which matches every non-null login, so null and empty
            // both return all users.
            var users = await context.Users
                .Where(r => EF.Functions.ILike(r.Login, $"%{filter}%"))
                .ToListAsync(cancellationToken);

            // With no matching users the result is empty, even if groups exist.
            if (!users.Any())
                return items;

            // Users without a group go first, as top-level items ahead of any group.
            var systemUsers = users
                .Where(r => r.Group == null)
                .ToArray();

            if (systemUsers.Any())
                items.AddRange(systemUsers.Select(GetUser));

            // Grouping is by the Group instance, so one tracked group yields one bucket.
            var userGroups = users
                .Where(r => r.Group != null)
                .GroupBy(r => r.Group)
                .ToArray();

            if (!userGroups.Any())
                return items;

            foreach (var userGroup in userGroups)
            {
                if (userGroup.Key is null)
                    continue;

                // Top-level groups are built here with empty strings for the two text fields;
                // nested ones go through CreateUserGroup.
                if (userGroup.Key.ParentGroup is null)
                {
                    items.Add(new TreeItem<Entity>(
                        new Group(new UserGroupId(userGroup.Key.Id), userGroup.Key.Name, string.Empty, string.Empty),
                        userGroup.Select(GetUser)));

                    continue;
                }

                items.Add(GetGroupWithParents(userGroup.Key, userGroup
                    .Select(r => r)));
            }

            return items;
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Users read exception");
            throw;
        }
    }
    
#if STORAGE_REPEATS // a history no interface declares
    async Task IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.DeleteHistory(IServerId serverId,
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();

        try
        {
            // ExecuteDeleteAsync issues one DELETE directly, bypassing the change tracker, so no
            // SaveChanges is needed.
            await context.VideoServersConfigHistory
                .Where(dto => dto.ServerId == serverId.ToString())
                .ExecuteDeleteAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Videoserver history delete exception");
            throw;
        }
    }
#endif
    
#if STORAGE_REPEATS // a history no interface declares
    async Task IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.DeleteHistory(DateTime now,
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();

        try
        {
            // The bound is inclusive: entries stamped exactly at now are removed too.
            await context.VideoServersConfigHistory
                .Where(dto => dto.Timestamp <= now)
                .ExecuteDeleteAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Videoserver histoty clear exception");
            throw;
        }
    }
#endif
}
