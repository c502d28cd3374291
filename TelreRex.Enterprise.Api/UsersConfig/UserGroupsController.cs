/*
 * Admin endpoints that add, update and delete user groups through IUsersRepository. Each action
 * makes an ErrorsList with room for 16 entries and a reporter over it for the group in question.
 * It then calls the repository's Try method with the request's abort token and, on failure,
 * returns the result the errors list builds. Success gives the new group or 204 No Content.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API.UserGroupsApi;

namespace TelreRex.Enterprise.Api.UsersConfig
{
    /// <summary>
    /// Adds, changes and deletes the groups of the users tree; users are moved between them by
    /// PATCH api/users/{userId}/group.
    /// </summary>
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [Route("api/[controller]")]
    public sealed class UserGroupsController : ControllerBase
    {
        private readonly IUsersRepository _usersRepository;
        private readonly IWebApiReportersFactory _reportersFactory;

        public UserGroupsController(IUsersRepository usersRepository,
                                    ITypedWebApiReportersFactory<UserGroupsController> reportersFactory)
        {
            _usersRepository = usersRepository;
            _reportersFactory = reportersFactory;
        }

        [HttpPost]
        [Authorize(policy: "AdminRoleRequirements")]
        public async Task<ActionResult<UsersGroup>> AddAsync([FromBody] [BindRequired] AddUserGroupRequest request)
        {
            var errors = new ErrorsList(16);
            // No group id is passed yet, since the group exists only once the repository has added
            // it.
            using var reporter = _reportersFactory.CreateCreateOrUpdateUserGroupReporter(null, errors);
            // A null result is the failure case checked below.
            var group = await _usersRepository.TryAddUserGroupAsync(request.Name, request.ParentGroupId, reporter,
                                                                    HttpContext.RequestAborted);
            // The reply carries only the new group's internal id and its name.
            return group != null
                   ? Ok(new UsersGroup(group.Id.InternalId, group.Name))
                   : errors.BuildResult();
        }

        [HttpPatch("{groupId}")]
        [Authorize(policy: "AdminRoleRequirements")]
        public async Task<IActionResult> UpdateAsync(UserGroupId groupId, [FromBody] [BindRequired] UpdateUserGroupRequest request)
        {
            var errors = new ErrorsList(16);
            using var reporter = _reportersFactory.CreateCreateOrUpdateUserGroupReporter(groupId, errors);
            // A null Name becomes an undefined Optional, so the name is left as it is. For the
            // parent, Optional.Create is given UpdateUserGroupRequest.UndefinedParentGroup as the
            // value meaning "left out", which keeps an omitted parent apart from an explicit null.
            var properties = new UserGroupProperties(
                request.Name != null ? Optional<string>.Create(request.Name) : Optional<string>.CreateUndefined(),
                Optional<UserGroupId?>.Create(request.ParentGroupId, UpdateUserGroupRequest.UndefinedParentGroup));
            var result = await _usersRepository.TryUpdateUserGroupAsync(groupId, properties, reporter, HttpContext.RequestAborted);
            // A false result from the repository gives the errors list's result instead of 204.
            return result ? NoContent() : errors.BuildResult();
        }

        [HttpDelete("{groupId}")]
        [Authorize(policy: "AdminRoleRequirements")]
        public async Task<IActionResult> DeleteAsync(UserGroupId groupId)
        {
            var errors = new ErrorsList(16);
            using var reporter = _reportersFactory.CreateDeleteUserGroupReporter(groupId, errors);
            var result = await _usersRepository.TryDeleteUserGroupAsync(groupId, reporter, HttpContext.RequestAborted);
            return result ? NoContent() : errors.BuildResult();
        }
    }
}
