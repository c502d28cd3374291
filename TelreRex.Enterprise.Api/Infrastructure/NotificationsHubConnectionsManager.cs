/*
 * Thread-safe registry mapping hub connection ids to their notification connection data. Each
 * operation delegates directly to a concurrent dictionary, so concurrent hub callbacks need no
 * extra locking.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace TelreRex.Enterprise.Api.Infrastructure;

public interface INotificationsHubConnectionsManager : IHubConnectionsManager<Notifications.NotificationsHub.ConnectionData>;

public sealed class NotificationsHubConnectionsManager : INotificationsHubConnectionsManager
{
    /// <summary>
    /// Adding under an id that is already present replaces its earlier data instead of failing.
    /// </summary>
    public void AddUserConnection(string connectionId, Notifications.NotificationsHub.ConnectionData connection)
        => _connections[connectionId] = connection;

    public bool TryRemoveUserConnection(string connectionId, [NotNullWhen(true)] out Notifications.NotificationsHub.ConnectionData connection)
        => _connections.TryRemove(connectionId, out connection);

    public bool TryGetUser(string connectionId, [NotNullWhen(true)] out Notifications.NotificationsHub.ConnectionData connection)
        => _connections.TryGetValue(connectionId, out connection);

    private readonly ConcurrentDictionary<string, Notifications.NotificationsHub.ConnectionData> _connections = [];
}
