/*
 * Turns user-tree data into the API's tree item records. ToTreeItems flattens one node into its
 * groups followed by its users, without descending into groups. ToFilteredTreeItems walks a tree
 * of domain entities and rebuilds it as nested filtered records, calling itself on each group's
 * children.
 */
namespace TelreRex.Enterprise.Api.UsersConfig.Converters;

using SDK.Core;
using SDK.API.UserGroupsApi;
using SDK.API.UsersApi;

internal static class UserTreeNodeConverter
{
    internal static IReadOnlyList<UsersTreeItem> ToTreeItems(this UserTreeNode treeItem)
    {
        // The null! comparison still checks for null at runtime, so a missing node gives an empty
        // list instead of throwing.
        if (treeItem == null!)
            return [];

        var users =
            treeItem.Users.Select(u => new User(u.UserIdentity.Id.InternalId, u.UserIdentity.UserName.Name,
                u.Properties.ProfileName, u.Properties.UseAuthServer));

        // Concat puts every group before every user. For a node with groups A, B and user u, the
        // result is [A, B, u].
        var items = treeItem.Groups
            .Select(g => new UsersGroup(g.Id.InternalId, g.Name))
            .Concat<UsersTreeItem>(users)
            .ToList();

        return items;
    }

    internal static IReadOnlyList<FilteredUsersTreeItem> ToFilteredTreeItems(
        this IEnumerable<TreeItem<Entity>>? entries)
    {
        var result = new List<FilteredUsersTreeItem>();

        if (entries == null)
            return result;

        foreach (var item in entries)
        {
            // Only users and groups are converted; any other entity is skipped. A user's children
            // are ignored.
            if (item.Item is Domain.UsersConfig.User user)
                result.Add(
                    new FilteredUser(user.UserIdentity.Id.InternalId, user.UserIdentity.UserName.Name,
                        user.ProfileName));

            // The recursion keeps group nesting, and a group with no children gets an empty list
            // because the helper returns an empty result for empty input.
            if (item.Item is Domain.UsersConfig.Group group)
                result.Add(
                    new FilteredUsersGroup(group.Id.InternalId, group.Name, group.ProfileName,
                        item.Children.ToFilteredTreeItems()));
        }

        return result;
    }
}
