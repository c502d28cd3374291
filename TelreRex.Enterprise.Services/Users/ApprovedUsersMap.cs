/*
 * Keeps in memory which servers each user is approved on and the permissions held for each, as a
 * concurrent map from users to concurrent maps of servers. Adds create a user's inner map on
 * demand. Removing a user's last server drops the user entry, and a disconnect drops it outright.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Services.Users;

public class ApprovedUsersMap<TId, TPermissions> : IApprovedUsersMap<TId, TPermissions>
    where TId : IServerId
{
    private readonly ConcurrentDictionary<UserId, ConcurrentDictionary<TId, TPermissions>> _map = new ();

    public IReadOnlyList<TId> GetConnectedServers(UserId userId)
    {
        return _map.TryGetValue(userId, out var list) ? [.. list.Keys] : [];
    }

    public void AddOrUpdate(UserId userId, TId serverId, TPermissions permissions)
    {
        _map.AddOrUpdate(userId, 
            _ =>
            {
                var newMap = new ConcurrentDictionary<TId, TPermissions>();
                newMap.TryAdd(serverId, permissions);
                return newMap;
            }, 
            (_, dict) =>
            {
                // The lock on the inner map serializes this add with the empty check in
                // RemoveServerForUser, so that check never runs partway through an add.
                lock (dict)
                {
                    dict.AddOrUpdate(serverId, permissions, (_, _) => permissions);
                }
                return dict;
            });
    }

    public void TryUpdate(UserId userId, TId serverId, TPermissions permissions)
    {
        // Unlike AddOrUpdate, an unknown user is ignored here; for a known user the server entry
        // is added or replaced.
        if (_map.TryGetValue(userId, out var dict))
        {
            dict.AddOrUpdate(serverId, permissions, (_, _) => permissions);
        }
    }

    public void RemoveServer(TId serverId)
    {
        foreach (var (userId, permissionsMap) in _map)
        {
            RemoveServerForUser(serverId, userId, permissionsMap);
        }
    }

    public bool TryGetPermissions(UserId userId, TId serverId, [NotNullWhen(true)] out TPermissions? permissions)
    {
        if (_map.TryGetValue(userId, out var dict) && dict.TryGetValue(serverId, out permissions))
            return true;

        permissions = default;

        return false;
    }

    public void OnUserDisconnected(UserId userId) => _map.TryRemove(userId, out _);

    public void Remove(UserId userId, TId serverId)
    {
        if (_map.TryGetValue(userId, out var permissionsMap))
        {
            RemoveServerForUser(serverId, userId, permissionsMap);
        }
    }

    private void RemoveServerForUser(TId serverId, UserId userId, ConcurrentDictionary<TId, TPermissions> permissionsMap)
    {
        if (permissionsMap.TryRemove(serverId, out _))
        {
            lock (permissionsMap)
            {
                if (permissionsMap.Count == 0)
                    _map.TryRemove(new KeyValuePair<UserId, ConcurrentDictionary<TId, TPermissions>>(userId, permissionsMap));
            }
        }
    }
}
