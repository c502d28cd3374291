/*
 * Attaches a subject local-security record to one role identity.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public record RoleLocalSecurity(
    RoleIdentity Identity,
    SubjectLocalSecurity LocalSecurity);
