/*
 * Issues an access token for an analytics server. The caller's identity comes from the bearer
 * claims, and the user's permissions for the server are then looked up. The server's key comes
 * from the connected-servers watcher and its current time from the times service. The JWT factory
 * combines these into a token, which is returned with the server id and permissions. Each step
 * writes to a fresh errors list whose result becomes the response when that step fails.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using AnalyticsServerAuthenticationApi = TelreRex.Enterprise.SDK.API.AnalyticsServerAuthenticationApi;

namespace TelreRex.Enterprise.Api.General;

/// <summary>
/// Контроллер операций предоставления доступа к аналитическим серверам.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize(AuthenticationSchemes = "Bearer")]
public sealed class AnalyticsServerAuthController : ControllerBase
{
    private readonly IConnectedAnalyticsServersWatcher _connectedAnalyticsServers;
    private readonly IAnalyticsServersPermissionsService _analyticsServersPermissionsRepository;
    /// <summary>
    /// Supplies the per-server time passed to token creation.
    /// </summary>
    private readonly ITimesService<AnalyticsServerId> _analyticsServersTimesService;
    private readonly IJwtFactory _tokensCreator;
    private readonly IWebApiReportersFactory _reportersFactory;

    /// <summary>
    /// Инициализация экземпляра класса.
    /// </summary>
    /// <param name="connectedAnalyticsServers">Watcher подключённых аналитических серверов.</param>
    /// <param name="analyticsServersPermissionsRepository">Репозиторий полномочий аналитических серверов.</param>
    /// <param name="analyticsServersTimesService">Сервис времён аналитических серверов.</param>
    /// <param name="tokensCreator">Фабрика токенов.</param>
    /// <param name="reportersFactory">Фабрика специализированных регистраторов событий Web API.</param>
    public AnalyticsServerAuthController(
        IConnectedAnalyticsServersWatcher connectedAnalyticsServers,
        IAnalyticsServersPermissionsService analyticsServersPermissionsRepository,
        ITimesService<AnalyticsServerId> analyticsServersTimesService,
        IJwtFactory tokensCreator,
        ITypedWebApiReportersFactory<AnalyticsServerAuthController> reportersFactory)
    {
        _connectedAnalyticsServers = connectedAnalyticsServers;
        _analyticsServersPermissionsRepository = analyticsServersPermissionsRepository;
        _analyticsServersTimesService = analyticsServersTimesService;
        _tokensCreator = tokensCreator;
        _reportersFactory = reportersFactory;
    }

    /// <summary>
    /// Операция предоставления доступа к аналитическим серверам.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult<AnalyticsServerAuthenticationApi.AcquireAccessResult>> AcquireAccessToAnalyticsServer([FromBody] [BindRequired] AnalyticsServerId serverId)
    {
        ErrorsList errorsCollector = new (16);
        using var commonReporter = _reportersFactory.CreateAuthorizedUserOperationReporter(User.Identity?.Name, errorsCollector);
        // A caller whose identity cannot be extracted from the claims gets 401 with the collected
        // errors.
        if (!ClaimsIdentityHelper.TryExtractUserIdentity(User, out var userIdentity, commonReporter))
            return errorsCollector.BuildResult(StatusCodes.Status401Unauthorized);

        #region Формируем токен

        // Replaces the identity-stage list, so a permissions failure reports only permissions
        // errors.
        errorsCollector = new ErrorsList(16);
        using var permissionsCompositionReporter = _reportersFactory.CreateServerPermissionsCompositionReporter(userIdentity.Id, serverId, errorsCollector);
        var permissions = await _analyticsServersPermissionsRepository.TryGetServerPermissionsCompositionAsync(userIdentity.Id, serverId, permissionsCompositionReporter, HttpContext.RequestAborted);
        // Permissions come back as a nullable value; no value means the lookup failed and its
        // errors are returned.
        if (!permissions.HasValue)
            return errorsCollector.BuildResult();

        // The check short-circuits, so the time lookup is skipped when the server has no key. A
        // missing key or a missing time both give a localized server-not-found error, since token
        // creation needs both.
        if (!_connectedAnalyticsServers.TryGetKey(serverId, out var serverKey) ||
            !_analyticsServersTimesService.TryGetServerTime(serverId, out var serverTime))
            return ErrorsFactory.ServerNotFound(_reportersFactory.Localization);

        errorsCollector = new ErrorsList(16);
        using var tokenReporter = _reportersFactory.CreateTokenReporter(errorsCollector);
        // Pairs the extracted identity with the resolved permissions as the subject of the token.
        AuthenticatedUser<AnalyticsServerPermissions> authenticatedUser = new(userIdentity, permissions.Value);
        // The key and time are those of the requested server, so the token is created for that
        // server specifically; failure returns the token reporter's errors.
        if (!_tokensCreator.TryCreateToken(authenticatedUser, serverKey, serverTime, tokenReporter, out var token))
            return errorsCollector.BuildResult();

        #endregion Формируем токен

        return Ok(new AnalyticsServerAuthenticationApi.AcquireAccessResult(serverId, permissions.Value, token));
    }
}
