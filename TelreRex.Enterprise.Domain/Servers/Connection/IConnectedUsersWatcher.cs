/*
 * Tracks connected users: callers report connects and disconnects and read the users map. Events
 * fire when users or their servers change.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IConnectedUsersWatcher
{
    event Action<IConnectedUsersWatcher> UsersListChanged;

    event Action<IConnectedUsersWatcher> ConnectedServersOnUserChanged;

    ConnectedUsersInfo GetUsersMap();

    void OnUserConnected(UserId userId);

    void OnUserDisconnected(UserId userId);
}
