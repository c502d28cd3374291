/*
 * Attaches a subject local-security record to one user identity.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public record UserLocalSecurity(
    UserIdentity Identity,
    SubjectLocalSecurity LocalSecurity);
