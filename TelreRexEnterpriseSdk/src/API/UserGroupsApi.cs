using TelreRex.Enterprise.SDK.API.UsersApi;

namespace TelreRex.Enterprise.SDK.API.UserGroupsApi;

public record UsersGroup(Guid Id, string Name) : UsersTreeItem;

public record FilteredUsersGroup(Guid Id, string Name, string? ProfileName, IReadOnlyList<FilteredUsersTreeItem> Children) : FilteredUsersTreeItem;
