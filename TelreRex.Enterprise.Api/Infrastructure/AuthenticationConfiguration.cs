/*
 * Two empty authorization requirements that act only as markers for policies and handlers to
 * match.
 */
using Microsoft.AspNetCore.Authorization;

namespace TelreRex.Enterprise.Api.Infrastructure;

public class AdminRoleRequirements : IAuthorizationRequirement;

public class AdminOrExternalServiceRoleRequirements : IAuthorizationRequirement;
