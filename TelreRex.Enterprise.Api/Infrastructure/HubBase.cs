/*
 * Base SignalR hub that admits only connections carrying an authorized user. Each admitted
 * connection joins a group named by role and user id, and its per-connection data is tracked in a
 * shared connections manager. Subclasses build that data in CreateConnectionData and release it in
 * ReleaseConnectionData. The base adds the data to the manager after the group join and removes it
 * on disconnect. A rejected connection receives an Error message and is aborted after a delay.
 */
using Microsoft.AspNetCore.SignalR;

using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Api.Infrastructure;

internal static class HubConstants
{
    /// <summary>
    /// Joins the role and the user id as text with a slash, so each role-and-user pair maps to one
    /// group name.
    /// </summary>
    public static string MakeGroupName(EnterpriseRoles role, UserId userId)
        => $"{role}/{userId}";

    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(4);
}

public abstract class HubBase<TConnection>(
    IHubConnectionsManager<TConnection> connectionsManager,
    IHubContext<HubBase<TConnection>> hubContext,
    IHubReportersFactory reportersFactory)
    : Hub
{
    protected readonly IHubConnectionsManager<TConnection> ConnectionsManager = connectionsManager;

    private readonly IHubContext<HubBase<TConnection>> _hubContext = hubContext;

    protected IHubReportersFactory ReportersFactory { get; } = reportersFactory;

    public override async Task OnConnectedAsync()
    {
        var connectionId = Context.ConnectionId;

        if (Context.User == null)
        {
            await AbortConnection(Context.ConnectionAborted);

            return;
        }

        var userName = Context.User.Identity?.Name;

        if (userName == null)
        {
            await AbortConnection(Context.ConnectionAborted);

            return;
        }

        // The four-second timeout, linked with the connection's abort token, bounds only the group
        // join below. Data creation waits on the abort token alone.
        using var timeout = new CancellationTokenSource(HubConstants.Timeout);
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, Context.ConnectionAborted);

        var name = UserName.Parse(userName);

        using var reporter = ReportersFactory.CreateAuthorizedUserOperationReporter(name,
                                                                                    Microsoft.Extensions.Logging.LogLevel
                                                                                        .Error);

        if (!ClaimsIdentityHelper.TryExtractAuthorizedUser(Context.User, out var user, reporter))
        {
            await AbortConnection(Context.ConnectionAborted);

            return;
        }

        await Groups.AddToGroupAsync(connectionId, HubConstants.MakeGroupName(user.Role, user.Identity.Id), combined.Token);

        var data = await CreateConnectionData(user, connectionId, Context.ConnectionAborted);

        // The connection becomes visible through the manager only here, after the group join and
        // data creation, so an exception thrown earlier leaves it untracked.
        ConnectionsManager.AddUserConnection(connectionId, data);

        await base.OnConnectedAsync();

        // Sends the localized user-not-found text, waits eight seconds, then aborts. If the
        // connection closes first, the delay is cancelled and the abort is skipped. Other failures
        // are only logged.
        async Task AbortConnection(CancellationToken cancellationToken)
        {
            try
            {
                await _hubContext.Clients.Client(connectionId).SendAsync("Error",
                                                                         ReportersFactory.Localization.UserNotFound,
                                                                         cancellationToken);

                await Task.Delay(TimeSpan.FromSeconds(8), cancellationToken);

                Context.Abort();
            }
            catch (OperationCanceledException)
            {
                //Ignore
            }
            catch (Exception ex)
            {
                using var logger = ReportersFactory.CreateCommonLogger(connectionId, Microsoft.Extensions.Logging.LogLevel.Error);

                logger.UnknownError(ex);
            }
        }
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        // Data is released only for connections that were added, so rejected connections never
        // reach ReleaseConnectionData.
        if (ConnectionsManager.TryRemoveUserConnection(Context.ConnectionId, out var user))
            await ReleaseConnectionData(user);

        await base.OnDisconnectedAsync(exception);
    }

    protected abstract Task<TConnection> CreateConnectionData(AuthenticatedUser<EnterpriseRoles> user, string connectionId, CancellationToken cancellationToken);

    protected abstract Task ReleaseConnectionData(TConnection connection);
}
