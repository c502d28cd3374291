using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.SDK.Models.LocalSecurityApi;

namespace TelreRex.Enterprise.SDK.API.RolesApi;

/// <summary>
/// Local security of a role.
/// </summary>
public record RoleLocalSecurity(RoleId Id, string Name, LocalSecurity LocalSecurity);

/// <summary>
/// One page of roles and the number of roles on all pages.
/// </summary>
public record RolesPage(IReadOnlyList<RoleOnPage> Roles, int TotalCount);

public record RoleOnPage(RoleId Id, string Name, string? ProfileName, bool UseAuthServer, IReadOnlyList<RoleIdentity> MemberOf);

/// <summary>
/// User of a role with all the roles it has.
/// </summary>
public record UserRelations(UserId Id, string Name, IReadOnlyList<RoleIdentity> Roles);

/// <summary>
/// Role with its properties, the roles it belongs to and its users.
/// </summary>
public class RoleEntry(RoleId id, string name, string? profileName, bool useAuthServer, IReadOnlyList<RoleIdentity> memberOf,
                       IReadOnlyList<UserRelations> users)
{
    public RoleId Id { get; } = id;

    public string Name { get; } = name;

    public string? ProfileName { get; } = profileName;

    public bool UseAuthServer { get; } = useAuthServer;

    public IReadOnlyList<RoleIdentity> MemberOf { get; } = memberOf;

    public IReadOnlyList<UserRelations> Users { get; } = users;
}

public record AddRoleRequest(string Name);

/// <summary>
/// New relations of a role: the roles it belongs to and its users.
/// </summary>
public record UpdateRoleRelationsRequest(IReadOnlyList<RoleId> MemberOf, IReadOnlyList<UserId> Members);

/// <summary>
/// Changes of a role; null values are kept as they are.
/// </summary>
public record UpdateRolePropertiesRequest(string? RoleName, string? ProfileName, bool? UseAuthServer);
