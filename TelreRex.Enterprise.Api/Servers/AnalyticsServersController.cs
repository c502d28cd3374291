/*
 * Manages analytics server configurations. Connecting goes through the live-servers watcher first
 * and then the configuration repository, while changing an address or removing a server touches
 * only the repository and, when asked, the roles. Every action collects failures in one ErrorsList
 * through operation reporters. ConnectAsync decides by the values the calls return, whereas the
 * other two actions ignore them and decide only by whether any error was reported.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API.AnalyticsServersApi;

namespace TelreRex.Enterprise.Api.Servers;

/// <summary>
/// Connects analytics servers by address and keeps their configurations; the watcher follows the
/// stored configurations. Every action requires the admin policy.
/// </summary>
[ApiController]
[Authorize(AuthenticationSchemes = "Bearer", Policy = "AdminRoleRequirements")]
[Route("api/[controller]")]
public sealed class AnalyticsServersController : ControllerBase {
	private readonly IConnectedAnalyticsServersWatcher _connectedServers;
	private readonly IAnalyticsServersConfigurationRepository _serversRepository;
	private readonly IRolesRepository _rolesRepository;
	private readonly ITypedWebApiReportersFactory<AnalyticsServersController> _reportersFactory;

	public AnalyticsServersController(IConnectedAnalyticsServersWatcher connectedServers, IAnalyticsServersConfigurationRepository serversRepository, IRolesRepository rolesRepository, ITypedWebApiReportersFactory<AnalyticsServersController> reportersFactory) {
		_connectedServers = connectedServers;
		_serversRepository = serversRepository;
		_rolesRepository = rolesRepository;
		_reportersFactory = reportersFactory;
	}

	/// <summary>
	/// Logs in to the server at the address, which names its own id and title, and stores its
	/// configuration; a server whose configuration can't be stored, and none was before, is
	/// disconnected again.
	/// </summary>
	[HttpPost]
	public async Task<ActionResult<AnalyticsServerDescription>> ConnectAsync([FromBody, BindRequired] ConnectServerRequest request, CancellationToken cancellationToken) {
		ServerAddress address = new(request.Address);
		// A missing password is used for the login and stored as an empty string.
		string password = request.Password ?? string.Empty;
		ErrorsList errors = new(16);
		using IConnectAnalyticsServerReporter reporter = _reportersFactory.CreateConnectAnalyticsServerReporter(address, errors);
		// errors.GetErrors is passed as a delegate, so the watcher can read whatever errors have
		// been reported when it calls it.
		AnalyticsServerDescription? server = await _connectedServers.TryConnectAsync(address, password, reporter, errors.GetErrors, cancellationToken);
		if (server == null) {
			return errors.BuildResult();
		}

		using IAddConfigurationReporter addServerReporter = _reportersFactory.CreateAddConfigurationReporter(server.Id, errors);
		// The stored configuration takes its id and title from the connected server, not from the
		// request, and keeps the address and password that were used to log in.
		if (!await _serversRepository.TryAddServerConfigurationAsync(new AnalyticsServerConfiguration(server.Id, address, password, server.Title), addServerReporter, cancellationToken)) {
			// A server configured before stays connected.
			using IServerConfigurationReporter configurationReporter = _reportersFactory.CreateServerConfigurationReporter(server.Id, errors);
			// Null means there was no earlier configuration, so the connection just made is
			// dropped; the disconnect result is not checked.
			if (await _serversRepository.TryGetServerConfigurationAsync(server.Id, configurationReporter, cancellationToken) == null) {
				_connectedServers.TryDisconnect(server.Id);
			}

			// The response holds the errors of the connect, add and lookup steps together, since
			// all of them report into the same list.
			return errors.BuildResult();
		}

		return Ok(server);
	}

	[HttpPatch("{serverId}/address")]
	public async Task<ActionResult> UpdateAddressAsync([FromRoute] AnalyticsServerId serverId, [FromBody, BindRequired] ChangeAddressRequest request, CancellationToken cancellationToken) {
		ErrorsList errors = new(16);
		using IServerConfigurationReporter reporter = _reportersFactory.CreateServerConfigurationReporter(serverId, errors);
		// The repository's return value is ignored; the outcome is judged only by whether the
		// reporter recorded an error.
		await _serversRepository.TryUpdateUriAsync(serverId, new ServerAddress(request.Address), reporter, cancellationToken);
		return errors.HasErrors ? errors.BuildResult() : NoContent();
	}

	[HttpDelete("{serverId}")]
	public async Task<ActionResult> RemoveConfiguredAsync([FromRoute] AnalyticsServerId serverId, [FromQuery] bool updateUsers, CancellationToken cancellationToken) {
		ErrorsList errors = new(16);
		using IServerConfigurationReporter reporter = _reportersFactory.CreateServerConfigurationReporter(serverId, errors);
		await _serversRepository.TryRemoveServerConfigurationAsync(serverId, reporter, cancellationToken);
		// With updateUsers set, the server is removed from every role even when removing its
		// configuration reported errors; both steps share one reporter and one error list.
		if (updateUsers) {
			await _rolesRepository.RemoveServerForAllRolesAsync(serverId, reporter, cancellationToken);
		}

		return errors.HasErrors ? errors.BuildResult() : NoContent();
	}
}
