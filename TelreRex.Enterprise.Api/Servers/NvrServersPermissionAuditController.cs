/*
 * Answers an admin query for the permissions that one user holds on one NVR server, with one entry
 * per role that grants them. The permissions service does the lookup and reports problems through
 * a composed reporter that writes into a shared ErrorsList. A callback on that reporter raises a
 * local flag when the server is reported as not found. That outcome is answered with the results
 * list instead of an error response.
 */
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
[Authorize(AuthenticationSchemes = "Bearer", Policy = "AdminRoleRequirements")]
[Route("api/[controller]")]
public sealed class NvrServersPermissionAuditController : ControllerBase {
	private readonly INvrServersPermissionsService _permissionsService;
	private readonly IWebApiReportersFactory _reportersFactory;

	public NvrServersPermissionAuditController(INvrServersPermissionsService permissionsService, ITypedWebApiReportersFactory<NvrServersPermissionAuditController> reportersFactory) {
		_permissionsService = permissionsService;
		_reportersFactory = reportersFactory;
	}

	[HttpGet]
	public async Task<ActionResult<IReadOnlyList<PermissionAuditItem<NvrServerPermissions>>>> GetPermissionsAsync(
		[FromQuery, BindRequired] UserId userId,
		[FromQuery, BindRequired] NvrServerId serverId,
		CancellationToken cancellationToken
	) {
		// Set only by the callback on the composed reporter; read after the service call returns.
		bool serverNotFound = false;
		ErrorsList errors = new(16);

		using ServerPermissionsCompositionReporterWrapper<VideoServerId> reporter = new(
			_reportersFactory.CreateServerPermissionsCompositionReporter(userId, serverId, errors, LogLevel.Error),
			_reportersFactory.CreateSearchAllRolesForUserReporter(errors, LogLevel.Error),
			_ => {
				serverNotFound = true;
			}
		);

		IReadOnlyList<ServerPermissionsListEntry<NvrServerPermissions>> nvrServerResults =
			await _permissionsService.TryGetServerPermissionsListAsync(userId, serverId, reporter, cancellationToken);

		// Once the not-found callback has fired, every collected error is dropped, including any
		// other errors recorded during the same call.
		if (errors.HasErrors && !serverNotFound) {
			return errors.BuildResult();
		}

		// Only the role and its permissions are copied from each entry into the response array.
		return Ok(nvrServerResults.Select(r => new PermissionAuditItem<NvrServerPermissions>(r.Role, r.Permissions)).ToArray());
	}
}
