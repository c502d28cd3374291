/*
 * Grants the requirement when the current user is an admin or an external service. It first reads
 * a NameIdentifier claim holding a GUID and checks that user id for either role. Failing that, it
 * parses the identity name as a UserName and checks only the admin role by name. The requirement
 * is never failed explicitly, so another handler can still succeed it.
 */
using Microsoft.AspNetCore.Authorization;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using System.Security.Claims;

namespace TelreRex.Enterprise.App.Infrastructure
{
    public class AdminOrExternalServiceRoleHandler : AuthorizationHandler<AdminOrExternalServiceRoleRequirements>
    {
        private readonly IAuthenticationService _authenticationService;

        public AdminOrExternalServiceRoleHandler(IAuthenticationService authenticationService)
        {
            _authenticationService = authenticationService;
        }

        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, AdminOrExternalServiceRoleRequirements requirement)
        {
            var nameIdClaim = context.User.Claims.FirstOrDefault(c => c.Type == ClaimTypes.NameIdentifier);
            // A missing claim, or one whose value is not a GUID, skips the id checks without
            // failing; the name check below still runs.
            if(nameIdClaim is not null 
                && Guid.TryParse(nameIdClaim.Value, out var userIdGuid))
            {
                var userId = new UserId(userIdGuid);
                if(_authenticationService.IsAdmin(userId) 
                    || _authenticationService.IsExternalService(userId))
                {
                    context.Succeed(requirement);
                    return Task.CompletedTask;
                }
            }

            // Reached only when the id path did not succeed. This path checks just the admin role,
            // so an external service is recognised only through its id claim.
            var identityName = context.User.Identity?.Name;
            if (identityName is not null)
            {
                var userName = UserName.Parse(identityName);
                if (_authenticationService.IsAdmin(userName))
                {
                    context.Succeed(requirement);
                }
            }
            return Task.CompletedTask;
        }
    }
}
