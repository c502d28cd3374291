/*
 * Lets an NVR server log in anonymously at api/auth/nvr, behind the "Nvr" feature gate, and
 * receive a token. The request fields are wrapped into a login request, which the
 * connected-servers watcher checks while a login reporter writes failures into an errors list that
 * becomes the response. On success, the handler builds an identity from the authentication
 * service's external service id and the request title, gives it the NvrObserver role, and hands it
 * to the JWT factory together with the server id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.FeatureManagement.Mvc;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.SDK.API.AuthenticationApi;

namespace TelreRex.Enterprise.Api.General;

[ApiController]
[Route("api/auth")]
public class ExternalServiceAuthController:ControllerBase
{
    private readonly IConnectedNvrServersWatcher _connectedServers;
    private readonly IAuthenticationService _authenticationService;
    private readonly IJwtFactory _jwtFactory;
    private readonly ITypedWebApiReportersFactory<NvrServerAuthController> _reportersFactory;

    public ExternalServiceAuthController(IConnectedNvrServersWatcher connectedServers,
        IAuthenticationService authenticationService, IJwtFactory jwtFactory, 
        ITypedWebApiReportersFactory<NvrServerAuthController> reportersFactory)
    {
        this._connectedServers = connectedServers;
        this._authenticationService = authenticationService;
        this._jwtFactory = jwtFactory;
        this._reportersFactory = reportersFactory;
    }

    [HttpPost("nvr")]
    [AllowAnonymous]
    [FeatureGate("Nvr")]
    public async Task<ActionResult<string>> LoginAsNvrAsync([FromBody][BindRequired] NvrLoginRequest request, CancellationToken cancellationToken)
    {
        var serverId = request.ServerId; 
        // Holds errors from the login reporter. If login fails, this list is turned into the
        // response.
        var errorsList = new ErrorsList(16);
        var loginReporter = this._reportersFactory.CreateServerLoginReporter(serverId, request.Title, errorsList);

        try
        {
            var loginRequest = new NvrServerLoginRequest(serverId, request.Title, request.Time, request.Password, request.Key);
            // GetErrors is passed as a method group, so the watcher gets a way to read the list's
            // errors instead of a fixed copy of them.
            var loginResult = await this._connectedServers.TryProcessLoginRequestAsync(loginRequest, loginReporter, errorsList.GetErrors, cancellationToken);
            
            if(loginResult is false)
                return errorsList.BuildResult();
            
            // The user name has an empty first part and the NVR's title as its second part.
            var userIdentity = new UserIdentity(this._authenticationService.ExternalServiceId, new UserName(String.Empty, request.Title));
            // Every NVR that logs in here gets the same NvrObserver role, whatever its request
            // contains.
            var user = new AuthenticatedUser<EnterpriseRoles>(userIdentity, EnterpriseRoles.NvrObserver);
            
            // Token errors go into a fresh list, so a token failure response does not also carry
            // earlier login errors.
            errorsList = new ErrorsList(16); 
            var tokenReporter = this._reportersFactory.CreateTokenReporter(errorsList);
            // Unlike NvrServerAuthController, this overload builds the token from the request's
            // server id rather than a server key and time.
            if(this._jwtFactory.TryCreateToken(user, request.ServerId, tokenReporter, out var token) is false)
                return errorsList.BuildResult();

            return Ok(token);
        }
        finally
        {
            // Disposing in finally releases the login reporter on every early return and on
            // exceptions.
            loginReporter.Dispose();
        }
    }
}
