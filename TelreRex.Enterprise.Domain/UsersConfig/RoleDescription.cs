/*
 * Holds a role's identity, its subject properties and the roles it belongs to.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public record RoleDescription(
    RoleIdentity Identity,
    SubjectProperties Properties,
    IReadOnlyList<RoleIdentity> MemberOf);
