/*
 * Map of permissions for each pairing of user and server. Callers can read, set or remove one
 * pairing, drop a whole server, list a user's servers and react to a user disconnecting.
 */
using TelreRex.Enterprise.Domain.Shared;
using System.Diagnostics.CodeAnalysis;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IApprovedUsersMap<TId, TPermissions>
    where TId : IServerId
{
    /// <summary>
    /// permissions is non-null only when true is returned.
    /// </summary>
    bool TryGetPermissions(UserId userId, TId serverId, [NotNullWhen(true)] out TPermissions? permissions);

    void TryUpdate(UserId userId, TId serverId, TPermissions permissions);

    void Remove(UserId userId, TId serverId);

    void RemoveServer(TId serverId);

    IReadOnlyList<TId> GetConnectedServers(UserId userId);

    void OnUserDisconnected(UserId userId);
}
