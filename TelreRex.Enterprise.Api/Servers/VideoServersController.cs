/*
 * Exposes bearer-protected HTTP endpoints for video servers. Endpoints under the admin policy list
 * and clear the connection requests held by the connected-servers watcher, approve a request by
 * saving a configuration built from it, change a configured server's password, and remove a
 * configuration. Endpoints for any signed-in user return channels, channel output pins and user
 * events, each after a permission check through
 * ChannelsReservingController.PermissionsChecksHelper. Every action follows the same flow: it
 * creates an ErrorsList, gets a reporter from the factory that writes into it, and passes the
 * reporter to the repositories, caches or claim helpers. On failure it returns
 * errors.BuildResult(). Connection state comes from the watcher, while titles, addresses and
 * component descriptions come from caches.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using TelreRex.Enterprise.Api.ChannelsReserving;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.Servers.Converters;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API.VideoServersApi;
using TelreRex.Enterprise.SDK.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TelreRex.Enterprise.Api.Servers;

/// <summary>
/// Контроллер для управления параметрами доступа видеосерверов
/// и запросов подключения неизвестных видеосерверов
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[ApiController]
[Route("api/[controller]")]
public sealed class VideoServersController : ControllerBase
{
    /// <summary>
    /// Пароль доступа к операциям с видеосерверами по умолчанию
    /// </summary>
    private const string AdminPasswordDefault = "masterkey";

    /// <summary>
    /// Менеджер видеосерверов
    /// </summary>
    private readonly IConnectedVideoServersWatcher _connectedServers;

    /// <summary>
    /// Репозиторий сведений о сессиях
    /// </summary>
    private readonly IAuthenticationService _authenticationService;

    /// <summary>
    /// Репозиторий сведений о правах на доступ к каналам видеосерверов
    /// </summary>
    private readonly IVideoServersPermissionsService _permissionsRepository;

    /// <summary>
    /// Репозиторий конфигурации видеосерверов
    /// </summary>
    private readonly IVideoServersConfigurationRepository _serversRepository;

    /// <summary>
    /// Репозиторий сведений о ролях
    /// </summary>
    private readonly IRolesRepository _rolesRepository;

    /// <summary>
    /// Фабрика репортеров
    /// </summary>
    private readonly IWebApiReportersFactory _reportersFactory;

    /// <summary>
    /// Кэш сведений о IP-адресах действительных конфигураций видеосерверов
    /// </summary>
    private readonly IServerAddressesCache<VideoServerId> _serverAddressesCache;

    /// <summary>
    /// Кэш сведений о заголовках каналов видеосерверов
    /// </summary>
    private readonly ITitlesCache<VideoServerId> _titlesCache;

    /// <summary>
    /// Кэш сведений об элементах видеосерверов
    /// </summary>
    private readonly IVideoServersComponentsDescriptionsCache _componentsDescriptionsCache;

    /// <summary>
    /// Конструктор
    /// </summary>
    public VideoServersController(
        IConnectedVideoServersWatcher connectedServers,
        IAuthenticationService authenticationService,
        IVideoServersPermissionsService permissionsRepository,
        IVideoServersConfigurationRepository serversRepository,
        IRolesRepository rolesRepository,
        ITitlesCache<VideoServerId> titlesCache,
        IVideoServersComponentsDescriptionsCache componentsDescriptionsCache,
        IServerAddressesCache<VideoServerId> serverAddressesCache,
        ITypedWebApiReportersFactory<VideoServersController> reportersFactory)
    {
        // The reporters factory is injected typed to this controller but stored through the
        // general IWebApiReportersFactory interface, so the typed factory must implement it.
        _connectedServers = connectedServers;
        _authenticationService = authenticationService;
        _permissionsRepository = permissionsRepository;
        _serversRepository = serversRepository;
        _rolesRepository = rolesRepository;
        _titlesCache = titlesCache;
        _componentsDescriptionsCache = componentsDescriptionsCache;
        _serverAddressesCache = serverAddressesCache;
        _reportersFactory = reportersFactory;
    }

    /// <summary>
    /// Выполняет получение возможностей операций с конфигурацией видеосерверов
    /// </summary>
    [Authorize(Policy = "AdminRoleRequirements")]
    [HttpGet("Capabilities")]
    public ActionResult<RepositoryCapabilities> GetCapabilities()
    {
        // Returns the repository's capabilities object as it is; no reporter is involved, so this
        // action has no error path of its own.
        return Ok(_serversRepository.Capabilities);
    }

    /// <summary>
    /// Выполняет получение списка неподтверждённых запросов подключения
    /// видеосерверов
    /// </summary>
    [Authorize(Policy = "AdminRoleRequirements")]
    [HttpGet("new")]
    public ActionResult<IReadOnlyList<RequestsListEntry>> GetRequestsList()
    {
        // Pending requests are read from the watcher, not from the configuration repository;
        // approving one later looks it up in this same list by id.
        var requests = _connectedServers.GetRequests();

        // Each request becomes a flat entry, kept in the order the watcher returned them.
        return Ok(requests
            .Select(request => new RequestsListEntry(
                    Timestamp: request.Timestamp,
                    ServerId: request.Id,
                    ServerAddress: request.RemoteHost,
                    ServerTitle: request.Title))
            .ToList());
    }

    /// <summary>
    /// Выполняет очистку списка неподтверждённых запросов подключения
    /// видеосерверов
    /// </summary>
    [Authorize(Policy = "AdminRoleRequirements")]
    [HttpDelete("new")]
    public ActionResult ClearRequestsList()
    {
        // Only the watcher is called here; the configuration repository is not touched.
        _connectedServers.ClearRequests();

        return NoContent();
    }

    /// <summary>
    /// Выполняет получение списка лицензированных видеосерверов
    /// </summary>
    [Authorize(Policy = "AdminRoleRequirements")]
    [HttpGet]
    public async Task<ActionResult<IReadOnlyList<LicensedServersListEntry>>> GetConfiguredAsync()
    {
        var errors = new ErrorsList();
        // The reporter records failures into errors; the using declaration disposes it when the
        // method returns, after the result is built.
        using var repositoryReporter = _reportersFactory.CreateRepositoryReporter(errors);

        // HttpContext.RequestAborted cancels the repository read if the client disconnects.
        var servers = await _serversRepository.GetAllAsync(repositoryReporter, HttpContext.RequestAborted);

        // A null list means the read failed. Whatever the reporter recorded in errors becomes the
        // response.
        if (servers is null)
            return errors.BuildResult();

        // The watcher snapshot is taken once here, so every entry is built against the same view
        // of connection state, combined with the title and address caches.
        var converter = new VideoServerConverter(
            _connectedServers.GetSnapshot(),
            _titlesCache,
            _serverAddressesCache);

        // The watcher's last-error and licensed-channel-count lookups are passed as method groups
        // so the converter can query them for each configured server.
        var description = servers
            .Select(s => converter.ToLicensedServersListEntryAsync(s, _connectedServers.TryGetLastError, _connectedServers.TryGetLicenseApprovedChannelsCount));

        return Ok(description);
    }

    /// <summary>
    /// Выполняет предоставление доступа неподтверждённому видеосерверу
    /// </summary>
    /// <param name="serverId">Идентификатор видеосервера</param>
    /// <param name="changePassword">Параметры входа администратора</param>
    [Authorize(Policy = "AdminRoleRequirements")]
    [HttpPost("{serverId}")]
    public async Task<ActionResult> SetConfiguredAsync(
        [FromRoute] VideoServerId serverId,
        [FromBody, BindRequired] ChangePasswordRequest changePassword)
    {
        // One error list is shared by both reporters below, so a failure from either ends up in
        // the same response.
        var errors = new ErrorsList();

        using var serverAddReporter = _reportersFactory.CreateAddServerRequestReporter(serverId, errors);

        // Only a server that currently has a pending request can be approved; the id is matched
        // against the watcher's request list.
        var request = _connectedServers.GetRequests()
            .FirstOrDefault(r => r.Id == serverId);

        // With no matching request the reporter records NoServersRequestFound, and that recorded
        // error forms the response.
        if (request is null)
        {
            serverAddReporter.NoServersRequestFound();

            return errors.BuildResult();
        }

        // A second reporter, for the configuration add, is created only after the request was
        // found.
        using var reporter = _reportersFactory.CreateAddConfigurationReporter(serverId, errors);

        // The public key comes from the pending request with a null-forgiving operator. The
        // password falls back to AdminPasswordDefault when the body or its Password is null.
        var serverInfo = new VideoServerConfiguration(
            serverId,
            request.PublicKey!,
            changePassword?.Password ?? AdminPasswordDefault,
            request.Title);

        // The boolean outcome of TryAddServerConfigurationAsync is not read; success is decided
        // only by whether the reporter added errors.
        await _serversRepository.TryAddServerConfigurationAsync(serverInfo, reporter, HttpContext.RequestAborted);

        // An empty error list yields 204 No Content; otherwise the recorded errors are turned into
        // the response.
        return errors.HasErrors
            ? errors.BuildResult()
            : NoContent();
    }

    /// <summary>
    /// Выполняет обновление конфигурации видеосервера
    /// </summary>
    /// <param name="serverId">Идентификатор видеосервера</param>
    /// <param name="changePassword">Параметры входа администратора</param>
    [Authorize(Policy = "AdminRoleRequirements")]
    [HttpPatch("{serverId}/password")]
    public async Task<ActionResult> UpdatePasswordAsync(
        [FromRoute] VideoServerId serverId,
        [FromBody, BindRequired] ChangePasswordRequest changePassword)
    {
        var errors = new ErrorsList();

        using var reporter = _reportersFactory.CreateServerConfigurationReporter(serverId, errors);

        // As in SetConfiguredAsync, a null Password is replaced with AdminPasswordDefault before
        // the repository update.
        await _serversRepository.TryUpdatePasswordAsync(
            serverId,
            changePassword.Password ?? AdminPasswordDefault,
            reporter,
            HttpContext.RequestAborted);

        return errors.HasErrors
            ? errors.BuildResult()
            : NoContent();
    }

    /// <summary>
    /// Выполняет удаление лицензии видеосервера
    /// </summary>
    /// <param name="serverId">Идентификатор видеосервера</param>
    /// <param name="updateUsers">Удалить этот сервер из всех сетевых ролей</param>
    [Authorize(Policy = "AdminRoleRequirements")]
    [HttpDelete("{serverId}")]
    public async Task<ActionResult> RemoveConfiguredAsync(
        [FromRoute] VideoServerId serverId,
        [FromQuery] bool updateUsers)
    {
        var errors = new ErrorsList();

        using var reporter = _reportersFactory.CreateServerConfigurationReporter(serverId, errors);

        // The configuration is removed first; failures go to the shared error list rather than
        // ending the method.
        await _serversRepository.TryRemoveServerConfigurationAsync(serverId, reporter, HttpContext.RequestAborted);

        // Role cleanup runs whenever updateUsers is true, whatever the removal reported. It uses
        // the same reporter, so errors from both steps are combined.
        if (updateUsers)
            await _rolesRepository.RemoveServerForAllRolesAsync(serverId, reporter, HttpContext.RequestAborted);

        return errors.HasErrors
            ? errors.BuildResult()
            : NoContent();
    }

    /// <summary>
    /// Выполняет запрос списка каналов видеосервера
    /// </summary>
    /// <param name="serverId">Идентификатор видеосервера</param>
    [Authorize(Policy = "DenyAnonymousAuthorizationRequirement")]
    [HttpGet("{serverId}/channels")]
    public async Task<ActionResult<IReadOnlyList<ChannelDescription>>>
        GetChannels([FromRoute] VideoServerId serverId)
    {
        var errors = new ErrorsList();

        // User.Identity?.Name may be null; the reporter is still created with it.
        using var reporter = _reportersFactory.CreateAuthorizedUserOperationReporter(User.Identity?.Name, errors);

        // If the user id cannot be taken from the claims, the recorded errors are returned with
        // status 401 instead of the default status.
        if (!ClaimsIdentityHelper.TryExtractUserId(User, out var userId, reporter))
            return errors.BuildResult(StatusCodes.Status401Unauthorized);

        // The channel count comes from the watcher, so only a currently connected server can be
        // listed; otherwise a server-disconnected error is returned.
        if (!_connectedServers.TryGetServerInfo(serverId, out var serverInfo))
            return ErrorsFactory.ServerDisconnected(_reportersFactory.Localization);

        // Every channel index of the server is checked. For example, ChannelsCount 4 gives [0, 1,
        // 2, 3]. A count of 0 gives an empty list, which the private overload rejects as a bad
        // request.
        var checkConnectPermissionsResult = await CheckUserHasConnectPermissionsFor(
            userId.Value,
            serverId,
            Enumerable.Range(0, serverInfo.ChannelsCount).Select(i => (uint)i).ToArray(),
            HttpContext.RequestAborted);

        // A failed check carries its own ready-made result, which is returned unchanged.
        if (!checkConnectPermissionsResult.Success)
            return checkConnectPermissionsResult.ErrorResult!;

        // Titles are looked up per server. Channels missing from the cache get a null title rather
        // than being dropped.
        var channelsTitles = _titlesCache.GetChannelsTitlesCache(serverId);

        // Only the channels the permission check allowed are described. For example, a request for
        // [0, 1, 2, 3] with permission for [1, 3] yields two entries.
        var description = checkConnectPermissionsResult.Channels
            .Select(index => new ChannelDescription(
                Index: index,
                Title: channelsTitles.TryGetValue(index, out var title)
                    ? title
                    : null))
            .ToList();

        return Ok(description);
    }

    /// <summary>
    /// Выполняет запрос списка выводов канала видеосервера
    /// </summary>
    /// <param name="serverId">Идентификатор видеосервера</param>
    /// <param name="channelId">Идентификатор канала</param>
    [Authorize(Policy = "DenyAnonymousAuthorizationRequirement")]
    [HttpGet("{serverId}/channels/{channelId}/pins")]
    public async Task<ActionResult<IReadOnlyList<ChannelPinDescription>>>
        GetChannelPins(
            [FromRoute] VideoServerId serverId,
            [FromRoute] uint channelId)
    {
        var errors = new ErrorsList();

        // Same user extraction as in GetChannels, but the server does not have to be connected for
        // this endpoint.
        using var reporter = _reportersFactory.CreateAuthorizedUserOperationReporter(User.Identity?.Name, errors);

        if (!ClaimsIdentityHelper.TryExtractUserId(User, out var userId, reporter))
            return errors.BuildResult(StatusCodes.Status401Unauthorized);

        // Only the single requested channel is checked; if it is not permitted, the overload
        // returns Forbidden.
        var checkConnectPermissionsResult = await CheckUserHasConnectPermissionsFor(
            userId.Value,
            serverId,
            new[] { channelId },
            HttpContext.RequestAborted);

        if (!checkConnectPermissionsResult.Success)
            return checkConnectPermissionsResult.ErrorResult!;

        // A fresh error list is used for reading pins, so nothing left in the earlier list can
        // leak into this response. The earlier reporter still writes to the old list.
        errors = new ErrorsList();

        using var reportersReporter = _reportersFactory.CreateServerPropertiesReaderReporter<VideoServerId>(errors);

        // A false result means the cache could not supply the pins; its reporter has recorded why,
        // and those errors become the response.
        if (_componentsDescriptionsCache.TryGetCameraOutPinsDescriptions(
            serverId,
            channelId,
            reportersReporter,
            out var pins) == false)
        {
            return errors.BuildResult();
        }

        // Pins are mapped to plain id-and-name pairs in the cache's order.
        var description = pins
            .Select(r => new ChannelPinDescription(PinId: r.PinId, Name: r.Name))
            .ToArray();

        return Ok(description);
    }

    /// <summary>
    /// Выполняет получение списка потенциальных событий пользователя
    /// видеосервера
    /// </summary>
    /// <param name="serverId">Идентификатор видеосервера</param>
    [Authorize(Policy = "DenyAnonymousAuthorizationRequirement")]
    [HttpGet("{serverId}/userEvents")]
    public async Task<ActionResult<IReadOnlyList<UserEventDescription>>>
        GetUserEventsAsync([FromRoute] VideoServerId serverId)
    {
        var errors = new ErrorsList();

        using var reporter = _reportersFactory.CreateAuthorizedUserOperationReporter(User.Identity?.Name, errors);

        if (!ClaimsIdentityHelper.TryExtractUserId(User, out var userId, reporter))
            return errors.BuildResult(StatusCodes.Status401Unauthorized);

        // The server-level overload passes an empty channel list straight to the helper, skipping
        // the empty-list guard and the Forbidden conversion.
        var checkConnectPermissionsResult = await CheckUserHasConnectPermissionsFor(
            userId.Value,
            serverId,
            HttpContext.RequestAborted);

        if (!checkConnectPermissionsResult.Success)
            return checkConnectPermissionsResult.ErrorResult!;

        // As in GetChannelPins, a new error list isolates failures of the descriptions read.
        errors = new ErrorsList();

        using var reportersReporter = _reportersFactory.CreateServerPropertiesReaderReporter<VideoServerId>(errors);

        // Unlike the pins lookup this read is asynchronous; a null result signals failure.
        var events = await _componentsDescriptionsCache.TryGetUserEventsDescriptionsAsync(
            serverId,
            reportersReporter,
            HttpContext.RequestAborted);

        if (events is null)
            return errors.BuildResult();

        // Events are mapped to id-and-name pairs in the order the cache returned them.
        var description = events
            .Select(r => new UserEventDescription(EventId: r.EventId, Name: r.Name))
            .ToArray();

        return Ok(description);
    }

    /// <summary>
    /// Выполняет проверку прав пользователя на подключение к заданному каналу
    /// </summary>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <param name="serverId">Идентификатор видеосервера</param>
    /// <param name="channelsIndexes">Список индексов каналов видеосервера</param>
    /// <param name="cancellationToken">Признак отмены выполнения операции</param>
    private async Task<ChannelsReservingController.PermissionsChecksHelper.CheckPermissionsResult>
        CheckUserHasConnectPermissionsFor(
        UserId userId,
        VideoServerId serverId,
        IReadOnlyList<uint> channelsIndexes,
        CancellationToken cancellationToken)
    {
        // An empty index list is answered with a bad request before any permission lookup, so the
        // helper is never called with nothing to check.
        if (channelsIndexes.Count == 0)
        {
            return new ChannelsReservingController.PermissionsChecksHelper.CheckPermissionsResult(
                Success: false,
                Channels: Array.Empty<uint>(),
                ErrorResult: ErrorsFactory.BadRequestResult(_reportersFactory.Localization.ChannelsListIsEmptyError));
        }

        // The helper is built per call from the user id and the injected authentication,
        // permissions and reporter services.
        var permissionsHelper = new ChannelsReservingController.PermissionsChecksHelper(
            userId,
            _authenticationService,
            _permissionsRepository,
            _reportersFactory);

        // The helper's result lists only the channels among channelsIndexes that the user may
        // connect to.
        var checkResult = await permissionsHelper.CheckUserHasConnectPermissionsFor(serverId, channelsIndexes, cancellationToken);

        // An empty permitted list is turned into Forbidden. Otherwise the helper's result,
        // including any failure it reported itself, is passed through. For example, checking [5]
        // without permission yields Forbidden.
        return checkResult.Channels.Count == 0
            ? new ChannelsReservingController.PermissionsChecksHelper.CheckPermissionsResult(
                Success: false,
                Channels: Array.Empty<uint>(),
                ErrorResult: ErrorsFactory.Forbidden(_reportersFactory.Localization))
            : checkResult;
    }

    /// <summary>
    /// Выполняет проверку прав пользователя на подключение к видеосерверу
    /// </summary>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <param name="serverId">Идентификатор видеосервера</param>
    /// <param name="cancellationToken">Признак отмены выполнения операции</param>
    private Task<ChannelsReservingController.PermissionsChecksHelper.CheckPermissionsResult>
        CheckUserHasConnectPermissionsFor(
        UserId userId,
        VideoServerId serverId,
        CancellationToken cancellationToken)
    {
        // Built the same way as in the channel-list overload, but the result is not post-processed
        // here.
        var permissionsHelper = new ChannelsReservingController.PermissionsChecksHelper(
            userId,
            _authenticationService,
            _permissionsRepository,
            _reportersFactory);

        // An empty channel array is passed to ask about the server as a whole. The result,
        // including its Success flag, is returned exactly as the helper produces it.
        return permissionsHelper.CheckUserHasConnectPermissionsFor(
            serverId,
            Array.Empty<uint>(),
            cancellationToken);
    }
}
