/*
 * Tracks which users are connected to which video servers and raises UsersListChanged or
 * ConnectedServersOnUserChanged when that picture changes. For each video server reported by the
 * ConnectedVideoServersWatcher it creates a ServerWatcher. The ServerWatcher reads the server's
 * connected clients on creation, on refresh and on login or logout log messages, and splits them
 * into external clients (mapped to enterprise UserIds through IdsMatches) and local ones (login
 * plus address). Each kind keeps a server-to-users map under its own lock, rebuilds the inverse
 * user-to-servers map with Map, and checks it against the old one with Compare; events are raised
 * after the lock is released. Enterprise connection counts in _counters decide which users
 * GetUsersMap lists. StartAsync must run before any server is watched, and StopAsync disposes
 * every watcher.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net;
using Microsoft.Extensions.Hosting;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Services.Servers;
using TelreRex.Messaging;

namespace TelreRex.Enterprise.Services.Users;

public sealed class ConnectedUsersWatcher : IConnectedUsersWatcher, IHostedService, IDisposable
{
    private readonly IReportersFactory _reportersFactory;

    /// <summary>
    /// One watcher per connected video server, keyed by the server's Inn; added on Connected,
    /// removed and disposed on BeforeDisconnect or at stop.
    /// </summary>
    private readonly ConcurrentDictionary<VideoServerId, ServerWatcher> _serversWatchers
        = new ConcurrentDictionary<VideoServerId, ServerWatcher>();

    /// <summary>
    /// Open connections per enterprise user; a user appears in GetUsersMap exactly while a key
    /// exists here, and a count of 1 marks a first connect.
    /// </summary>
    private readonly ConcurrentDictionary<UserId, int> _counters =
        new ConcurrentDictionary<UserId, int>();

    /// <summary>
    /// Latest enterprise users reported per server, the source from which
    /// _enterpriseUsersWithServers is rebuilt; read and written only under
    /// _enterpriseUsersSyncRoot.
    /// </summary>
    private readonly SortedDictionary<VideoServerId, SortedSet<UserId>> _serversWithEnterpriseUsers =
        new SortedDictionary<VideoServerId, SortedSet<UserId>>();

    /// <summary>
    /// Inverse user-to-servers map, replaced as a whole by each rebuild; apart from that,
    /// OnUserDisconnected only removes an entry.
    /// </summary>
    private SortedDictionary<UserId, SortedSet<VideoServerId>> _enterpriseUsersWithServers =
        new SortedDictionary<UserId, SortedSet<VideoServerId>>();

    private readonly object _enterpriseUsersSyncRoot = new object();

    /// <summary>
    /// Same pair as the enterprise maps, for local users, guarded by _localUsersSyncRoot and filled
    /// only when ShowLocalUsers is true.
    /// </summary>
    private readonly SortedDictionary<VideoServerId, SortedSet<IUserWithIp>> _serversWithLocalUsers =
        new SortedDictionary<VideoServerId, SortedSet<IUserWithIp>>();

    private SortedDictionary<IUserWithIp, SortedSet<VideoServerId>> _localUsersWithServers =
        new SortedDictionary<IUserWithIp, SortedSet<VideoServerId>>();

    private readonly object _localUsersSyncRoot = new object();

    public event Action<IConnectedUsersWatcher>? UsersListChanged;
    public event Action<IConnectedUsersWatcher>? ConnectedServersOnUserChanged;

    private bool ShowLocalUsers { get; }

    private ConnectedVideoServersWatcher ServersWatcher { get; }

    private IApprovedUsersMap<VideoServerId, IServerPermissions> VideoServersMap { get; }

    private IApprovedUsersMap<AnalyticsServerId, AnalyticsServerPermissions> AnalyticsServersMap { get; }

    private IApprovedUsersMap<NvrServerId, NvrServerPermissions> NvrServersMap { get; }

    private IUserIdsMatches IdsMatches { get; }

    public ConnectedUsersWatcher(
        ConnectedVideoServersWatcher serversWatcher,
        IApprovedUsersMap<VideoServerId, IServerPermissions> videoServersMap,
        IApprovedUsersMap<AnalyticsServerId, AnalyticsServerPermissions> analyticsServersMap,
        IApprovedUsersMap<NvrServerId, NvrServerPermissions> nvrServersMap,
        IUserIdsMatches idsMatches,
        bool showLocalUsers,
        IReportersFactory reportersFactory)
    {
        ServersWatcher = serversWatcher;
        VideoServersMap = videoServersMap;
        AnalyticsServersMap = analyticsServersMap;
        NvrServersMap = nvrServersMap;
        IdsMatches = idsMatches;
        ShowLocalUsers = showLocalUsers;
        _reportersFactory = reportersFactory;
    }

    /// <summary>
    /// Watchers are created only from Connected events raised after this subscription.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        ServersWatcher.Connected += OnServerConnected;
        ServersWatcher.BeforeDisconnect += OnBeforeServerDisconnect;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unsubscribing first keeps new watchers from being added while the existing ones are
    /// disposed; the user maps and counters are left as they are.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        ServersWatcher.Connected -= OnServerConnected;
        ServersWatcher.BeforeDisconnect -= OnBeforeServerDisconnect;

        foreach (var sw in _serversWatchers.Values)
        {
            sw.Dispose();
        }

        _serversWatchers.Clear();

        return Task.CompletedTask;
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// A counted user that no server reports still appears, with an empty video server list.
    /// </summary>
    public ConnectedUsersInfo GetUsersMap()
    {
        var list = _counters.Keys
            .Select(userId => new ApprovedUserInfo(userId, GetServersFor(userId),
                AnalyticsServersMap.GetConnectedServers(userId), NvrServersMap.GetConnectedServers(userId)))
            .ToList();

        var locals = GetLocalUsers();

        return new ConnectedUsersInfo(list, locals);
    }

    /// <summary>
    /// The address a connected server reports for a session of its user (the user's id on that
    /// server): the one it last reported, or, for a user not in that report (just logged in), the
    /// one it reports next. Null when the server doesn't report the user.
    /// </summary>
    public Task<IPAddress?> TryGetUserAddressAsync(VideoServerId serverId, int serverUserId,
        CancellationToken cancellationToken) =>
        _serversWatchers.TryGetValue(serverId, out var serverWatcher)
            ? serverWatcher.TryGetAddressAsync(serverUserId, cancellationToken)
            : Task.FromResult<IPAddress?>(null);

    /// <summary>
    /// Copies the set inside the lock, so the caller's list is independent of later rebuilds; an
    /// empty array when the user is on no server.
    /// </summary>
    private IReadOnlyList<VideoServerId> GetServersFor(UserId userId)
    {
        lock (_enterpriseUsersSyncRoot)
        {
            return _enterpriseUsersWithServers.TryGetValue(userId, out var set)
                ? set.ToList()
                : Array.Empty<VideoServerId>();
        }
    }

    /// <summary>
    /// AddOrUpdate returns the new count: a first connection gives 1 and triggers the event and a
    /// re-read on every server watcher, while a second one gives 2 and does nothing.
    /// </summary>
    public void OnUserConnected(UserId userId)
    {
        if (_counters.AddOrUpdate(userId, 1, (_, count) => count + 1) == 1)
        {
            UsersListChanged?.Invoke(this);
            foreach (var sw in _serversWatchers.Values)
            {
                sw.Refresh();
            }
        }
    }

    public void OnUserDisconnected(UserId userId)
    {
        // If the user is absent, the count is created at 0 and the cleanup below runs. The count is
        // removed only while it is still 0, so a connect that lands in between keeps the user.
        if (_counters.AddOrUpdate(userId, 0, (_, count) => count - 1) == 0
            && _counters.TryRemove(KeyValuePair.Create(userId, 0)))
        {
            // Cleanup drops the user from the id matches, the three permission maps and the
            // inverse map; _serversWithEnterpriseUsers keeps the user until that server's next
            // report rebuilds the map.
            IdsMatches.OnUserDisconnected(userId);
            VideoServersMap.OnUserDisconnected(userId);
            AnalyticsServersMap.OnUserDisconnected(userId);
            NvrServersMap.OnUserDisconnected(userId);

            lock (_enterpriseUsersSyncRoot)
            {
                _enterpriseUsersWithServers.Remove(userId);
            }

            UsersListChanged?.Invoke(this);
        }
    }

    /// <summary>
    /// The watcher starts its first read in its own constructor; TryAdd keeps the first watcher
    /// when the same Inn is already present.
    /// </summary>
    private void OnServerConnected(IConnectedVideoServersWatcher sender, UplinkedServer server)
    {
        var serverWatcher = new ServerWatcher(server, EnterpriseUsersListChanged, LocalUsersListChanged,
            _reportersFactory);

        _serversWatchers.TryAdd(server.Inn, serverWatcher);
    }

    /// <summary>
    /// Disposing the watcher first ends its log subscription and pending address waits; the server
    /// is then dropped from both maps and the inverse maps are rebuilt and compared.
    /// </summary>
    private void OnBeforeServerDisconnect(IConnectedServersWatcher<VideoServerId> sender,
        ServerDescription<VideoServerId> description)
    {
        var serverId = description.Id;
        if (_serversWatchers.TryRemove(serverId, out var serverWatcher))
        {
            serverWatcher.Dispose();
        }

        // The flags are shared by the enterprise and local steps, so each event fires at most once
        // per disconnect.
        bool usersListChanged = false, serversListChanged = false;
        lock (_enterpriseUsersSyncRoot)
        {
            // Remove returns false for a server that never reported users, and then there is
            // nothing to rebuild.
            if (_serversWithEnterpriseUsers.Remove(serverId))
            {
                var newEnterpriseUsersWithServers = Map(_serversWithEnterpriseUsers);
                Compare(_enterpriseUsersWithServers, newEnterpriseUsersWithServers, ref usersListChanged,
                    ref serversListChanged);
                _enterpriseUsersWithServers = newEnterpriseUsersWithServers;
            }
        }

        if (ShowLocalUsers)
        {
            lock (_localUsersSyncRoot)
            {
                if (_serversWithLocalUsers.Remove(serverId))
                {
                    var newLocalUsersWithServers = Map(_serversWithLocalUsers);
                    Compare(_localUsersWithServers, newLocalUsersWithServers, ref usersListChanged,
                        ref serversListChanged);
                    _localUsersWithServers = newLocalUsersWithServers;
                }
            }
        }

        if (usersListChanged)
        {
            UsersListChanged?.Invoke(this);
        }

        if (serversListChanged)
        {
            ConnectedServersOnUserChanged?.Invoke(this);
        }
    }

    /// <summary>
    /// One entry per distinct local user, in the comparer order of the sorted map, each with a copy
    /// of its servers.
    /// </summary>
    private IReadOnlyList<ServerLocalUserInfo> GetLocalUsers()
    {
        if (!ShowLocalUsers)
        {
            return Array.Empty<ServerLocalUserInfo>();
        }

        lock (_localUsersSyncRoot)
        {
            return _localUsersWithServers.Select(pair => new ServerLocalUserInfo(pair.Key.GetStringPresentation(),
                    pair.Value.ToList()))
                .ToList();
        }
    }

    private void LocalUsersListChanged(VideoServerId serverId, IReadOnlyList<UserWithIp<string>> users)
    {
        if (!ShowLocalUsers)
        {
            return;
        }

        bool usersListChanged = false, serversListChanged = false;
        lock (_localUsersSyncRoot)
        {
            // A report from a server already in the map always sets the servers flag, so
            // ConnectedServersOnUserChanged fires even when Compare finds the inverse map
            // unchanged.
            serversListChanged |= _serversWithLocalUsers.ContainsKey(serverId);

            // The set orders and deduplicates users through the IUserWithIp ordinal text
            // comparison.
            _serversWithLocalUsers[serverId] = new SortedSet<IUserWithIp>(users);
            var mapped = Map(_serversWithLocalUsers);
            Compare(_localUsersWithServers, mapped, ref usersListChanged, ref serversListChanged);
            _localUsersWithServers = mapped;
        }

        if (usersListChanged)
        {
            UsersListChanged?.Invoke(this);
        }

        if (serversListChanged)
        {
            ConnectedServersOnUserChanged?.Invoke(this);
        }
    }

    /// <summary>
    /// The reporter is disposed when the method returns. Without a match table for the server, the
    /// report is dropped and the server keeps its previous set.
    /// </summary>
    private void EnterpriseUsersListChanged(VideoServerId serverId, IReadOnlyList<UserWithIp<uint>> users)
    {
        using var logger = _reportersFactory.CreateServerOperationReporter(serverId);

        if (!IdsMatches.TryGetAllMatches(serverId, logger, out var matches))
        {
            return;
        }

        // External ids with no match are skipped: clients 5 and 7 with only 5 matched yield a
        // single UserId. The query is lazy and runs inside the lock.
        var newUserIds = users.Select(u => matches.TryGetValue(u.Id, out var userId) ? userId : null as UserId?)
            .Where(item => item != null).Cast<UserId>();

        bool usersListChanged = false, serversListChanged = false;
        lock (_enterpriseUsersSyncRoot)
        {
            serversListChanged |= _serversWithEnterpriseUsers.ContainsKey(serverId);

            _serversWithEnterpriseUsers[serverId] = new SortedSet<UserId>(newUserIds);
            var newEnterpriseUsersWithServers = Map(_serversWithEnterpriseUsers);
            Compare(_enterpriseUsersWithServers, newEnterpriseUsersWithServers, ref usersListChanged,
                ref serversListChanged);
            _enterpriseUsersWithServers = newEnterpriseUsersWithServers;
        }

        if (usersListChanged)
        {
            UsersListChanged?.Invoke(this);
        }

        if (serversListChanged)
        {
            ConnectedServersOnUserChanged?.Invoke(this);
        }
    }


    /// <summary>
    /// Inverts a server-to-users map, for example {S1:{A,B}, S2:{B}} becomes {A:{S1}, B:{S1,S2}}; a
    /// server with an empty set adds nothing, so users on no server are absent.
    /// </summary>
    private static SortedDictionary<TUserId, SortedSet<VideoServerId>> Map<TUserId>(
        SortedDictionary<VideoServerId, SortedSet<TUserId>> serversWithLocalUsers)
        where TUserId : notnull
    {
        var map = new SortedDictionary<TUserId, SortedSet<VideoServerId>>();
        foreach (var (serverId, users) in serversWithLocalUsers)
        {
            foreach (var user in users)
            {
                if (!map.TryGetValue(user, out var servers))
                {
                    map.Add(user, new SortedSet<VideoServerId> { serverId });
                }
                else
                {
                    servers.Add(serverId);
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Both maps are sorted, so an ordered key comparison detects any added or removed user. A user
    /// present in both with different server sets sets the servers flag: {A:{S1}} to {A:{S1,S2}}
    /// leaves users unchanged and servers changed. It stops once both flags are set.
    /// </summary>
    private static void Compare<TUserId>(SortedDictionary<TUserId, SortedSet<VideoServerId>> previous,
        SortedDictionary<TUserId, SortedSet<VideoServerId>> @new, ref bool userListChanged,
        ref bool serverListChanged) where TUserId : notnull
    {
        userListChanged |= !previous.Keys.SequenceEqual(@new.Keys);

        foreach (var (user, prev) in previous)
        {
            if (userListChanged && serverListChanged)
            {
                return;
            }

            if (!@new.TryGetValue(user, out var newList))
            {
                userListChanged = true;
            }
            else
            {
                serverListChanged |= !prev.SequenceEqual(newList);
            }
        }
    }

    /// <summary>
    /// Record equality over Id and Address is what Distinct and SequenceEqual rely on in
    /// GetConnectedUsers.
    /// </summary>
    private sealed record UserWithIp<T>(T Id, IPAddress Address) : IUserWithIp
    {
        public string GetStringPresentation()
        {
            return $"{Id} ({Address})";
        }
    }

    private sealed record EnterpriseUserWithIp(VideoServerId ServerId, uint Id, IPAddress Address)
        : IUserWithIp
    {
        public string GetStringPresentation()
        {
            return $"Внешний пользователь ({Address})";
        }
    }


    private interface IUserWithIp : IComparable<IUserWithIp>
    {
        string GetStringPresentation();

        // The sorted sets and maps of local users need an order; the records' text holds all their fields.
        int IComparable<IUserWithIp>.CompareTo(IUserWithIp? other) => string.CompareOrdinal(ToString(), other?.ToString());
    }

    /// <summary>
    /// Reads one server's connected clients through a delayed action with a one-second delay. It
    /// keeps the latest user-id-to-address table for TryGetAddressAsync and calls the owner's
    /// callbacks only when the enterprise or local list differs from the previous one.
    /// </summary>
    private sealed class ServerWatcher : IDisposable
    {
        private readonly DelayedAsyncAction<int> _getConnectedUsersAction;
        private readonly UplinkedServer _server;
        private readonly Action<VideoServerId, IReadOnlyList<UserWithIp<uint>>> _enterpriseUsersListChanged;
        private readonly Action<VideoServerId, IReadOnlyList<UserWithIp<string>>> _localUsersListChanged;
        private readonly IReportersFactory _reportersFactory;

        private IReadOnlyList<UserWithIp<uint>> _previousEnterpriseApprovedUserIds =
            Array.Empty<UserWithIp<uint>>();

        private IReadOnlyList<UserWithIp<string>> _prevLocalUsersNames = Array.Empty<UserWithIp<string>>();

        /// <summary>
        /// Replaced as a whole after each successful read and never changed in place, so lookups
        /// need no lock.
        /// </summary>
        private IReadOnlyDictionary<int, IPAddress> _addresses = new Dictionary<int, IPAddress>();

        // Completed when a read that started after it was taken ends.
        private TaskCompletionSource _nextRead = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public ServerWatcher(
            UplinkedServer server,
            Action<VideoServerId, IReadOnlyList<UserWithIp<uint>>> enterpriseUsersListChanged,
            Action<VideoServerId, IReadOnlyList<UserWithIp<string>>> localUsersListChanged,
            IReportersFactory reportersFactory)
        {
            _server = server;
            _enterpriseUsersListChanged = enterpriseUsersListChanged;
            _localUsersListChanged = localUsersListChanged;
            _reportersFactory = reportersFactory;

            _getConnectedUsersAction = new DelayedAsyncAction<int>(GetConnectedUsers, TimeSpan.FromSeconds(1));
            _server.UserAction += OnLogMessage;
            Refresh();
        }

        public void Dispose()
        {
            _server.UserAction -= OnLogMessage;
            _getConnectedUsersAction.DisposeAsync();
            // Completing the pending read releases any TryGetAddressAsync caller, which then looks
            // in the last table.
            _nextRead.TrySetResult();
        }

        /// <summary>
        /// The pending-read task is taken before the lookup, so a miss waits for a read that began
        /// after the lookup's table. No read is started here: the wait ends when a refresh, a login
        /// or logout message, or disposal completes it. Cancellation throws from WaitAsync, and the
        /// result is null if the user is still absent.
        /// </summary>
        public async Task<IPAddress?> TryGetAddressAsync(int userId, CancellationToken cancellationToken)
        {
            var nextRead = _nextRead.Task;
            if (_addresses.TryGetValue(userId, out var address))
                return address;

            await nextRead.WaitAsync(cancellationToken);
            return _addresses.GetValueOrDefault(userId);
        }

        public void Refresh()
        {
            _getConnectedUsersAction.Invoke(0);
        }

        /// <summary>
        /// Swapping in a fresh completion source before the query makes callers that arrive during
        /// the query wait for the next read. The old one is completed after the table is replaced,
        /// or on failure with the table unchanged.
        /// </summary>
        private async Task GetConnectedUsers(DelayedAsyncAction<int> __, int ___, CancellationToken cancellationToken)
        {
            IReadOnlyList<ConnectedClientInfo> clients;
            var read = Interlocked.Exchange(ref _nextRead, new(TaskCreationOptions.RunContinuationsAsynchronously));

            try
            {
                clients = await _server.GetConnectedClientsAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                using var logger = _reportersFactory.CreateConnectedUsersWatcherLogger(_server.Inn);
                logger.GetConnectedClientsError(ex);
                read.TrySetResult();
                return;
            }

            // DistinctBy keeps the first client per UserID, so ToDictionary does not throw when
            // one user has several sessions.
            _addresses = clients.DistinctBy(x => x.UserID).ToDictionary(x => x.UserID, x => ToIpAddress(x.HostIP));
            read.TrySetResult();

            var enterpriseUsers = clients.Where(x => x.IsExternal)
                .Select(x => new UserWithIp<uint>((uint)x.UserID, ToIpAddress(x.HostIP))).ToList();

            // SequenceEqual compares in the server's order, so the same users in a different order
            // count as a change.
            if (!enterpriseUsers.SequenceEqual(_previousEnterpriseApprovedUserIds))
            {
                _enterpriseUsersListChanged(_server.Inn, enterpriseUsers);
                _previousEnterpriseApprovedUserIds = enterpriseUsers;
            }

            // Local clients are named by their login from the server's security users. Ids the
            // server doesn't know are dropped, and Distinct merges sessions with the same login
            // and address.
            var localUsers = clients.Where(x => !x.IsExternal).Select(client =>
            {
                return _server.Security.Users.TryGetUserById(client.UserID, out var telreRexUser, out _)
                    ? new UserWithIp<string>(telreRexUser.Login, ToIpAddress(client.HostIP))
                    : null;
            }).Where(item => item != null).Cast<UserWithIp<string>>().Distinct().ToList();

            if (!localUsers.SequenceEqual(_prevLocalUsersNames))
            {
                _localUsersListChanged(_server.Inn, localUsers);
                _prevLocalUsersNames = localUsers;
            }
        }

        private void OnLogMessage(object? sender, LogMessage msg)
        {
            // Only login and logout messages trigger a re-read; other user actions leave the lists
            // as they are.
            if (msg is UserLoginLogMessage or UserLogoutLogMessage)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Going through uint keeps a negative int from becoming a negative long, which IPAddress
        /// rejects. The lowest byte becomes the first octet, so 0x8001A8C0 gives 192.168.1.128.
        /// </summary>
        internal static IPAddress ToIpAddress(int ip) => new IPAddress((uint)ip);
    }
}
