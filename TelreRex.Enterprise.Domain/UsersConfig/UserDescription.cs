/*
 * Holds a user's identity together with its subject properties.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public record UserDescription(
    UserIdentity UserIdentity,
    SubjectProperties Properties);
