/*
 * Handles a user's request to approve a video server connection. It first resolves the caller's
 * identity from the bearer claims, then looks up the user's permissions composition for the
 * server. With no permissions it sends a refusal; otherwise it sends an approval carrying those
 * permissions through the connected-servers watcher. Each stage gets its own errors list and
 * reporter, and the response is built from the list of the stage that failed. Sends to the server
 * run under a fixed timeout, and their exceptions become reported errors instead of propagating.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using AcquireApproveApi = TelreRex.Enterprise.SDK.API.AcquireApproveApi;

namespace TelreRex.Enterprise.Api.General;

/// <summary>
/// Контроллер операций подтверждения подключений видеосерверов.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize(AuthenticationSchemes = "Bearer")]
public sealed class AcquireApproveController : ControllerBase
{
    /// <summary>
    /// Bounds each approve or refuse send at 10 seconds, with its own token source rather than the
    /// request's abort token, so a send can time out even while the client is still waiting.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10D);

    private readonly IConnectedVideoServersWatcher _connectedServers;
    private readonly IVideoServersPermissionsService _permissionsRepository;
    /// <summary>
    /// The typed factory is held as its base interface and creates a separate reporter for each
    /// stage of the operation.
    /// </summary>
    private readonly IWebApiReportersFactory _reportersFactory;

    /// <summary>
    /// Инициализация экземпляра класса.
    /// </summary>
    /// <param name="connectedServers">Watcher подключённых видеосерверов.</param>
    /// <param name="permissionsRepository">Репозиторий полномочий видеосерверов.</param>
    /// <param name="reportersFactory">Фабрика специализированных регистраторов событий Web API.</param>
    public AcquireApproveController(
        IConnectedVideoServersWatcher connectedServers,
        IVideoServersPermissionsService permissionsRepository,
        ITypedWebApiReportersFactory<AcquireApproveController> reportersFactory)
    {
        _connectedServers = connectedServers;
        _permissionsRepository = permissionsRepository;
        _reportersFactory = reportersFactory;
    }

    /// <summary>
    /// Операция одобрения подключения видеосервера.
    /// </summary>
    /// <param name="connectionRequest">Запрос на подключение видеосервера.</param>
    [HttpPost]
    public async Task<ActionResult<AcquireApproveApi.ApproveConnectionResult>> AcquireApprove([FromBody] [BindRequired] AcquireApproveApi.Request connectionRequest)
    {
        // Initial capacity of 16; the reporter writes errors here, and BuildResult turns them into
        // the response if identity extraction fails.
        ErrorsList errorsCollector = new (16);
        using IAuthorizedUserOperationReporter commonReporter = _reportersFactory.CreateAuthorizedUserOperationReporter(User.Identity?.Name, errorsCollector);
        if (!ClaimsIdentityHelper.TryExtractUserIdentity(User, out var userIdentity, commonReporter))
            return errorsCollector.BuildResult(StatusCodes.Status401Unauthorized);

        VideoServerId serverId = connectionRequest.ServerId;
        string token = connectionRequest.Token;

        #region Подготавливаем отчёт о работе с полномочиями видеосервера

        // Collects errors from the send stage only; its result is returned when the approval send
        // fails or throws.
        ErrorsList approveErrorsCollector = new (16);
        using var approveReporter = _reportersFactory.CreateSendApproveReporter(userIdentity.Id, serverId, approveErrorsCollector);

        #endregion Подготавливаем отчёт о работе с полномочиями видеосервера

        #region Отправляем отказ в подключении

        // A fresh list keeps permissions-stage errors apart from identity-stage ones;
        // commonReporter still writes to the earlier list.
        errorsCollector = new ErrorsList(16);
        using var permissionsCompositionReporter = _reportersFactory.CreateServerPermissionsCompositionReporter(userIdentity.Id, serverId, errorsCollector);
        var permissions = await _permissionsRepository.TryGetServerPermissionsCompositionAsync(userIdentity.Id, serverId, permissionsCompositionReporter, HttpContext.RequestAborted);
        // Missing permissions still lead to a refusal being sent to the server before the
        // permissions errors are returned to the caller.
        if (permissions is null)
        {
            await SendRefuse(serverId, token, userIdentity.UserName, userIdentity.Id, approveReporter);
            return errorsCollector.BuildResult();
        }

        #endregion Отправляем отказ в подключении

        #region Отправляем одобрение подключения

        // Catching every exception, including the cancellation raised when the 10-second timeout
        // expires, turns send failures into an error response built from approveErrorsCollector.
        try
        {
            using CancellationTokenSource cts = new (DefaultTimeout);
            bool isSuccess = await _connectedServers.TrySendApproveUnsafeAsync(serverId, token, userIdentity, permissions, cts.Token);
            if (!isSuccess)
            {
                // A false result carries no exception, so null is reported.
                approveReporter.SendApproveError(null);
                return approveErrorsCollector.BuildResult();
            }
        }
        catch (Exception exc)
        {
            approveReporter.SendApproveError(exc);
            return approveErrorsCollector.BuildResult();
        }

        approveReporter.TraceSendApproveSuccess();
        // Reached only after a successful send; the same permissions that were sent to the server
        // are echoed back to the caller.
        return Ok(new AcquireApproveApi.ApproveConnectionResult(serverId, permissions));

        #endregion Отправляем одобрение подключения
    }

    /// <summary>
    /// Sends a refusal as a best effort: any exception, including timeout cancellation, goes to
    /// reporter.SendRefuseError and is not rethrown, so the caller's response is the same whether
    /// or not the refusal went through.
    /// </summary>
    private async Task SendRefuse(VideoServerId serverId, string token, UserName userName, UserId userId, ISendApproveReporter reporter)
    {
        try
        {
            using CancellationTokenSource cts = new(DefaultTimeout);
            await _connectedServers.TrySendRefuseAsync(serverId, token, userId, userName, cts.Token);
        }
        catch (Exception exc)
        {
            reporter.SendRefuseError(exc);
        }
    }
}
