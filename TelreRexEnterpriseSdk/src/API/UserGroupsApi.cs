using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.SDK.API.UsersApi;

namespace TelreRex.Enterprise.SDK.API.UserGroupsApi;

public record UsersGroup(Guid Id, string Name) : UsersTreeItem;

public record FilteredUsersGroup(Guid Id, string Name, string? ProfileName, IReadOnlyList<FilteredUsersTreeItem> Children) : FilteredUsersTreeItem;

/// <summary>
/// New user group; a null parent puts it at the root.
/// </summary>
public record AddUserGroupRequest(string Name, UserGroupId? ParentGroupId);

/// <summary>
/// New name and parent of a user group; a null parent puts it at the root.
/// </summary>
public record UpdateUserGroupRequest(string Name, UserGroupId? ParentGroupId);
