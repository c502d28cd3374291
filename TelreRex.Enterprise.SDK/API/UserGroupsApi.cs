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
/// Changes of a user group. A name or parent left out is kept; a parent set to null puts the group
/// at the root ("left out" is told by the undefined value below).
/// </summary>
public record UpdateUserGroupRequest
{
    public static readonly UserGroupId UndefinedParentGroup = default;

    public string? Name { get; init; }

    public UserGroupId? ParentGroupId { get; init; } = UndefinedParentGroup;
}
