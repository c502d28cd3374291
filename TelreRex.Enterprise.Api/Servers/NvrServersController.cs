/*
 * Exposes admin-only HTTP endpoints for NVR servers. Login requests from servers that are not yet
 * configured are read from the connected-servers watcher. An admin accepts one by sending the
 * password that request carried, which stores a new configuration in the repository. Listing joins
 * the stored identities with one snapshot of the watcher's connection state and last errors. Each
 * action collects failures into an ErrorsList through a reporter and answers with either those
 * errors or a success result.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using TelreRex.Enterprise.Api.General;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.Servers.Converters;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API.NvrServersApi;
using TelreRex.Enterprise.SDK.Core;

namespace TelreRex.Enterprise.Api.Servers;

[ApiController]
[Authorize(AuthenticationSchemes = "Bearer", Policy = "AdminRoleRequirements")]
[Route("api/[controller]")]
public class NvrServersController : ControllerBase {
	private readonly IConnectedNvrServersWatcher _connectedServers;
	private readonly INvrServersConfigurationRepository _serversRepository;
	private readonly IRolesRepository _rolesRepository;
	private readonly ITypedWebApiReportersFactory<NvrServerAuthController> _reportersFactory;

	public NvrServersController(IConnectedNvrServersWatcher connectedServers, INvrServersConfigurationRepository serversRepository, IRolesRepository rolesRepository, ITypedWebApiReportersFactory<NvrServerAuthController> reportersFactory) {
		_connectedServers = connectedServers;
		_serversRepository = serversRepository;
		_rolesRepository = rolesRepository;
		_reportersFactory = reportersFactory;
	}

	[Authorize(Policy = "AdminRoleRequirements")]
	[HttpGet("new")]
	public ActionResult<IReadOnlyList<NvrServerIdentity>> GetRequestsList() {
		// Pending requests live only in the watcher, not in the configuration repository.
		IReadOnlyList<NvrServerLoginRequest> requests = _connectedServers.GetNewServersRequests();
		return Ok(requests.Select(request => new RequestsListEntry(request.Time, request.ServerId, request.Title)).ToList());
	}

	[HttpDelete("new")]
	[Authorize(Policy = "AdminRoleRequirements")]
	public ActionResult ClearRequestsList() {
		_connectedServers.ClearRequests();
		return NoContent();
	}

	[HttpGet]
	public async Task<ActionResult<IReadOnlyList<ServersListEntry<NvrServerId>>>> GetConfiguredAsync(CancellationToken cancellationToken) {
		ErrorsList errors = new(16);
		using IRepositoryReporter? reporter = _reportersFactory.CreateRepositoryReporter(errors);
		IReadOnlyList<NvrServerIdentity>? servers = await _serversRepository.GetAllAsync(reporter, cancellationToken);
		// A null list counts as failure; the reporter has already written the cause into errors,
		// and BuildResult turns that into the response.
		if (servers == null) {
			return errors.BuildResult();
		}

		// The snapshot is taken once so every entry in the list is converted against the same view
		// of which servers are connected.
		ServerConverter<NvrServerId> converter = new(_connectedServers.GetSnapshot());
		// Last errors are looked up per server through the watcher's TryGetLastError as each entry
		// is built.
		return Ok(servers.Select(s => converter.ToServersListEntry(s, _connectedServers.TryGetLastError)).ToList());
	}

	[HttpPost("{serverId}")]
	public async Task<ActionResult> SetConfiguredAsync([FromRoute] NvrServerId serverId, [FromBody, BindRequired] ChangePasswordRequest changePassword, CancellationToken cancellationToken) {
		ErrorsList errors = new(16);
		using IAddServerRequestReporter reporter = _reportersFactory.CreateAddServerRequestReporter(serverId, errors);
		// The request is matched by server id; if several requests share an id, only the first one
		// is checked.
		NvrServerLoginRequest? serverRequest = _connectedServers.GetNewServersRequests().FirstOrDefault(r => r.ServerId == serverId);
		if (serverRequest == null) {
			reporter.NoServersRequestFound();
			return errors.BuildResult();
		}

		// A missing password becomes an empty string, so it can only match a request whose
		// password is also empty.
		string password = changePassword?.Password ?? string.Empty;
		// This is an exact, case-sensitive string comparison against the password the server sent
		// with its login request.
		if (password != serverRequest.Password) {
			reporter.InvalidPassword();
			return errors.BuildResult();
		}

		using IAddConfigurationReporter addServerReporter = _reportersFactory.CreateAddConfigurationReporter(serverId, errors);
		NvrServerConfiguration configuration = new(serverId, password, serverRequest.Title);
		// The returned value is not used; success or failure is read back from errors, which the
		// add-configuration reporter fills.
		await _serversRepository.TryAddServerConfigurationAsync(configuration, addServerReporter, cancellationToken);
		return errors.HasErrors ? errors.BuildResult() : NoContent();
	}

	[HttpPatch("{serverId}/password")]
	public async Task<ActionResult> UpdatePasswordAsync([FromRoute] NvrServerId serverId, [FromBody, BindRequired] ChangePasswordRequest changePassword, CancellationToken cancellationToken) {
		// The password is stored as given, and a missing one becomes an empty string.
		string password = changePassword.Password ?? string.Empty;
		ErrorsList errors = new(16);
		using IServerConfigurationReporter reporter = _reportersFactory.CreateServerConfigurationReporter(serverId, errors);
		await _serversRepository.TryUpdatePasswordAsync(serverId, password, reporter, cancellationToken);
		return errors.HasErrors ? errors.BuildResult() : NoContent();
	}

	[HttpDelete("{serverId}")]
	public async Task<ActionResult> RemoveConfiguredAsync([FromRoute] NvrServerId serverId, [FromQuery] bool updateUsers) {
		ErrorsList errors = new(16);
		using IServerConfigurationReporter reporter = _reportersFactory.CreateServerConfigurationReporter(serverId, errors);
		// Both repository calls take the request-aborted token rather than a cancellation
		// parameter.
		await _serversRepository.TryRemoveServerConfigurationAsync(serverId, reporter, HttpContext.RequestAborted);

		// Role cleanup still runs when the removal above has recorded errors, because errors are
		// only checked once at the end.
		if (updateUsers) {
			await _rolesRepository.RemoveServerForAllRolesAsync(serverId, reporter, HttpContext.RequestAborted);
		}

		return errors.HasErrors ? errors.BuildResult() : NoContent();
	}
}
