/*
 * Lists a role's parent roles and users by id rather than by identity.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public record RoleRelations(
    IReadOnlyList<RoleId> ParentRoles, 
    IReadOnlyList<UserId> Users);
