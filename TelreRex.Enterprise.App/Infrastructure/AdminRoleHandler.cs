/*
 * Succeeds the admin-role requirement only when the user's identity name, parsed as a UserName, is
 * reported as an admin by the authentication service. A null identity or name leaves the
 * requirement unmet without failing it. No claims other than the name are consulted.
 */
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Api.Infrastructure;

namespace TelreRex.Enterprise.App.Infrastructure
{
    public class AdminRoleHandler : AuthorizationHandler<AdminRoleRequirements>
    {
        private readonly IAuthenticationService _authenticationService;

        public AdminRoleHandler(IAuthenticationService authenticationService)
        {
            _authenticationService = authenticationService;
        }

        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, AdminRoleRequirements requirement)
        {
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
