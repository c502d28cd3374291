/*
 * Lists the connected servers of one kind that the calling user may see. The three sealed
 * controllers only bind the generic base to video, analytics or NVR server ids through dependency
 * injection, and each gets its own route from its class name. The base action takes a snapshot of
 * connected servers from the watcher. Admins get the whole snapshot. For other users, the
 * permissions service filters the snapshot by user id. If the authenticated user cannot be read
 * from the claims, the recorded errors come back as 401.
 */
using System.Security.Claims;
using System.Threading.Channels;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Api.Servers;

[ApiController]
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
[Route("api/[controller]")]
public sealed class AvailableVideoServersController : AvailableServersControllerBase<VideoServerId>
{
    public AvailableVideoServersController(
        IConnectedVideoServersWatcher connectedVideoServers,
        IVideoServersPermissionsService permissionsRepository,
        ITypedWebApiReportersFactory<AvailableVideoServersController> reportersFactory) : base(connectedVideoServers, permissionsRepository, reportersFactory)
    {
    }
}

[ApiController]
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
[Route("api/[controller]")]
public sealed class AvailableAnalyticsServersController : AvailableServersControllerBase<AnalyticsServerId>
{
    public AvailableAnalyticsServersController(
        IConnectedAnalyticsServersWatcher connectedVideoServers,
        IAnalyticsServersPermissionsService permissionsRepository,
        ITypedWebApiReportersFactory<AvailableAnalyticsServersController> reportersFactory) : base(connectedVideoServers, permissionsRepository, reportersFactory)
    {
    }
}

[ApiController]
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
[Route("api/[controller]")]
public sealed class AvailableNvrServersController : AvailableServersControllerBase<NvrServerId>
{
    public AvailableNvrServersController(
        IConnectedNvrServersWatcher connectedVideoServers,
        INvrServersPermissionsService permissionsRepository,
        ITypedWebApiReportersFactory<AvailableNvrServersController> reportersFactory) : base(connectedVideoServers, permissionsRepository, reportersFactory)
    {
    }
}

/// <summary>
/// Holds the watcher, the permissions service and the reporter factory, which the subclasses supply
/// per server id type.
/// </summary>
public abstract class AvailableServersControllerBase<TServerId> : ControllerBase
    where TServerId : IServerId
{
    private readonly IConnectedServersWatcher<TServerId> _connectedServers;
    private readonly IServersPermissionsService<TServerId> _permissionsRepository;
    private readonly IWebApiReportersFactory _reportersFactory;

    protected AvailableServersControllerBase(IConnectedServersWatcher<TServerId> connectedServers, IServersPermissionsService<TServerId> permissionsRepository, IWebApiReportersFactory reportersFactory)
    {
        _connectedServers = connectedServers;
        _permissionsRepository = permissionsRepository;
        _reportersFactory = reportersFactory;
    }

    [HttpGet]
    public async Task<ActionResult<IReadOnlyList<ServerDescription<TServerId>>>> GetAvailableServers()
    {
        var errors = new ErrorsList(16);

        // User.Identity?.Name can be null when there is no identity, so the reporter may be
        // created without a name.
        using var userOpReporter = _reportersFactory.CreateAuthorizedUserOperationReporter(User.Identity?.Name, errors);


        // Extraction failures are reported into errors through userOpReporter, and those errors
        // become the 401 body.
        if (ClaimsIdentityHelper.TryExtractAuthorizedUser(User, out AuthenticatedUser<EnterpriseRoles>? user, userOpReporter) == false)
        {
            return errors.BuildResult(StatusCodes.Status401Unauthorized);
        }

        // Admins skip the permissions query completely and receive every connected server.
        if (user.Role == EnterpriseRoles.Admin)
        {
            return Ok(_connectedServers.GetSnapshot());
        }

        // The snapshot is taken once, so the ids sent for filtering and the list that gets
        // filtered are the same set.
        var servers = _connectedServers.GetSnapshot();

        // This reporter is given no errors list from this request, so problems while filtering do
        // not become an error response. It is created with LogLevel.Warning.
        using var serverOpReporter = _reportersFactory.CreateServersPermissionsCompositionReporter<TServerId>(null, LogLevel.Warning);

        var allowedServersIds = await _permissionsRepository.FilterAllowedServersAsync(user.Identity.Id, servers.Select(desc => desc.Id).ToList(), serverOpReporter, HttpContext.RequestAborted);
        // The filter keeps the snapshot's order. For example, with snapshot A, B, C and allowed
        // ids {C, A}, the result is A, C. If no ids are allowed, the result is an empty list with
        // 200.
        servers = servers.Where(desc => allowedServersIds.Contains(desc.Id)).ToList();

        return Ok(servers);
    }
}
