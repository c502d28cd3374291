/*
 * Attaches a handler to each connected video server's user action event and detaches it before
 * that server disconnects. It does this only between host start and stop. Login and logout
 * messages become actions. Each action carries the enterprise user when the server's user number
 * maps to one. The user's address is then looked up and the action is written on a background
 * task. Stopping detaches every handler and cancels the lifetime token, which also cancels address
 * lookups and writes still running.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Services.Servers;
using TelreRex.Enterprise.Services.Users;
using TelreRex.Messaging;

namespace TelreRex.Enterprise.Services.UsersActions;

/// <summary>
/// Writes the logins and logouts that connected video servers journal into the user actions
/// journal, with the user's address as the server reports it. A session of an approved external
/// user is written under the enterprise user's id.
/// </summary>
public sealed class UserActionsJournal(
    ConnectedVideoServersWatcher serversWatcher,
    IUserIdsMatches idsMatches,
    ConnectedUsersWatcher usersWatcher,
    IUserActionsWriter writer,
    IReportersFactory reportersFactory) : IHostedService
{
    /// <summary>
    /// Keeps each server's handler so that the same delegate instance can be removed later.
    /// </summary>
    private readonly ConcurrentDictionary<VideoServerId, (UplinkedServer Server, EventHandler<LogMessage> Handler)> _servers = [];
    private readonly CancellationTokenSource _lifeTime = new();

    public Task StartAsync(CancellationToken cancellationToken)
    {
        serversWatcher.Connected += OnServerConnected;
        serversWatcher.BeforeDisconnect += OnBeforeServerDisconnect;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        serversWatcher.Connected -= OnServerConnected;
        serversWatcher.BeforeDisconnect -= OnBeforeServerDisconnect;
        foreach (var (server, handler) in _servers.Values)
            server.UserAction -= handler;
        _servers.Clear();
        _lifeTime.Cancel();
        return Task.CompletedTask;
    }

    private void OnServerConnected(IConnectedVideoServersWatcher sender, UplinkedServer server)
    {
        EventHandler<LogMessage> handler = (_, message) => OnLogMessage(server.Inn, message);
        // A second Connected event for an id that is already held attaches nothing.
        if (_servers.TryAdd(server.Inn, (server, handler)))
            server.UserAction += handler;
    }

    private void OnBeforeServerDisconnect(IConnectedServersWatcher<VideoServerId> sender,
        ServerDescription<VideoServerId> description)
    {
        if (_servers.TryRemove(description.Id, out var entry))
            entry.Server.UserAction -= entry.Handler;
    }

    private void OnLogMessage(VideoServerId serverId, LogMessage message)
    {
        // Any other message kind gives a null action and is ignored. The address starts empty and
        // is filled in before writing.
        var (action, serverUserId) = message switch
        {
            UserLoginLogMessage login => (new UserLoggedInAction(login.Time, serverId,
                FindUser(serverId, login.UserId), login.Login, string.Empty) as UserAction, login.UserId),
            UserLogoutLogMessage logout => (new UserLoggedOutAction(logout.Time, serverId,
                FindUser(serverId, logout.UserId), logout.Login, string.Empty), logout.UserId),
            _ => (null, 0),
        };
        if (action == null)
            return;

        // Asked at once: a user logging out is still in the sessions the server last reported.
        var address = usersWatcher.TryGetUserAddressAsync(serverId, serverUserId, _lifeTime.Token);
        // The event handler returns without waiting; each write gets its own reporter, disposed
        // when the write ends.
        _ = Task.Run(async () =>
        {
            using var reporter = reportersFactory.CreateCommonReporter();
            // An address that is not found is written as an empty string.
            var userAddress = (await address)?.ToString() ?? string.Empty;
            switch (action)
            {
                case UserLoggedInAction loggedIn:
                    await writer.WriteAsync(loggedIn with { UserAddress = userAddress }, reporter, _lifeTime.Token);
                    break;
                case UserLoggedOutAction loggedOut:
                    await writer.WriteAsync(loggedOut with { UserAddress = userAddress }, reporter, _lifeTime.Token);
                    break;
            }
        });
    }

    private UserId? FindUser(VideoServerId serverId, int serverUserId)
    {
        using var reporter = reportersFactory.CreateServerOperationReporter(serverId);
        // The server's int user number is cast to uint for the lookup. If there is no match, the
        // action carries a null user.
        return idsMatches.TryGet(serverId, (uint)serverUserId, reporter, out var userId) ? userId : null;
    }
}
