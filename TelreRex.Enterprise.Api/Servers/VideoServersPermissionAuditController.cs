/*
 * Admin-only GET endpoint that returns, for one user on one video server, each role's permissions
 * for the server, its journal or a single channel. It fetches the role list through the
 * permissions service with a composite reporter that collects errors into a shared list. It then
 * projects each entry with the converter extensions.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.Servers.Converters;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.SDK.Models.PermissionsApi;

namespace TelreRex.Enterprise.Api.Servers;

[Authorize(Policy = "AdminRoleRequirements", AuthenticationSchemes = "Bearer")]
[ApiController]
[Route("api/[controller]")]
public sealed class VideoServersPermissionAuditController : ControllerBase
{
    private readonly IVideoServersPermissionsService _permissionsRepository;
    private readonly IWebApiReportersFactory _reportersFactory;

    public VideoServersPermissionAuditController(
        IVideoServersPermissionsService permissionsRepository,
        ITypedWebApiReportersFactory<VideoServersPermissionAuditController> reportersFactory)
    {
        _permissionsRepository = permissionsRepository;
        _reportersFactory = reportersFactory;
    }

    [HttpGet]
    public async Task<ActionResult<IReadOnlyList<PermissionAuditItem<IPermissions>>>> GetPermissionsAsync(
        [FromQuery, BindRequired] UserId userId,
        [FromQuery, BindRequired] VideoServerId serverId,
        [FromQuery, BindRequired] PermissionObjectType permissionObjectType,
        [FromQuery] int? channelIndex)
    {
        // Only channel queries need an index; other object types ignore channelIndex.
        if (permissionObjectType == PermissionObjectType.Channel && !channelIndex.HasValue)
            return ErrorsFactory.BadRequestResult(_reportersFactory.Localization.EmptyObjectId);

        // Set by the reporter's third callback when the server is reported missing.
        var serverNotFound = false;

        var errors = new ErrorsList();
        var serversReporters = new ServerPermissionsCompositionReporterWrapper<VideoServerId>(
            _reportersFactory.CreateServerPermissionsOperationReporter(serverId, errors, LogLevel.Error),
            _reportersFactory.CreateSearchAllRolesForUserReporter(errors, LogLevel.Error),
            _ => serverNotFound = true);

        using (serversReporters)
        {
            var permissions = await _permissionsRepository
                .TryGetServerPermissionsListAsync(userId, serverId, serversReporters, HttpContext.RequestAborted);

            // Once the server is reported missing, all collected errors are bypassed and the
            // projection still runs. Otherwise any error returns the built error result.
            if (errors.HasErrors && !serverNotFound)
                return errors.BuildResult();

            switch (permissionObjectType)
            {
                case PermissionObjectType.Server:
                    return Ok(permissions.Select(r => r.ConvertServerPermissions()));
                case PermissionObjectType.Journal:
                    return Ok(permissions.Select(r => r.ConvertServersLogPermissions()));
                case PermissionObjectType.Channel:
                    // The guard at the top ensures channelIndex has a value here. Roles with a
                    // shorter channel list get empty channel permissions.
                    return Ok(permissions.Select(p => p.ConvertChannelsPermissions(channelIndex!.Value)));
                default:
                    // An unknown enum value is reported into the same ErrorsList, whose result is
                    // then returned.
                    serversReporters.UnsupportedEnumValue(permissionObjectType);
                    return errors.BuildResult();
            }
        }
    }
}
