using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging;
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

public abstract partial class BaseImplementationStorage : IStorage
{
    /// <summary>
    /// Returns one level of the tree. A null groupId gives the root level, with users and groups
    /// that have no parent. Otherwise it gives the direct users and subgroups of that group. An
    /// unknown group is reported and gives an empty node with no description.
    /// </summary>
    public async Task<UserTreeNode> GetTreeItemAsync(UserGroupId? groupId, IUserGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        if (groupId is null)
        {
            // The root level is defined by a missing Group navigation, so Include is needed for
            // the null test to refer to the related row.
            var rootUsersDto = await readContext.Users
                .Include(r => r.Group)
                .Where(r => r.Group == null)
                .ToListAsync(cancellationToken);

            var rootGroupsDto = await readContext.Groups
                .Include(r => r.ParentGroup)
                .Where(r => r.ParentGroup == null)
                .ToListAsync(cancellationToken);

            return new UserTreeNode(
                null,
                rootUsersDto.Select(r =>
                {
                    return r.ToUserDescription();
                }).ToArray(),
                rootGroupsDto.Select(r =>
                {
                    return new UserGroupDescription(new UserGroupId(r.Id), r.Name);
                }).ToArray()
            );
        }
        else
        {
            // Both collections are included so the direct members can be read from the loaded
            // group without another query.
            var foundGroup = await readContext.Groups
                .Include(r => r.Users)
                .Include(r => r.Groups)
                .FirstOrDefaultAsync(r => r.Id == groupId.Value.InternalId, cancellationToken);

            if (foundGroup is null)
            {
                reporter.UserGroupNotFound();
                return new UserTreeNode(null, [], []);
            }

            var usersDto = foundGroup.Users;
            var groupsDto = foundGroup.Groups;

            return new UserTreeNode(
                new UserGroupDescription(new UserGroupId(foundGroup.Id), foundGroup.Name),
                usersDto.Select(r =>
                {
                    return r.ToUserDescription();
                }).ToArray(),
                groupsDto.Select(r =>
                {
                    return new UserGroupDescription(new UserGroupId(r.Id), r.Name);
                }).ToArray()
            );
        }
    }

    public async Task<UserDescription?> TryGetUserByNameAsync(UserName name, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        var foundUser = await TryGetUserByNameInternalAsync(name.Name, cancellationToken);

        if (foundUser is null)
        {
            reporter.UserNotFound();

            return null;
        }

        return foundUser.ToUserDescription();
    }

    public async Task<UserDescription?> TryGetUserByIdAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        var foundUser = await readContext.Users.FirstOrDefaultAsync(r => r.Id == userId.InternalId, cancellationToken);

        if (foundUser is null)
        {
            reporter.UserNotFound();

            return null;
        }

