/*
 * Gives a caller with a Bearer token a token for one NVR server, behind the "Nvr" feature gate.
 * The caller's identity is read from claims, the user's permission composition for the server is
 * loaded, and Forbidden roles are rejected. The handler then needs both the server's key from the
 * connected-servers watcher and the server's time from the times service before the JWT factory
 * can build a token. Each stage writes into its own errors list and reporter, so a failure
 * response holds only that stage's errors.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using Microsoft.FeatureManagement.Mvc;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.SDK.API.NvrServerAuthenticationApi;

namespace TelreRex.Enterprise.Api.General;

[ApiController]
[Authorize(AuthenticationSchemes="Bearer")]
[Route("api/[controller]")]
[FeatureGate("Nvr")]
public class NvrServerAuthController:ControllerBase
{
    private readonly IConnectedNvrServersWatcher _connectedServers;
    private readonly INvrServersPermissionsService _permissionsRepository;
    private readonly ITimesService<NvrServerId> _timesService;
    private readonly IJwtFactory _jwtFactory;
    private readonly ITypedWebApiReportersFactory<NvrServerAuthController> _reportersFactory;

    public NvrServerAuthController(IConnectedNvrServersWatcher connectedServers, 
        INvrServersPermissionsService permissionsRepository,
        ITimesService<NvrServerId> timesService,
        IJwtFactory jwtFactory, 
        ITypedWebApiReportersFactory<NvrServerAuthController> reportersFactory)
    {
        this._connectedServers = connectedServers;
        this._permissionsRepository = permissionsRepository;
        this._timesService = timesService;
        this._jwtFactory = jwtFactory;
        this._reportersFactory = reportersFactory;
    }
    
    [HttpPost]
    public async Task<ActionResult<AcquireAccessResult>> AcquireAccessToNvr([FromQuery][BindRequired]NvrServerId serverId, CancellationToken cancellationToken)
    {
        var errorsList = new ErrorsList(16);
        using var reporter = this._reportersFactory.CreateAuthorizedUserOperationReporter(this.User.Identity?.Name, errorsList);
        // Claims without a usable identity give 401. The later failures use BuildResult's default
        // status.
        if(ClaimsIdentityHelper.TryExtractUserIdentity(this.User, out var userIdentity, reporter) is false)
            return errorsList.BuildResult(401);

        errorsList = new ErrorsList(16);
        using var permissionsReporter = this._reportersFactory.CreateServerPermissionsCompositionReporter(userIdentity.Id, serverId, errorsList);

        // The lookup is keyed by both user id and server id. A null result means it failed, and
        // its errors are already in errorsList.
        var permissions = await this._permissionsRepository.TryGetServerPermissionsCompositionAsync(userIdentity.Id, serverId, permissionsReporter, cancellationToken);
        if(permissions is null)
            return errorsList.BuildResult();

        // The role check comes before the connection check. A forbidden user therefore gets
        // Forbidden even when the server is disconnected.
        if (permissions.Role == NvrServerRole.Forbidden)
            return ErrorsFactory.Forbidden(this._reportersFactory.Localization);

        // The || short-circuits, so the time is not looked up when the key is missing. Either
        // value missing is reported as a disconnected server.
        if(this._connectedServers.TryGetKey(serverId, out var key) is false || this._timesService.TryGetServerTime(serverId, out var time) is false)
            return ErrorsFactory.ServerDisconnected(this._reportersFactory.Localization);

        {
            // The inner block limits the token reporter's scope. It gets a third list, so the
            // errors from the claims and permission stages are left out.
            errorsList = new ErrorsList(16);
            using var tokenReporter = this._reportersFactory.CreateTokenReporter(errorsList);
            var userWithRole = new AuthenticatedUser<NvrServerRole>(userIdentity, permissions.Role);
            // The token carries the user's role for this server and is built from the server's key
            // and current server time.
            if (this._jwtFactory.TryCreateToken(userWithRole, key, time, tokenReporter, out var token) is false)
                return errorsList.BuildResult();

            // The response returns the server id, the full permissions and the token together, so
            // the caller gets more than the role held in the token.
            return Ok(new AcquireAccessResult(serverId, permissions, token));
        }
    }
}
