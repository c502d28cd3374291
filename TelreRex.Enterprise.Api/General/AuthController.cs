/*
 * Exposes three token-issuing endpoints: password login, Windows-domain login through Negotiate,
 * and refresh of an existing Bearer token. Each endpoint resolves an authenticated user. Password
 * and domain login also run a forced license check when that user's role is None. Every endpoint
 * then asks the JWT factory for a token and returns it as 200, or turns the errors its reporters
 * collected into the response. When an external authentication service is registered, password
 * login checks the credentials against it first and then brings the local user store in line with
 * it.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API;
using TelreRex.Enterprise.Domain.Infrastructure;

namespace TelreRex.Enterprise.Api.General;

[ApiController]
[Route("api/[controller]")]
public sealed class AuthController : Microsoft.AspNetCore.Mvc.ControllerBase
{
    private readonly IAuthenticationService _authenticationService;
    private readonly IUsersRepository _usersRepository;
    /// <summary>
    /// Null when no external authentication service is registered, in which case every
    /// external-auth branch in LogInAsync is skipped.
    /// </summary>
    private readonly IExternalAuthenticationService? _externalAuthenticationService;
    private readonly ILicenseInformer _licenseInformer;
    private readonly IJwtFactory _jwtFactory;
    private readonly IWebApiReportersFactory _reportersFactory;

    public AuthController(
        IAuthenticationService authenticationService,
        Optional<IExternalAuthenticationService> externalAuthenticationService,
        IUsersRepository usersRepository,
        ILicenseInformer licenseInformer,
        IJwtFactory jwtFactory,
        ITypedWebApiReportersFactory<AuthController> reportersFactory)
    {
        _authenticationService = authenticationService;
        _usersRepository = usersRepository;

        // Optional turns an unregistered dependency into null here, which is how the controller
        // knows whether external authentication is configured.
        _externalAuthenticationService =
            externalAuthenticationService.TryGetValue(out var value) ? value : null;

        _licenseInformer = licenseInformer;
        _jwtFactory = jwtFactory;
        _reportersFactory = reportersFactory;
    }

    /// <summary>
    /// Вход по имени и паролю
    /// </summary>
    /// <param name="credentials">Имя и пароль пользователя</param>
    [AllowAnonymous]
    [HttpPost("login")]
    public async Task<ActionResult<string>> LogInAsync([FromBody][BindRequired] SDK.API.AuthenticationApi.Credentials credentials, CancellationToken cancellationToken)
    {
        // These are set by the wrapper's callbacks below. After local authentication fails, they
        // tell the code whether to create the user or overwrite their password.
        bool userNotFound = false;
        bool invalidPassword = false;

        var userName = UserName.Parse(credentials.Login);
        var reportersSet = new ErrorsList(16);

        // Errors from both external and local authentication go into reportersSet, which becomes
        // the 401 body if login fails.
        using var reporter = _reportersFactory.CreateUserLoginReporter(
            credentials.Login, 
            reportersSet,
            Microsoft.Extensions.Logging.LogLevel.Error);

        // The external service acts as gatekeeper: a rejection here ends the request with 401
        // before the local store is consulted at all.
        if (_externalAuthenticationService is not null
            && !await _externalAuthenticationService.TryAuthenticateAsync(userName, credentials.Password, reporter, cancellationToken))
        {
            return reportersSet.BuildResult(StatusCodes.Status401Unauthorized);
        }

        // Each handler forwards to the inner reporter and also records which of the two failures
        // occurred.
        var reporterWrapper = new UserLoginReporterWrapper(reporter, r =>
        {
            r.UserNotFound();
            userNotFound = true;
        }, r =>
        {
            r.InvalidPassword();
            invalidPassword = true;
        });

        var authenticatedUser = await _authenticationService
            .TryAuthenticateAsync(userName, credentials.Password, reporterWrapper, cancellationToken);

        // With an external service, reaching this point means the external check already accepted
        // these credentials. A local failure is therefore handled as the local store being out of
        // date rather than as a bad login.
        if (authenticatedUser is null && _externalAuthenticationService is not null)
        {
            using var updateOrCreateReporter = _reportersFactory.CreateCreateOrUpdateUserReporter(null, reportersSet);

            // An unknown user is created locally with this password, and a known user with a wrong
            // password gets the local password replaced. Any other failure leaves
            // authenticatedUser null and leads to 401.
            if (userNotFound)
            {
                authenticatedUser = await TryCreateNewUser(userName, credentials.Password,
                    updateOrCreateReporter,
                    cancellationToken);
            }
            else if (invalidPassword)
            {
                authenticatedUser = await TryUpdatePassword(userName, credentials.Password,
                    updateOrCreateReporter,
                    cancellationToken);
            }
        }


        if (authenticatedUser is null)
        {
            return reportersSet.BuildResult(StatusCodes.Status401Unauthorized);
        }

        // A user with role None still gets a token, but first triggers a forced license check.
        // That check's errors go to a separate reporter and never into the response.
        if (authenticatedUser.Role == EnterpriseRoles.None)
        {
            using var reporterV = _reportersFactory.CreateGuardantErrorReporter(null);
            _licenseInformer.ForceLicenseChecking(reporterV);
        }


        // A fresh list drops errors gathered during authentication, such as the UserNotFound
        // reported before a successful auto-creation. Only token-creation errors can then shape
        // the failure result.
        reportersSet = new ErrorsList(16);
        var tokenReporter = _reportersFactory.CreateTokenReporter(reportersSet);
        if (!_jwtFactory.TryCreateToken(authenticatedUser, tokenReporter, out var token))
        {
            return reportersSet.BuildResult();
        }

        return Ok(token);
    }

    /// <summary>
    /// Adds the user with no group and an empty profile name. A successful add yields an
    /// authenticated user with the Simple role; a failed add yields null.
    /// </summary>
    private async Task<AuthenticatedUser<EnterpriseRoles>?> TryCreateNewUser(
        UserName userName, string password, ICreateOrUpdateUserReporter createUserReporter, CancellationToken cancellationToken)
    {
        var user = await _usersRepository.TryAddUserAsync(userName, password, groupId: null,
            profileName: string.Empty, createUserReporter, cancellationToken);

        return user is null ? null : new AuthenticatedUser<EnterpriseRoles>(user.UserIdentity, EnterpriseRoles.Simple);
    }

    private async Task<AuthenticatedUser<EnterpriseRoles>?> TryUpdatePassword(
        UserName userName, string password, ICreateOrUpdateUserReporter updateUserReporter, CancellationToken cancellationToken)
    {
        // Looks the user up by name to get the identity id that the update call needs.
        var userDesc = await _usersRepository.TryGetUserByNameAsync(userName, updateUserReporter, cancellationToken);
        if (userDesc is null)
        {
            // A null lookup is reported as UserNotFound on the create-or-update reporter and stops
            // the update.
            updateUserReporter.UserNotFound();
            return null;
        }

        // The request carries only the password; name and subject are passed as null.
        var request = new UserPropertiesUpdateRequest(userName: null, password, subject: null);

        // On a successful update the user is returned with the Simple role; a failed update yields
        // null and the caller answers 401.
        return await _usersRepository.TryUpdateUserAsync(userDesc.UserIdentity.Id, request, updateUserReporter, cancellationToken)
            ? new(userDesc.UserIdentity, EnterpriseRoles.Simple) : null;
    }

    /// <summary>
    /// Выполняет вход сервера по принадлежности к Windows-домену.
    /// <br/> Этот метод должен быть вызван только внутренними сервисами сервера.
    /// </summary>
    /// <remarks>
    /// Подразумевается, что этот метод может быть вызван только внутренними сервисами сервера,
    /// работающим в качестве служб Windows.
    /// </remarks>
    [Authorize(AuthenticationSchemes = "Negotiate")]
    [HttpPost("domainMember")]
    public async Task<ActionResult<string>> LogInAsDomainMember()
    {
        // The name comes from the Negotiate (Windows) identity. Null means there is no usable
        // identity, which is answered with a not-authorized error.
        var loginName = User.Identity?.Name;

        var reportersSet = new ErrorsList(16);
        using var reporter = _reportersFactory.CreateAuthorizedUserOperationReporter(loginName,
            reportersSet,
            Microsoft.Extensions.Logging.LogLevel.Error);

        if (loginName is null)
        {
            reporter.UserNotAuthorized();
            return reportersSet.BuildResult();
        }

        // There is no password check here: the domain identity stands as proof, so the user is
        // only looked up by name, using the request's abort token for cancellation.
        var user = await _authenticationService.TryGetUserByNameAsync(
            UserName.Parse(loginName), reporter,
            HttpContext.RequestAborted);

        if (user is null)
        {
            return reportersSet.BuildResult();
        }

        if (user.Role == EnterpriseRoles.None)
        {
            using var reporterV = _reportersFactory.CreateGuardantErrorReporter(null);
            _licenseInformer.ForceLicenseChecking(reporterV);
        }

        // A fresh list again, so lookup errors cannot reach the token result.
        reportersSet = new ErrorsList(16);
        var tokenReporter = _reportersFactory.CreateTokenReporter(reportersSet);
        if (!_jwtFactory.TryCreateToken(user, tokenReporter, out var token))
        {
            return reportersSet.BuildResult();
        }

        return Ok(token);
    }

    /// <summary>
    /// Выполняет обновление jwt-токена доступа
    /// </summary>
    /// <remarks>
    /// Метод выполняет обновление токена доступа для уже совершенного входа в один из дозволенных режимов доступа.
    /// </remarks>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [HttpPost("refresh-token")]
    public async Task<ActionResult<string>> RefreshTokenAsync(CancellationToken cancellationToken)
    {
        var reportersSet = new ErrorsList(16);
        using var reporter = _reportersFactory.CreateAuthorizedUserOperationReporter(
            User.Identity?.Name,
            reportersSet,
            Microsoft.Extensions.Logging.LogLevel.Error);

        // Resolves the user from the current Bearer principal, with the authentication service
        // passed in for lookup. Null means the token's user could not be resolved, and the
        // reported errors become the response.
        var user = await ClaimsIdentityHelper.TryExtractAuthorizedUserOrGetByName(User, _authenticationService, reporter, cancellationToken);
        if (user is null)
        {
            return reportersSet.BuildResult();
        }

        // As in the other endpoints, resolution errors are dropped so only token-creation errors
        // are returned.
        reportersSet = new ErrorsList(16);
        var tokenReporter = _reportersFactory.CreateTokenReporter(reportersSet);
        if (!_jwtFactory.TryCreateToken(user, tokenReporter, out var token))
        {
            return reportersSet.BuildResult();
        }

        return Ok(token);
    }
}