        return foundUser.ToUserDescription();
    }

    private async Task<UserDTO?> TryGetUserByNameInternalAsync(string login, CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        var foundUser = await readContext.Users.FirstOrDefaultAsync(r => r.Login == login, cancellationToken);

        return foundUser;
    }

    /// <summary>
    /// Creates a user and returns its description. It returns null when the login already exists,
    /// whether that is found by the lookup or by the unique constraint on save.
    /// </summary>
    public async Task<UserDescription?> TryAddUserAsync(UserName name, string password, UserGroupId? groupId, string? profileName, ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken)
    {
        using var readContext = GetContext();

        // A groupId that matches no group leaves foundGroup null, so the user is created with no
        // group.
        var foundGroup = groupId is not null ? await readContext.Groups.FirstOrDefaultAsync(r => r.Id == groupId.Value.InternalId, cancellationToken) : null;

        // This lookup runs on its own context. Another insert can still land between this check
        // and the save, and the catch below covers that case.
        var foundUser = await TryGetUserByNameInternalAsync(name.Name, cancellationToken);

        if (foundUser is not null)
        {
            reporter.UserWithTheSameNameAlreadyExist(name);

            return null;
        }

        // Only the salted hash is stored; the plain password is not kept on the entity.
        var passwordHash = GeneratePasswordHashUsingSalt(password);

        var userDTO = new UserDTO(name.Name, passwordHash, foundGroup)
        {
            ProfileName = profileName ?? "",
        };

        readContext.Users.Add(userDTO);

        try
        {
            await readContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            // The event fires only after the row is saved, so subscribers never see a user that
            // failed to persist.
            UserAdded?.Invoke(userDTO.ToUserIdentity());

            return userDTO.ToUserDescription();
        }
        catch (DbUpdateException ex)
        {
            // Npgsql puts the constraint name in the inner exception; the outer message is the
            // fallback.
            var message = ex.InnerException?.Message ?? ex.Message;

            // Either constraint name counts as a duplicate login. Any other database failure is
            // rethrown.
            if (message.Contains("UK_Users_Name") || message.Contains("UC_Users_Name"))
            {
                reporter.UserWithTheSameNameAlreadyExist(name);

                return null;
            }

            throw;
        }
    }

    /// <summary>
    /// Applies only the properties whose IsSet flag is true and leaves unset ones unchanged. An
    /// unknown id is reported and returns false.
    /// </summary>
    public async Task<bool> TryUpdateUserAsync(UserId userId, UserPropertiesUpdateRequest userProperties, ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken)
    {
        using var updateContext = GetContext();

        var foundUser = await updateContext.Users.FirstOrDefaultAsync(r => r.Id == userId.InternalId, cancellationToken);

        if (foundUser is null)
        {
            reporter.UserNotFound();

            return false;
        }

        if (userProperties.Password.IsSet)
        {
            // A new password is hashed with a fresh salt the same way as on creation.
            foundUser.PasswordHash = GeneratePasswordHashUsingSalt(userProperties.Password.Value);
        }

        if (userProperties.DisplayName.IsSet)
        {
            foundUser.DisplayName = userProperties.DisplayName.Value;
        }

        if (userProperties.Properties?.ProfileName is not null)
        {
            foundUser.ProfileName = userProperties.Properties.ProfileName;
        }

        if (userProperties.Properties?.UseAuthServer is { } useAuthServer)
        {
            foundUser.UseAuthServer = useAuthServer;
        }

        if (userProperties.Login is not null)
        {
            foundUser.Login = userProperties.Login.Name;
        }

        if (userProperties.Properties?.LocalSecurity is { } localSecurity)
        {
            (foundUser.PutWatermark, foundUser.ForbidSnapshots, foundUser.ForbidArchiveExport, foundUser.ForbidReports, foundUser.ForbidSettings) =
                (localSecurity.PutWatermark, localSecurity.ForbidSnapshots, localSecurity.ForbidArchiveExport, localSecurity.ForbidReports, localSecurity.ForbidSettings);
        }

        try
        {
            await updateContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            // The event is raised only after a successful save.
            UserUpdated?.Invoke(foundUser.ToUserIdentity());
            UserPropertiesChanged?.Invoke(foundUser.ToUserDescription());
            if (userProperties.Properties?.LocalSecurity is not null)
                UserLocalSecurityChanged?.Invoke(new UserLocalSecurity(foundUser.ToUserIdentity(), foundUser.ToUserDescription().Properties.LocalSecurity));

            return true;
        }
        catch (DbUpdateException ex)
        {
            var message = ex.InnerException?.Message ?? ex.Message;

            // A save that breaks the login uniqueness constraint is reported as a duplicate. Other
            // failures are rethrown.
            if (message.Contains("UK_Users_Name") || message.Contains("UC_Users_Name"))
            {
                reporter.UserWithTheSameNameAlreadyExist(new UserName(string.Empty, foundUser.Login));

                return false;
            }

            throw;
        }
    }

    /// <summary>
    /// Removes the user row and raises UserRemoved after the save. An unknown id is reported and
    /// returns false.
    /// </summary>
    public async Task<bool> TryDeleteUserAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        await using var deleteContext = GetContext();

        var userDto = deleteContext.Users.FirstOrDefault(r => r.Id == userId.InternalId);

        if (userDto is null)
        {
            reporter.UserNotFound();

            return false;
        }

        deleteContext.Users.Remove(userDto);

        await deleteContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        UserRemoved?.Invoke(userDto.ToUserIdentity());

        return true;
    }

    /// <summary>
    /// Unknown login and wrong password go to separate reporter calls, and both return null.
    /// </summary>
    public async Task<UserIdentity?> TryAuthenticateAsync(UserName login, string password, IUserLoginReporter reporter, CancellationToken cancellationToken)
    {
        using var readContext = GetContext();

        // The group is loaded so the returned identity can carry the user's group.
        var userDto = await readContext.Users.Include(r => r.Group)
            .FirstOrDefaultAsync(r => r.Login == login.Name, cancellationToken);

        if (userDto is null)
        {
            reporter.UserNotFound();

            return null;
        }

        if (!VerifyPassword(password, userDto))
        {
            reporter.InvalidPassword();

            return null;
        }

        return userDto.ToUserIdentity();
    }

    /// <summary>
    /// Creates a group under parentGroupId, or at the root when it is null. Names are checked
    /// against all groups, not only siblings.
    /// </summary>
    public async Task<UserGroupDescription?> TryAddUserGroupAsync(string name, UserGroupId? parentGroupId, ICreateOrUpdateUserGroupReporter reporter, CancellationToken cancellationToken)
    {
        using var createContext = GetContext();

        GroupDTO? foundGroup = null;

        // A parent id that matches no group leaves foundGroup null, so the group is created at the
        // root.
        if (parentGroupId is not null)
        {
            foundGroup = await createContext.Groups.FirstOrDefaultAsync(r => r.Id == parentGroupId.Value.InternalId, cancellationToken);
        }

        var existGroup = await createContext.Groups.FirstOrDefaultAsync(r => r.Name == name, cancellationToken);

        if (existGroup is not null)
        {
            reporter.UserGroupWithTheSameNameAlreadyExist(name);

            return null;
        }

        var group = new GroupDTO(name, foundGroup);

        createContext.Groups.Add(group);

        try
        {
            await createContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            // The second argument is the parent's identity, or null for a root group.
            UserGroupAdded?.Invoke(group.ToUserGroupIdentity(), foundGroup?.ToUserGroupIdentity());

            return new UserGroupDescription(group.ToUserGroupIdentity(), group.Name);
        }
        catch (DbUpdateException ex)
        {
            var message = ex.InnerException?.Message ?? ex.Message;

            // A race on the group name constraint is reported as a duplicate. Other failures are
            // rethrown.
            if (message.Contains("UK_Groups_Name") || message.Contains("UC_Groups_Name"))
            {
                reporter.UserGroupWithTheSameNameAlreadyExist(name);

                return null;
            }

            throw;
        }
    }

    public async Task<bool> TryUpdateUserGroupAsync(UserGroupId groupId, UserGroupProperties properties, ICreateOrUpdateUserGroupReporter reporter, CancellationToken cancellationToken)
    {
        using var updateContext = GetContext();

        // ParentGroup is included so that clearing it on the null path is tracked as a change.
        var foundGroup = await updateContext.Groups
            .Include(g => g.ParentGroup)
            .FirstOrDefaultAsync(r => r.Id == groupId.InternalId, cancellationToken);

        if (foundGroup is null)
        {
            reporter.UserGroupNotFound();

            return false;
        }

        // ParentGroupId has three states. Unset keeps the parent, set to null moves the group to
        // the root, and set to an id reparents it. When that id is unknown, the method reports and
        // returns before anything is saved.
        if (properties.ParentGroupId.IsSet)
        {
            if (properties.ParentGroupId.Value is not null)
            {
                var foundParentGroupId = await updateContext.Groups.FirstOrDefaultAsync(r => r.Id == properties.ParentGroupId.Value.Value.InternalId, cancellationToken);

                if (foundParentGroupId is null)
                {
                    reporter.UserGroupNotFound();

                    return false;
                }

                foundGroup.ParentGroup = foundParentGroupId;
            }
            else
            {
                foundGroup.ParentGroup = null;
            }
        }

        if (properties.Name.IsSet)
        {
            foundGroup.Name = properties.Name.Value;
        }

        try
        {
            await updateContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            UserGroupUpdated?.Invoke(foundGroup.ToUserGroupIdentity());

            return true;
        }
        catch (DbUpdateException ex)
        {
            var message = ex.InnerException?.Message ?? ex.Message;

            // The schema names the unique index on the group name IX_Groups_Name.
            if (message.Contains("IX_Groups_Name"))
            {
                reporter.UserGroupWithTheSameNameAlreadyExist(foundGroup.Name);

                return false;
            }

            if (ex is DbUpdateConcurrencyException)
            {
                reporter.UserGroupNotFound();

                return false;
            }

            throw;
        }
    }

    /// <summary>
    /// Deletes a group only when it has no direct users; subgroups are not checked here.
    /// The database refuses a group that still has subgroups.
    /// </summary>
    public async Task<bool> TryDeleteUserGroupAsync(UserGroupId groupId, IDeleteUserGroupReporter reporter, CancellationToken cancellationToken)
    {
        using var deleteContext = GetContext();

        var foundGroup = await deleteContext.Groups.Include(r => r.Users).FirstOrDefaultAsync(r => r.Id == groupId.InternalId, cancellationToken);

        if (foundGroup is null)
        {
            reporter.UserGroupNotFound();

            return false;
        }

        if (foundGroup.Users.Count > 0)
        {
            reporter.UserGroupContainsChildren();

            return false;
        }

        deleteContext.Remove(foundGroup);

        try
        {
            await deleteContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateException)
        {
            reporter.UserGroupContainsChildren();

            return false;
        }

        UserGroupRemoved?.Invoke(foundGroup.ToUserGroupIdentity());

        return true;
    }

    /// <summary>
    /// This storage keeps no cache, so this completes at once.
    /// </summary>
    public Task UpdateCacheAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Role existence is not checked here; the task completes at once.
    /// </summary>
    public Task CheckRolesStillExist(IReadOnlyList<RoleIdentity> roles, IRolesOperationReporter reporter, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

#if STORAGE_REPEATS // repeat of GetUsersByNameAsync in .UsersByName.cs, whose tree items are the domain's User and Group
    /// <summary>
    /// Returns users whose login contains the filter. Root users come first, then group nodes built
    /// from the groups of the matched users. Every group is loaded once and scanned in memory.
    /// </summary>
    public async Task<IEnumerable<TreeItem<Entity>>> GetUsersByNameAsync(string filter, IUserGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
        using var readContext = GetContext();

        var usersDto = await readContext.Users
            .Include(r => r.Group)
            .Where(r => r.Login.Contains(filter))
            .ToListAsync(cancellationToken);

        var groupsDto = await readContext.Groups.ToListAsync(cancellationToken);

        if (usersDto.Count == 0 && groupsDto.Count == 0)
        {
            return [];
        }

        // The dictionary is keyed by group id as a string. It holds each matched user's group node
        // and that group's direct child groups that have neither users nor subgroups.
        var emptyGroupsNode = new Dictionary<string, TreeItem<Entity>>();
        // The queue holds nodes of empty groups waiting to be pruned.
        var levelEmptyGroups = new Queue<TreeItem<Entity>>();
        
        var rootTreeItems = new List<TreeItem<Entity>>();

        foreach (var itemUserDto in usersDto)
        {
            var userDescription = itemUserDto.ToUserDescription();

            if (itemUserDto.Group is not null)
            {
                var groupUserDescription = new UserGroupDescription(itemUserDto.Group.ToUserGroupIdentity(), itemUserDto.Group.Name);

                TreeItem<Entity> groupTreeItem;

                // The first user of a group builds the node and its empty child nodes. Later users
                // of the same group reuse the node, so children are not added twice.
                if (!emptyGroupsNode.TryGetValue(itemUserDto.GroupId.ToString(), out var value))
                {
                    groupTreeItem = new TreeItem<Entity>(groupUserDescription, []);

                    foreach (var itemGroupDto in groupsDto)
                    {
                        var groupDescription = new UserGroupDescription(itemGroupDto.ToUserGroupIdentity(), itemGroupDto.Name);

                        if (itemGroupDto.ParentGroupId != itemUserDto.Group.Id)
                        {
                            continue;
                        }

                        var treeItem = new TreeItem<Entity>(groupDescription, []);

                        // A child group with no users and no subgroups is both indexed and queued
                        // for pruning.
                        if (itemGroupDto.Users.Count == 0 && itemGroupDto.Groups.Count == 0)
                        {
                            emptyGroupsNode.Add(itemGroupDto.Id.ToString(), treeItem);

                            levelEmptyGroups.Enqueue(treeItem);
                        }

                        groupTreeItem.Children.Add(treeItem);
                    }

                    emptyGroupsNode.Add(itemUserDto.GroupId.ToString()!, groupTreeItem);
                }
                else
                {
                    groupTreeItem = value;
                }

                groupTreeItem.Children.Add(new TreeItem<Entity>(userDescription, null));
            }
            else
            {
                rootTreeItems.Add(new TreeItem<Entity>(userDescription, null));
            }
        }

        // Each queued empty group is dropped from the dictionary and from its parent's children.
        // Its childless subgroups are queued in turn, but those new nodes are never indexed.
        while (levelEmptyGroups.Count > 0)
        {
            var item = levelEmptyGroups.Dequeue();

            // Only group nodes are queued, so any other item type throws.
            if (item.Item is not UserGroupDescription groupDescription)
            {
                throw new InvalidCastException();
            }

            emptyGroupsNode.Remove(groupDescription.Id.InternalId.ToString());

            if (groupDescription.ParentGroup is not null && 
                emptyGroupsNode.TryGetValue(
                        groupDescription.ParentGroup.Value.InternalId.ToString(), 
                        out var parentTreeItem))
            {
                parentTreeItem.Children.Remove(item);
            }

            foreach (var itemGroupDto in groupsDto)
            {
                var groupDtoDescription = new UserGroupDescription(itemGroupDto.ToUserGroupIdentity(), itemGroupDto.Name);

                if (groupDtoDescription.ParentGroup == groupDescription.Id)
                {
                    var treeItem = new TreeItem<Entity>(groupDtoDescription, []);

                    if (itemGroupDto.Groups.Count == 0)
                    {
                        levelEmptyGroups.Enqueue(treeItem);
                    }
                }
            }
        }

        // Holds ids of dictionary nodes that received another node as a child. Those ids are left
        // out of the top-level result.
        HashSet<string> includeId = new();

        foreach (var item in emptyGroupsNode.Values)
        {
            if (item.Item is not UserGroupDescription groupDescription)
            {
                continue;
            }

            // A node whose own id is already recorded is not attached to its parent again.
            if (!includeId.Contains(groupDescription.Id.InternalId.ToString()))
            {
                if (groupDescription.ParentGroup is not null && emptyGroupsNode.TryGetValue(groupDescription.ParentGroup.Value.InternalId.ToString(), out var parentTreeItem))
                {
                    if (!includeId.Contains(parentTreeItem.Item.Id.InternalId.ToString()))
                    {
                        includeId.Add(parentTreeItem.Item.Id.InternalId.ToString());
                    }

                    parentTreeItem.Children.Add(item);
                }
            }
        }

        // The sequence is lazy over the dictionary and set, and both are complete by this point.
        return rootTreeItems.Concat(from r in emptyGroupsNode
                                    where !includeId.Contains(r.Key)
                                    select r.Value);
    }
#endif

    public async Task<UserIdentity?> TryGetUserIdentityByIdAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        var foundUser = await readContext.Users
            .FirstOrDefaultAsync(r => r.Id == userId.InternalId, cancellationToken);

        if (foundUser is null)
        {
            reporter.UserNotFound();

            return null;
        }

        return foundUser.ToUserIdentity();
    }

    /// <summary>
    /// Connected users are not checked here; the task completes at once.
    /// </summary>
    public Task CheckConnectedUserStillExist(IReadOnlyList<UserId> connectedUsers, IUsersOperationReporter reporter, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Moves a user into a group, or to the root when groupId is null. An unknown user or group is
    /// reported and nothing is saved.
    /// </summary>
    public async Task<bool> TryMoveUserToGroupAsync(UserId userId, UserGroupId? groupId, IMoveUserToGroupReporter reporter, CancellationToken cancellationToken)
    {
        await using var updateContext = GetContext();

        // Group is included so that clearing it on the null path is tracked as a change.
        var foundUser = await updateContext.Users
            .Include(u => u.Group)
            .FirstOrDefaultAsync(r => r.Id == userId.InternalId, cancellationToken);

        if (foundUser is null)
        {
            reporter.UserNotFound();

            return false;
        }

        if (groupId is not null)
        {
            var foundGroup = updateContext.Groups.FirstOrDefault(r => r.Id == groupId.Value.InternalId);

            if (foundGroup is null)
            {
                reporter.UserGroupNotFound();

                return false;
            }

            foundUser.Group = foundGroup;
        }
        else
        {
            if (foundUser.Group is not null)
            { 
                foundUser.Group = null;
            }
        }

        await updateContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return true;
    }

    #region VideoServers

    /// <summary>
    /// The interface events forward to private events so that subscriptions go through one place.
    /// </summary>
    event Action<VideoServerId, VideoServerConfiguration> IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.ServerAdded
    {
        add => VideoServerAdded += value;
        remove => VideoServerAdded -= value;
    }

    event Action<VideoServerId, VideoServerConfiguration, VideoServerConfiguration> IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.ServerUpdated
    {
        add => VideoServerUpdated += value;
        remove => VideoServerUpdated -= value;
    }

    event Action<VideoServerId> IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.ServerRemoved
    {
        add => VideoServerRemoved += value;
        remove => VideoServerRemoved -= value;
    }

    private event Action<VideoServerId, VideoServerConfiguration>? VideoServerAdded;
    private event Action<VideoServerId, VideoServerConfiguration, VideoServerConfiguration>? VideoServerUpdated;
    private event Action<VideoServerId>? VideoServerRemoved;

    RepositoryCapabilities IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.Capabilities { get; } = new RepositoryCapabilities();

    public async Task<IReadOnlyList<VideoServerIdentity>> GetAllAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        // AsNoTracking is used because the configurations are only read and converted, never saved
        // back.
        var servers = await readContext.ServerConfigurations.AsNoTracking().ToListAsync(cancellationToken);

        return ConvertToServersIdentities(servers, reporter);
    }

    #endregion
}
