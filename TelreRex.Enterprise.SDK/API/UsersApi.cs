using System.Text.Json.Serialization;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.SDK.API.UserGroupsApi;
using TelreRex.Enterprise.SDK.Models.LocalSecurityApi;
using TelreRex.Enterprise.SDK.Models.PermissionsApi;

namespace TelreRex.Enterprise.SDK.API.UsersApi;

public record UserDescription(UserId Id, UserName UserName);

/// <summary>
/// Local security of a user.
/// </summary>
public record UserLocalSecurity(UserId Id, UserName UserName, LocalSecurity LocalSecurity);

/// <summary>
/// Online user and the servers it is connected to; a user the server does not know has a default id.
/// </summary>
public record ConnectedUser(
    UserId Id,
    string Name,
    IReadOnlyList<VideoServerDescription> VideoServers,
    IReadOnlyList<AnalyticsServerDescription> AnalyticsServers,
    IReadOnlyList<NvrServerDescription> NvrServers);

/// <summary>
/// Direct member of a users group: a user or a group.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(User), nameof(User))]
[JsonDerivedType(typeof(UsersGroup), nameof(UsersGroup))]
public abstract record UsersTreeItem;

public record User(Guid Id, string Name, string? ProfileName, bool UseAuthServer) : UsersTreeItem;

/// <summary>
/// Search result: a user, or a group with the matches below it.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(FilteredUser), nameof(FilteredUser))]
[JsonDerivedType(typeof(FilteredUsersGroup), nameof(FilteredUsersGroup))]
public abstract record FilteredUsersTreeItem;

public record FilteredUser(Guid Id, string Name, string? ProfileName) : FilteredUsersTreeItem;

/// <summary>
/// New user; a missing profile name is taken as empty.
/// </summary>
public record AddUserRequest(string UserName, string? Password, UserGroupId? GroupId, string? ProfileName);

/// <summary>
/// Changes of a user; null values are kept as they are.
/// </summary>
public record UpdateUserRequest(string? UserName, string? Password, string? ProfileName, bool? UseAuthServer);
