/*
 * Serves client settings to the authenticated caller through three GET endpoints: a stored
 * application profile as raw bytes, the effective local security, and a minimal user description.
 * Each action first reads the user from the request's claims and answers 401 if that fails. Each
 * later step gets a fresh ErrorsList, which it reports into through a reporter made by the factory
 * for that kind of work. The result built from that list therefore reflects only the step that
 * just ran. Repository calls pass the request's abort token so that a dropped client cancels
 * pending lookups.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.Models.LocalSecurityApi;
using UserDescription = TelreRex.Enterprise.SDK.API.UsersApi.UserDescription;

namespace TelreRex.Enterprise.Api.UsersConfig;

[Authorize(AuthenticationSchemes = "Bearer")]
[ApiController]
[Route("api/[controller]")]
public sealed class ClientSettingsController : ControllerBase
{
    private readonly IUsersProfilesRepository _usersProfilesRepository;
    private readonly IUsersRepository _usersRepository;
    private readonly IRolesRepository _rolesRepository;
    /// <summary>
    /// Stored as the untyped factory interface, while the constructor takes the generic variant
    /// bound to this controller, which the assignment shows is compatible.
    /// </summary>
    private readonly IWebApiReportersFactory _reportersFactory;

    public ClientSettingsController(IUsersProfilesRepository usersProfilesRepository, IUsersRepository usersRepository,
         IRolesRepository rolesRepository,
        ITypedWebApiReportersFactory<ClientSettingsController> reportersFactory)
    {
        _usersProfilesRepository = usersProfilesRepository;
        _usersRepository = usersRepository;
        _rolesRepository = rolesRepository;
        _reportersFactory = reportersFactory;
    }

    [HttpGet("profile")]
    public async Task<IActionResult> GetProfile()
    {
        var errors = new ErrorsList(16);

        using var userOpReporter = _reportersFactory.CreateAuthorizedUserOperationReporter(User.Identity?.Name, errors);

        if (!ClaimsIdentityHelper.TryExtractUserId(User, out var user, userOpReporter))
        {
            return errors.BuildResult(StatusCodes.Status401Unauthorized);
        }

        errors = new ErrorsList(16);

        using var searchReporter =
            _reportersFactory.CreateSearchAllRolesForUserReporter(errors);

        var username = await _usersProfilesRepository.TryGetProfileNameForUser(user.Value, searchReporter,
            HttpContext.RequestAborted);

        // A missing profile name with no recorded errors means the user has no profile, so the
        // answer is 200 with an empty byte array rather than an error.
        if (username is null)
        {
            return errors.HasErrors
                ? errors.BuildResult(0)
                : Ok(Array.Empty<byte>());
        }

        errors = new ErrorsList(16);

        using var fileOperationReporter = _reportersFactory.CreateFileOperationReporter(errors);

        var result = await _usersProfilesRepository.TryGetAppProfileBytes(username, fileOperationReporter,
            HttpContext.RequestAborted);

        return errors.HasErrors
            ? errors.BuildResult(0)
            : Ok(result);
    }

    [HttpGet("localSecurity")]
    public async Task<ActionResult<LocalSecurity>> GetLocalSecurity()
    {
        var errors = new ErrorsList(16);

        using var userOpReporter = _reportersFactory.CreateAuthorizedUserOperationReporter(User.Identity?.Name, errors);

        if (!ClaimsIdentityHelper.TryExtractUserId(User, out var user, userOpReporter))
        {
            return errors.BuildResult(StatusCodes.Status401Unauthorized);
        }

        errors = new ErrorsList(16);

        {
            using var searchReporter =
                _reportersFactory.CreateSearchAllRolesForUserReporter(errors);
            var userDescription = await _usersRepository.TryGetUserByIdAsync(user.Value, searchReporter,
                HttpContext.RequestAborted);

            // A null description ends the request with whatever the search reporter recorded into
            // the current list.
            if (userDescription is null)
            {
                return errors.BuildResult(0);
            }

            // Roles are resolved from the id inside the stored description, reusing the same
            // reporter and error list as the user lookup.
            var calculatedRoles = await RoleHelper.TryGetAllRolesForUserAsync(_rolesRepository,
                userDescription.UserIdentity.Id, searchReporter, HttpContext.RequestAborted);

            if (calculatedRoles is null)
            {
                return errors.BuildResult(0);
            }

            errors = new ErrorsList(16);

            using var rolesReporter = _reportersFactory.CreateRolesOperationReporter(errors);

            var roleSecurity =
                await RoleHelper.GetComposedLocalSecurityOrDefaultAsync(_rolesRepository,
                    calculatedRoles.Select(r => r.Id), rolesReporter, HttpContext.RequestAborted);

            // This result is not null-checked, so the error list alone decides whether the roles'
            // security is usable.
            if (errors.HasErrors)
            {
                return errors.BuildResult(0);
            }

            // Composes the roles' combined security with the user's own stored local security,
            // then maps the composed value to the SDK LocalSecurity model.
            var security = SubjectPropertiesHelper.Compose(roleSecurity,
                userDescription.Properties.LocalSecurity);

            return Ok(Converters.SubjectLocalSecurityConverter.Convert(security));
        }
    }

    [HttpGet("userDescription")]
    public ActionResult<UserDescription> GetUserDescription()
    {
        var errors = new ErrorsList(16);

        using var userOpReporter = _reportersFactory.CreateAuthorizedUserOperationReporter(User.Identity?.Name, errors);

        if (!ClaimsIdentityHelper.TryExtractUserIdentity(User, out var user, userOpReporter))
        {
            return errors.BuildResult(StatusCodes.Status401Unauthorized);
        }

        // Built only from the claims identity, with no repository call, which is why this action
        // stays synchronous.
        var dto = new UserDescription(user.Id, user.UserName);

        return Ok(dto);
    }
}
