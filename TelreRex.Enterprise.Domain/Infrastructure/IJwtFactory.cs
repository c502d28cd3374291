/*
 * Makes JWT strings for authenticated users in four forms: enterprise-role users on their own or
 * bound to an NVR server id, and analytics or NVR users signed with a key and time the caller
 * gives. Each form reports failures and gives a bool.
 */
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.System;

namespace TelreRex.Enterprise.Domain.Infrastructure;

public interface IJwtFactory
{
    bool TryCreateToken(AuthenticatedUser<EnterpriseRoles> user, ICreateTokenReporter reporter, out string token);

    bool TryCreateToken(AuthenticatedUser<AnalyticsServerPermissions> user, byte[] securityKey, DateTime time,
        ICreateTokenReporter reporter, out string token);

    bool TryCreateToken(AuthenticatedUser<NvrServerRole> user, byte[] securityKey, DateTime time,
        ICreateTokenReporter reporter, out string token);

    bool TryCreateToken(AuthenticatedUser<EnterpriseRoles> user, NvrServerId serverId, ICreateTokenReporter reporter, out string token);
}

public static class JwtFactoryConsts
{
    /// <summary>
    /// Claim type name under which an NVR server id is put in a token.
    /// </summary>
    public const string NvrServerIdClaimType = "NvrServerId";
}
