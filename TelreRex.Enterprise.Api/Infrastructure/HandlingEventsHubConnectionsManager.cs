/*
 * Keeps a thread-safe map from hub connection id to the identity of the user behind it, and keeps
 * stored user names current. The constructor subscribes to the repository's user-change event and
 * Dispose unsubscribes, so an undisposed instance stays referenced by the repository and keeps
 * receiving changes. Adding, removing and looking up go straight to the concurrent dictionary.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Api.Infrastructure;

public interface IHandlingEventsHubConnectionsManager : IHubConnectionsManager<UserIdentity>;

public sealed class HandlingEventsHubConnectionsManager : IHandlingEventsHubConnectionsManager, IDisposable
{
    public HandlingEventsHubConnectionsManager(IUsersRepository usersRepository)
    {
        _usersRepository = usersRepository;

        _usersRepository.UserPropertiesChanged += UsersRepositoryOnUserPropertiesChanged;
    }

    public void Dispose()
    {
        _usersRepository.UserPropertiesChanged -= UsersRepositoryOnUserPropertiesChanged;
    }

    public void AddUserConnection(string connectionId, UserIdentity user)
        => _connections[connectionId] = user;

    public bool TryRemoveUserConnection(string connectionId, [NotNullWhen(true)] out UserIdentity user)
        => _connections.TryRemove(connectionId, out user);

    public bool TryGetUser(string connectionId, [NotNullWhen(true)] out UserIdentity connection)
        => _connections.TryGetValue(connectionId, out connection);

    /// <summary>
    /// Replaces the stored identity for each connection of the changed user whose name differs.
    /// TryUpdate swaps only when the entry still equals the value read during enumeration, so a
    /// concurrent replacement or removal is left as it is.
    /// </summary>
    private void UsersRepositoryOnUserPropertiesChanged(UserDescription userDescription)
    {
        foreach (var (index, connection) in _connections)
        {
            if (connection.Id == userDescription.UserIdentity.Id &&
                connection.UserName != userDescription.UserIdentity.UserName)
                _connections.TryUpdate(index, userDescription.UserIdentity, connection);
        }
    }

    private readonly ConcurrentDictionary<string, UserIdentity> _connections = [];
    
    private readonly IUsersRepository _usersRepository;
}
