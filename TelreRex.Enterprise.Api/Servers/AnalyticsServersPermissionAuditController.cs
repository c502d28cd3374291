/*
 * Answers an admin-only audit query about which roles give a user which permissions on one
 * analytics server. The action passes a reporter wrapper to the permissions service, and the
 * wrapper records problems in a shared ErrorsList. A callback on the wrapper sets a local flag
 * when the server is missing. After the call, the errors and that flag decide whether the caller
 * gets the role and permission pairs or an error result built from the list.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.Models.PermissionsApi;

namespace TelreRex.Enterprise.Api.Servers;

[ApiController]
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Policy = "AdminRoleRequirements")]
[Route("api/[controller]")]
public sealed class AnalyticsServersPermissionAuditController : ControllerBase
{
    private readonly IAnalyticsServersPermissionsService _analyticsServersPermissionsService;
    private readonly IWebApiReportersFactory _reportersFactory;

    public AnalyticsServersPermissionAuditController(
        IAnalyticsServersPermissionsService analyticsServersPermissionsService,
        ITypedWebApiReportersFactory<AnalyticsServersPermissionAuditController> reportersFactory)
    {
        _analyticsServersPermissionsService = analyticsServersPermissionsService;
        _reportersFactory = reportersFactory;
    }

    [HttpGet]
    public async Task<ActionResult<IReadOnlyList<PermissionAuditItem<AnalyticsServerPermissions>>>> GetPermissionsAsync([FromQuery][BindRequired] UserId userId, [FromQuery][BindRequired] AnalyticsServerId serverId)
    {
        var serverNotFound = false;

        var errors = new ErrorsList(16);

        // The composition reporter and the role search reporter write into the same errors list.
        // The serverNotFound callback only sets the captured local, which the check below reads
        // after the await.
        using var compositionReporterWrapper = new ServerPermissionsCompositionReporterWrapper<AnalyticsServerId>(
            _reportersFactory.CreateServerPermissionsCompositionReporter(userId, serverId, errors),
            _reportersFactory.CreateSearchAllRolesForUserReporter(errors),
            serverNotFound: _ => serverNotFound = true);

        // RequestAborted lets the lookup be cancelled when the client disconnects.
        var res = await _analyticsServersPermissionsService.TryGetServerPermissionsListAsync(userId, serverId, compositionReporterWrapper, HttpContext.RequestAborted);

        // A missing server still returns 200 with whatever list the service gave back, even if
        // errors were recorded. Any other recorded error returns the built error result instead.
        if (!errors.HasErrors || serverNotFound)
        {
            return Ok(res.Select(r => new PermissionAuditItem<AnalyticsServerPermissions>(r.Role, r.Permissions)).ToArray());
        }

        return errors.BuildResult();
    }
}
