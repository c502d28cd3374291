/*
 * Pairs a role description with the role's users and child roles.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public record RoleGraphEntry(
    RoleDescription Description, 
    IReadOnlyList<UserIdentity> Users,
    IReadOnlyList<RoleIdentity> ChildRoles);
