/*
 * Turns an authenticated ClaimsPrincipal into domain user objects for API code.
 * TryExtractAuthorizedUser does the core work: it reads the identity name, the standard
 * name-identifier claim as a Guid and the standard role claim as an EnterpriseRoles value.
 * TryExtractUserIdentity and TryExtractUserId narrow that result down. Each failed step reports
 * through the given reporter and leaves a null or default out value. The async variant falls back
 * to the authentication service when claims are incomplete.
 */
using System.Diagnostics.CodeAnalysis;
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Api.Infrastructure
{
    internal static class ClaimsIdentityHelper
    {
        public static bool TryExtractUserId(this ClaimsPrincipal user, [NotNullWhen(true)] out UserId? userId, IAuthorizedUserOperationReporter reporter)
        {
            if (!TryExtractUserIdentity(user, out var userIdentity, reporter))
            {
                userId = default;
                return false;
            }

            userId = userIdentity.Id;
            return true;
        }

        public static bool TryExtractUserIdentity(this ClaimsPrincipal user, [NotNullWhen(true)] out UserIdentity? userIdentity, IAuthorizedUserOperationReporter reporter)
        {
            if (!TryExtractAuthorizedUser(user, out var authorizedUser, reporter))
            {
                userIdentity = null;
                return false;
            }

            userIdentity = authorizedUser.Identity;
            return true;
        }

        /// <summary>
        /// Checks run in the order name, id, role. The first failure calls UserNotAuthorized once
        /// and returns, so no call reports more than once.
        /// </summary>
        public static bool TryExtractAuthorizedUser(this ClaimsPrincipal user,
            [NotNullWhen(true)] out AuthenticatedUser<EnterpriseRoles>? authenticatedUser,
            IAuthorizedUserOperationReporter reporter)
        {
            var userName = user.Identity?.Name;
            if (userName is null)
            {
                reporter.UserNotAuthorized();
                authenticatedUser = null;
                return false;
            }

            var userNameObject = UserName.Parse(userName);

            // Only the first claim of this type is used. A missing claim gives a null string,
            // which Guid.TryParse rejects just like malformed text.
            var userIdString = user.Claims.FirstOrDefault(
                static c => c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")
                ?.Value;
            if (!Guid.TryParse(userIdString, out var userId))
            {
                reporter.UserNotAuthorized();
                authenticatedUser = null;
                return false;
            }

            var roleString = user.Claims.FirstOrDefault(static c =>
                    c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role")
                ?.Value;
            // Enum.TryParse also accepts numeric strings, so a role claim such as "2" parses to
            // that numeric value.
            if (string.IsNullOrEmpty(roleString) ||
                !Enum.TryParse(roleString, out EnterpriseRoles role))
            {
                reporter.UserNotAuthorized();
                authenticatedUser = null;
                return false;
            }

            var userIdObject = new UserId(userId);
            authenticatedUser = new AuthenticatedUser<EnterpriseRoles>(new UserIdentity(userIdObject, userNameObject), role);
            return true;
        }

        /// <summary>
        /// A bad id or role claim here leads to a lookup rather than failure. A missing or non-Guid
        /// id triggers a lookup by name, and a missing or unparseable role triggers a lookup by the
        /// parsed id. Only a missing name reports UserNotAuthorized directly.
        /// </summary>
        public static async Task<AuthenticatedUser<EnterpriseRoles>?> TryExtractAuthorizedUserOrGetByName(this ClaimsPrincipal user, IAuthenticationService authenticationService, IAuthorizedUserOperationReporter reporter,
            CancellationToken cancellationToken)
        {
            var userName = user.Identity?.Name;
            if (userName is null)
            {
                reporter.UserNotAuthorized();
                return null;
            }

            var userNameObject = UserName.Parse(userName);

            var userIdString = user.Claims.FirstOrDefault(
                    static c => c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")
                ?.Value;
            if (!Guid.TryParse(userIdString, out var userId))
            {
                var authUser =
                    await authenticationService.TryGetUserByNameAsync(userNameObject, reporter, cancellationToken);
                // UserNotFound is reported here in addition to whatever the service reported. The
                // id lookup below returns its result, null included, without this extra report.
                if (authUser is null)
                {
                    reporter.UserNotFound();
                    return null;
                }

                return authUser;
            }

            var userIdObject = new UserId(userId);

            var roleString = user.Claims.FirstOrDefault(static c =>
                    c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role")
                ?.Value;
            if (string.IsNullOrEmpty(roleString) ||
                !Enum.TryParse(roleString, out EnterpriseRoles role))
            {
                return await authenticationService.TryGetUserByIdAsync(userIdObject, reporter, cancellationToken);
            }

            // Both claims parsed, so no service call is made.
            return new AuthenticatedUser<EnterpriseRoles>(new UserIdentity(userIdObject, userNameObject), role);
        }

        /// <summary>
        /// Absent or non-Guid values return false, and unlike the user methods, nothing is
        /// reported.
        /// </summary>
        public static bool TryExtractNvrServerId(this ClaimsPrincipal user,
            [NotNullWhen(true)] out NvrServerId? nvrServerId)
        {
            var idString = user.Claims.FirstOrDefault(static c => c.Type == "NvrServerId")
                ?.Value;
            if (!Guid.TryParse(idString, out var id))
            {
                nvrServerId = null;
                return false;
            }

            nvrServerId = new NvrServerId(id);
            return true;
        }
    }
}
