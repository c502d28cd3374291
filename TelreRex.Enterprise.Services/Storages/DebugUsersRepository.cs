/*
 * Keeps users and groups in two dictionaries under one lock and answers every repository call with
 * an already completed task. Failures go to the caller's reporter and give null or false instead
 * of throwing. Users are found by name with a linear scan. Each entry keeps the password exactly
 * as given and an optional group. Groups form a tree through their parent ids. All three events
 * are raised after the lock is released, so a handler that calls back into the repository does not
 * run under it.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.Storages;

/// <summary>
/// In-memory users and groups for debugging. Every instance starts with the same debug user
/// (fixed id, name "debug", password "debug"), the one DebugRolesRepository puts in its role, so
/// separate instances agree on it. Everything added lives until the process ends.
/// </summary>
public class DebugUsersRepository : IUsersRepository
{
    private static readonly UserId DebugUserId = new(Guid.Parse("d3b06000-0000-4000-8000-000000000001"));

    /// <summary>
    /// Base properties for every user: an empty profile name, no auth server and all five local
    /// security flags false; added users change only the profile name.
    /// </summary>
    private static readonly SubjectProperties DefaultProperties =
        new(string.Empty, UseAuthServer: false, new SubjectLocalSecurity(false, false, false, false, false));

    /// <summary>
    /// Guards both dictionaries. The lock is reentrant, so FindByName can take it again inside
    /// methods that already hold it.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// Keyed by id only, so unique names depend on the checks in TryAddUserAsync and
    /// TryUpdateUserAsync.
    /// </summary>
    private readonly Dictionary<UserId, Entry> _users = [];
    /// <summary>
    /// A group whose parent id is null is a root group.
    /// </summary>
    private readonly Dictionary<UserGroupId, UserGroupProperties> _groups = [];

    public DebugUsersRepository()
    {
        User = new UserDescription(new UserIdentity(DebugUserId, UserName.Parse("debug")), DefaultProperties);
        // The debug user has no group, so it shows up among the root users of
        // GetTreeItemAsync(null).
        _users.Add(DebugUserId, new Entry(User, "debug", null));
    }

    /// <summary>
    /// The debug user every instance starts with.
    /// </summary>
    public UserDescription User { get; }

    public event Action<UserIdentity>? UserRemoved;

    public event Action<UserDescription>? UserPropertiesChanged;

    public event Action<UserLocalSecurity>? UserLocalSecurityChanged;

    public UserRepositoryCapabilities Capabilities { get; } = new(CanWrite: true);

    /// <summary>
    /// A null groupId lists root users and root groups. An unknown id is reported and gives an
    /// empty node with no group.
    /// </summary>
    public Task<UserTreeNode> GetTreeItemAsync(UserGroupId? groupId, IUserGroupOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        lock (_syncRoot)
        {
            UserGroupDescription? group = null;
            if (groupId is { } id)
            {
                if (!_groups.TryGetValue(id, out var properties))
                {
                    reporter.UserGroupNotFound();
                    return Task.FromResult(new UserTreeNode(null, [], []));
                }

                group = new UserGroupDescription(id, properties.Name.Value!);
            }

            var users = _users.Values.Where(u => u.GroupId == groupId).Select(u => u.Description).ToList();
            // With a null groupId this matches the groups whose parent is null, which are the
            // roots.
            var groups = _groups.Where(g => g.Value.ParentGroupId.Value == groupId)
                .Select(g => new UserGroupDescription(g.Key, g.Value.Name.Value!)).ToList();
            return Task.FromResult(new UserTreeNode(group, users, groups));
        }
    }

    public Task<UserDescription> TryGetUserByNameAsync(UserName name, IUserOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        var user = FindByName(name);
        if (user == null)
            reporter.UserNotFound();
        // A user that is not found yields a completed task holding null; the ! only silences the
        // nullable warning.
        return Task.FromResult(user?.Description)!;
    }

    /// <summary>
    /// Goes through TryGetUserByIdAsync, so a missing user is reported once and gives a null
    /// identity.
    /// </summary>
    public async Task<UserIdentity> TryGetUserIdentityByIdAsync(UserId userId, IUserOperationReporter reporter,
        CancellationToken cancellationToken) =>
        (await TryGetUserByIdAsync(userId, reporter, cancellationToken))?.UserIdentity!;

    public Task<UserDescription> TryGetUserByIdAsync(UserId userId, IUserOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        Entry? user;
        // Only the lookup holds the lock; the report is made outside it.
        lock (_syncRoot)
            _users.TryGetValue(userId, out user);
        if (user == null)
            reporter.UserNotFound();
        return Task.FromResult(user?.Description)!;
    }

    public Task<UserDescription> TryAddUserAsync(UserName name, string password, UserGroupId? groupId,
        string profileName, ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken)
    {
        lock (_syncRoot)
        {
            // The name check and the Add share one lock, so two concurrent adds with the same name
            // cannot both succeed.
            if (FindByName(name) != null)
            {
                reporter.UserWithTheSameNameAlreadyExist(name);
                return Task.FromResult<UserDescription>(null!);
            }

            // A null groupId puts the user at the root.
            if (groupId is { } id && !_groups.ContainsKey(id))
            {
                reporter.UserGroupNotFound();
                return Task.FromResult<UserDescription>(null!);
            }

            // The new user gets a fresh random id.
            var description = new UserDescription(new UserIdentity(new UserId(Guid.NewGuid()), name),
                DefaultProperties with { ProfileName = profileName });
            _users.Add(description.UserIdentity.Id, new Entry(description, password, groupId));
            return Task.FromResult(description);
        }
    }

    public Task<bool> TryUpdateUserAsync(UserId userId, UserPropertiesUpdateRequest userProperties,
        ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken)
    {
        Entry updated;
        lock (_syncRoot)
        {
            if (!_users.TryGetValue(userId, out var entry))
            {
                reporter.UserNotFound();
                return Task.FromResult(false);
            }

            // Keeping one's own current name is allowed, because then the entry found by name is
            // this same user.
            if (userProperties.Login is { } newName && FindByName(newName) is { } other && other != entry)
            {
                reporter.UserWithTheSameNameAlreadyExist(newName);
                return Task.FromResult(false);
            }

            var properties = entry.Description.Properties;
            var request = userProperties.Properties;
            // Each of the three properties left null in the request keeps its current value; a
            // null request keeps all three.
            properties = new SubjectProperties(
                request?.ProfileName ?? properties.ProfileName,
                request?.UseAuthServer ?? properties.UseAuthServer,
                request?.LocalSecurity ?? properties.LocalSecurity);
            var description = new UserDescription(
                entry.Description.UserIdentity with { UserName = userProperties.Login ?? entry.Description.UserIdentity.UserName },
                properties);
            // The password changes only when the request sets it. The group always stays the same.
            updated = entry with { Description = description, Password = userProperties.Password.IsSet ? userProperties.Password.Value! : entry.Password };
            _users[userId] = updated;
        }

        // UserLocalSecurityChanged fires whenever the request carries local security, even if the
        // value is unchanged.
        UserPropertiesChanged?.Invoke(updated.Description);
        if (userProperties.Properties?.LocalSecurity is { } localSecurity)
            UserLocalSecurityChanged?.Invoke(new UserLocalSecurity(updated.Description.UserIdentity, localSecurity));
        return Task.FromResult(true);
    }

    public Task<bool> TryDeleteUserAsync(UserId userId, IUserOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        Entry? removed;
        lock (_syncRoot)
            _users.Remove(userId, out removed);

        if (removed == null)
        {
            reporter.UserNotFound();
            return Task.FromResult(false);
        }

        UserRemoved?.Invoke(removed.Description.UserIdentity);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Compares the stored plain password with ordinal string equality. An unknown name and a wrong
    /// password are reported differently, and both give null.
    /// </summary>
    public Task<UserIdentity> TryAuthenticateAsync(UserName login, string password, IUserLoginReporter reporter,
        CancellationToken cancellationToken)
    {
        var user = FindByName(login);
        if (user == null)
        {
            reporter.UserNotFound();
            return Task.FromResult<UserIdentity>(null!);
        }

        if (user.Password != password)
        {
            reporter.InvalidPassword();
            return Task.FromResult<UserIdentity>(null!);
        }

        return Task.FromResult(user.Description.UserIdentity);
    }

    /// <summary>
    /// Only the parent is checked, so group names may repeat.
    /// </summary>
    public Task<UserGroupDescription> TryAddUserGroupAsync(string name, UserGroupId? parentGroupId,
        ICreateOrUpdateUserGroupReporter reporter, CancellationToken cancellationToken)
    {
        lock (_syncRoot)
        {
            if (parentGroupId is { } parent && !_groups.ContainsKey(parent))
            {
                reporter.UserGroupNotFound();
                return Task.FromResult<UserGroupDescription>(null!);
            }

            var id = new UserGroupId(Guid.NewGuid());
            _groups.Add(id, new UserGroupProperties(name, parentGroupId));
            return Task.FromResult(new UserGroupDescription(id, name));
        }
    }

    public Task<bool> TryUpdateUserGroupAsync(UserGroupId groupId, UserGroupProperties properties,
        ICreateOrUpdateUserGroupReporter reporter, CancellationToken cancellationToken)
    {
        lock (_syncRoot)
        {
            if (!_groups.TryGetValue(groupId, out var current))
            {
                reporter.UserGroupNotFound();
                return Task.FromResult(false);
            }

            // Unset members keep the current ones.
            properties = new UserGroupProperties(properties.Name.IsSet ? properties.Name : current.Name,
                properties.ParentGroupId.IsSet ? properties.ParentGroupId : current.ParentGroupId);

            // A group can't move under itself or its own subgroups.
            var parent = properties.ParentGroupId.Value;
            // Climbs from the new parent up to a root. Meeting groupId on the way means a cycle.
            // For example, with B under A, moving A under B visits B and then A, so the move is
            // refused. A parent that does not exist ends the climb the same way. The climb stops
            // because the stored tree has no cycles.
            while (parent is { } p)
            {
                if (p == groupId || !_groups.TryGetValue(p, out var parentProperties))
                {
                    reporter.UserGroupNotFound();
                    return Task.FromResult(false);
                }

                parent = parentProperties.ParentGroupId.Value;
            }

            _groups[groupId] = properties;
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Removes the group, its subgroups and the users in them.
    /// </summary>
    public Task<bool> TryDeleteUserGroupAsync(UserGroupId groupId, IDeleteUserGroupReporter reporter,
        CancellationToken cancellationToken)
    {
        List<Entry> removedUsers;
        lock (_syncRoot)
        {
            if (!_groups.ContainsKey(groupId))
            {
                reporter.UserGroupNotFound();
                return Task.FromResult(false);
            }

            // Repeats passes over all groups, adding any group whose parent is already in the set,
            // until a pass adds nothing. For example, deleting A with B under A and C under B
            // collects A, B and C.
            var removedGroups = new HashSet<UserGroupId> { groupId };
            bool added;
            do
            {
                added = false;
                foreach (var (id, properties) in _groups)
                {
                    // Add returns true only for a new id, so `added` stays false once a pass finds
                    // nothing new.
                    if (properties.ParentGroupId.Value is { } p && removedGroups.Contains(p))
                        added |= removedGroups.Add(id);
                }
            } while (added);

            foreach (var id in removedGroups)
                _groups.Remove(id);

            // ToList takes the users before any of them are removed from the dictionary. This list
            // also lets UserRemoved fire for each one after the lock is released.
            removedUsers = _users.Values.Where(u => u.GroupId is { } g && removedGroups.Contains(g)).ToList();
            foreach (var user in removedUsers)
                _users.Remove(user.Description.UserIdentity.Id);
        }

        foreach (var user in removedUsers)
            UserRemoved?.Invoke(user.Description.UserIdentity);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Nothing is cached.
    /// </summary>
    public Task UpdateCacheAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Case-insensitive substring match on the name. An empty filter matches every user. The items
    /// have no parent.
    /// </summary>
    public Task<IEnumerable<TreeItem<Entity>>> GetUsersByNameAsync(string filter, IUserGroupOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        lock (_syncRoot)
        {
            IEnumerable<TreeItem<Entity>> result = _users.Values
                .Where(u => u.Description.UserIdentity.UserName.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase))
                .Select(u => new TreeItem<Entity>(new User(u.Description.UserIdentity, u.Description.Properties.ProfileName,
                    u.Description.UserIdentity.UserName.ToString()), null))
                .ToList();
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// Users deleted meanwhile are reported one by one.
    /// </summary>
    public Task CheckConnectedUserStillExist(IReadOnlyList<UserId> connectedUsers, IUsersOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        lock (_syncRoot)
        {
            // Reports each connected id that is no longer stored, one call per id.
            foreach (var userId in connectedUsers.Where(id => !_users.ContainsKey(id)))
                reporter.UserNotFound(userId);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A null groupId moves the user to the root.
    /// </summary>
    public Task<bool> TryMoveUserToGroupAsync(UserId userId, UserGroupId? groupId, IMoveUserToGroupReporter reporter,
        CancellationToken cancellationToken)
    {
        lock (_syncRoot)
        {
            if (!_users.TryGetValue(userId, out var entry))
            {
                reporter.UserNotFound();
                return Task.FromResult(false);
            }

            if (groupId is { } id && !_groups.ContainsKey(id))
            {
                reporter.UserGroupNotFound();
                return Task.FromResult(false);
            }

            // Only the group changes; the description and password stay the same.
            _users[userId] = entry with { GroupId = groupId };
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Takes the lock itself, so callers that don't hold it (by-name lookup, authentication) still
    /// read consistently. The first user with an equal name wins.
    /// </summary>
    private Entry? FindByName(UserName name)
    {
        lock (_syncRoot)
            return _users.Values.FirstOrDefault(u => u.Description.UserIdentity.UserName == name);
    }

    /// <summary>
    /// One stored user: its description, its password as given, and its group, or null for the
    /// root.
    /// </summary>
    private sealed record Entry(UserDescription Description, string Password, UserGroupId? GroupId);
}
