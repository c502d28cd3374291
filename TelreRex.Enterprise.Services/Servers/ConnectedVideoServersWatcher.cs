/*
 * Accepts uplink connections from video servers and moves each one through a signature check and a
 * configuration lookup, then either parks it as a pending approve request or logs it in and lists
 * it as connected. Each accepted connection is handled on its own background task, and repository
 * events send waiting servers back into the login path or close connected servers whose
 * configuration is removed. Those tasks share the concurrent dictionaries: _waitingServers holds
 * unconfigured connections, _connectedServers holds logged-in ones, and _knownServers keeps the
 * last logged-in connection for the title, address, channel and event lookups, even after it
 * drops. Every login and every listed disconnect recounts how the licensed channels are split.
 * StartAsync must run before anything is accepted, and Dispose shuts everything down once.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using Microsoft.Extensions.Hosting;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Services.System;
using TelreRex.Enterprise.Services.Users;
using TelreRex.Messaging;

namespace TelreRex.Enterprise.Services.Servers;

/// <summary>
/// Listens on the uplink endpoint for video servers. A server with no configuration waits as an
/// approve request (its connection is kept) until an administrator adds its configuration; a
/// configured server must present the stored public key, sign a challenge with it and accept the
/// stored password with full access. Connected servers share the licensed channels in the order
/// they connected.
/// </summary>
public sealed class ConnectedVideoServersWatcher :
    IConnectedVideoServersWatcher,
    IUserPermissionsSender<VideoServerId, IServerPermissions>,
    ITitlesCache<VideoServerId>,
    IServerAddressesCache<VideoServerId>,
    IVideoServersComponentsDescriptionsCache,
    IHostedService,
    IDisposable
{
    private static readonly TimeSpan GreetingTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Period of the license timer, which also fires once immediately on start.
    /// </summary>
    private static readonly TimeSpan LicenseCheckInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Returned by TryGetAddress for a server that has never logged in.
    /// </summary>
    private static readonly ServerAddress EmptyAddress = new(new Uri("tcp://0.0.0.0"));

    private readonly IPEndPoint _endpoint;
    private readonly IVideoServersConfigurationRepository _serversRepository;
    /// <summary>
    /// Lazy, so the informer is only resolved on the first license refresh, not during
    /// construction.
    /// </summary>
    private readonly Lazy<ILicenseInformer> _licenseInformer;
    private readonly IReportersFactory _reportersFactory;
    /// <summary>
    /// Single clock for greeting times, request times and the server-time estimate, so they all
    /// compare consistently.
    /// </summary>
    private readonly Func<DateTime> _getTime;
    private readonly IVideoServersWatcherLogger _logger;
    /// <summary>
    /// Cancelled only by Dispose. Its token stops the accept loop and pending logins, and its state
    /// makes a second Dispose return at once.
    /// </summary>
    private readonly CancellationTokenSource _lifeTime = new();

    /// <summary>
    /// Per-server error collectors that reporters and the logger write into. A server's collector
    /// is cleared when it logs in, and TryGetLastError reads it.
    /// </summary>
    private readonly ConcurrentDictionary<VideoServerId, LastErrorContainer> _lastErrors = [];
    /// <summary>
    /// Pending approve requests, one per server id. An entry is removed when that server logs in or
    /// when ClearRequests runs.
    /// </summary>
    private readonly ConcurrentDictionary<VideoServerId, ServerApproveRequest> _requests = [];
    /// <summary>
    /// Open connections from unconfigured servers. They stay open so that a configuration added
    /// later can log them in without a reconnect.
    /// </summary>
    private readonly ConcurrentDictionary<VideoServerId, UplinkConnection> _waitingServers = [];
    private readonly ConcurrentDictionary<VideoServerId, ConnectedServer> _connectedServers = [];
    /// <summary>
    /// Last connection that logged in for each id. Nothing here ever removes an entry, so the
    /// caches still answer after a disconnect.
    /// </summary>
    private readonly ConcurrentDictionary<VideoServerId, UplinkConnection> _knownServers = [];
    /// <summary>
    /// Local time each connection was accepted. TryLoginAsync reads it when building
    /// ConnectedServer, and the disconnect handler removes it.
    /// </summary>
    private readonly ConcurrentDictionary<UplinkConnection, DateTime> _greetingTimes = [];
    /// <summary>
    /// Serializes RecountLicense so that concurrent recounts do not interleave the per-server
    /// shares or the remainder check.
    /// </summary>
    private readonly object _licenseSyncRoot = new();

    private UplinkListener? _listener;
    private Timer? _licenseTimer;
    /// <summary>
    /// Raised once per login that passes the key and access checks. The value becomes the server's
    /// Order, so earlier logins rank first for channels.
    /// </summary>
    private long _connectionsCounter;
    /// <summary>
    /// Channel count last read from the license; it stays 0 until the first successful refresh.
    /// </summary>
    private uint _licensedChannels;
    /// <summary>
    /// Remainder last announced. It starts as null, so the first recount always raises the event.
    /// </summary>
    private int? _lastRemainder;

    public ConnectedVideoServersWatcher(
        IPEndPoint endpoint,
        IVideoServersConfigurationRepository serversRepository,
        Lazy<ILicenseInformer> licenseInformer,
        Func<DateTime> getTime,
        IReportersFactory reportersFactory)
    {
        _endpoint = endpoint;
        _serversRepository = serversRepository;
        _licenseInformer = licenseInformer;
        _getTime = getTime;
        _reportersFactory = reportersFactory;
        // The logger gets the same create-on-demand lookup as GetErrors, so logged errors also
        // land in the server's container.
        _logger = reportersFactory.CreateVideoServersWatcherLogger(id => _lastErrors.GetOrAdd(id, _ => new LastErrorContainer()));
        // Server clocks are estimated through TryGetServerTime, which only answers for listed
        // servers.
        TimesService = new TimesService<VideoServerId>(getTime, TryGetServerTime);
    }

    /// <summary>
    /// Permissions sent to users on each connected server.
    /// </summary>
    public ApprovedUsersMap<VideoServerId, IServerPermissions> UsersMap { get; } = new();

    public ITimesService<VideoServerId> TimesService { get; }

    /// <summary>
    /// Raised after a server has logged in and is listed.
    /// </summary>
    public event Action<IConnectedVideoServersWatcher, UplinkedServer>? Connected;

    public event Action<IConnectedServersWatcher<VideoServerId>, ServersListChangedArgs<ServerIdentity<VideoServerId>>>? ServersListChanged;

    public event Action<IConnectedServersWatcher<VideoServerId>, ServerDescription<VideoServerId>>? BeforeDisconnect;

    public event Action<IConnectedVideoServersWatcher, ServersListChangedArgs<VideoServerIdentity>>? RequestListChanged;

    public event Action<int>? LicensedChannelsRemainderChanged;

    #region IHostedService

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Repository handlers are attached before the listener starts, so a configuration added
        // while the first servers connect still reaches their waiting connections.
        _serversRepository.ServerAdded += OnServerConfigurationAdded;
        _serversRepository.ServerUpdated += OnServerConfigurationUpdated;
        _serversRepository.ServerRemoved += OnServerConfigurationRemoved;

        // A failure to bind is logged and the watcher keeps running without accepting; the license
        // timer still starts.
        try
        {
            _listener = new UplinkListener(_endpoint);
            _listener.Start();
        }
        catch (Exception ex)
        {
            _logger.StartListeningError(ex);
            _listener = null;
        }

        if (_listener != null)
            _ = Task.Run(() => AcceptLoopAsync(_listener, _lifeTime.Token));

        // A due time of zero makes the first license read immediate. The task is discarded, and
        // RefreshLicenseAsync swallows informer errors.
        _licenseTimer = new Timer(_ => _ = RefreshLicenseAsync(), null, TimeSpan.Zero, LicenseCheckInterval);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Stopping is the same as disposing; the given token is not used.
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Makes every call after the first a no-op, for example StopAsync followed by Dispose.
        if (_lifeTime.IsCancellationRequested)
            return;

        _lifeTime.Cancel();
        _serversRepository.ServerAdded -= OnServerConfigurationAdded;
        _serversRepository.ServerUpdated -= OnServerConfigurationUpdated;
        _serversRepository.ServerRemoved -= OnServerConfigurationRemoved;
        _licenseTimer?.Dispose();
        _listener?.Dispose();

        // Waiting and listed connections are closed; pending requests are left in _requests.
        foreach (var server in _waitingServers.Values)
            server.Dispose();
        foreach (var connected in _connectedServers.Values)
            connected.Server.Dispose();
    }

    #endregion

    #region Connections

    private async Task AcceptLoopAsync(UplinkListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            UplinkConnection server;
            try
            {
                server = await listener.AcceptAsync(GreetingTimeout, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.AcceptTcpClientError(ex);
                continue;
            }

            // Taken right after the accept, so it pairs with the time the server reported in its
            // greeting.
            var greetingTime = _getTime();
            // Each connection is handled on its own task, so a slow handshake does not hold up the
            // next accept.
            _ = Task.Run(() => OnServerAcceptedAsync(server, greetingTime, cancellationToken));
        }
    }

    private async Task OnServerAcceptedAsync(UplinkConnection server, DateTime greetingTime,
        CancellationToken cancellationToken)
    {
        var host = server.RemoteEndPoint.Address.ToString();
        var port = (ushort)server.RemoteEndPoint.Port;

        // An Inn that does not parse is logged as an accept error, and the connection is closed
        // before it is tracked anywhere.
        if (!VideoServerId.TryCreate(server.Inn, out var serverId))
        {
            _logger.AcceptTcpClientError(new FormatException($"'{server.Inn}' from {host}:{port} isn't {nameof(VideoServerId)}"));
            server.Dispose();
            return;
        }

        _logger.ConnectionReceived(serverId, host, port, server.Title);
        // Recorded before the handler is attached so that TryLoginAsync can read it later; the
        // disconnect handler removes it again.
        _greetingTimes[server] = greetingTime;
        // The handler captures this connection object, so a drop of an older connection cannot
        // remove a newer one listed under the same id.
        server.Disconnected += (_, _) => OnServerDisconnected(serverId, server);

        try
        {
            if (!await server.VerifySignatureAsync(cancellationToken))
            {
                _logger.InvalidSignature(serverId, host, port, server.Title);
                server.Dispose();
                return;
            }

            // The reporter writes into this server's error container, so repository failures show
            // up in TryGetLastError.
            using var reporter = _reportersFactory.CreateServerConfigurationReporter(GetErrors(serverId));
            var configuration = await _serversRepository.TryGetServerConfigurationAsync(serverId, reporter, cancellationToken);
            // An unknown server becomes an approve request, and its connection stays open.
            if (configuration == null)
            {
                AddRequest(serverId, server);
                return;
            }

            await TryLoginAsync(serverId, server, configuration, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            server.Dispose();
        }
        catch (Exception ex)
        {
            _logger.ConnectError(serverId, host, port, server.Title, ex);
            server.Dispose();
        }
    }

    /// <summary>
    /// The unconfigured server's connection is kept, so approving the request lets it in at once.
    /// A repeated request from the same server replaces the earlier one.
    /// </summary>
    private void AddRequest(VideoServerId serverId, UplinkConnection server)
    {
        var request = new ServerApproveRequest(serverId, _getTime(), server.Title, ToAddress(server.RemoteEndPoint),
            server.PublicKey);
        // The action changes to UpdateItem only when the update delegate runs, which happens when
        // a request for this id already existed.
        var action = ServersListChangedAction.Add;
        _requests.AddOrUpdate(serverId, request, (_, _) =>
        {
            action = ServersListChangedAction.UpdateItem;
            return request;
        });

        // An older waiting connection with the same id is closed and replaced; the same object is
        // never closed here.
        if (_waitingServers.TryRemove(serverId, out var previous) && previous != server)
            previous.Dispose();
        _waitingServers[serverId] = server;

        RequestListChanged?.Invoke(this, new ServersListChangedArgs<VideoServerIdentity>(action,
            new VideoServerIdentity(serverId, server.Title)));
    }

    private async Task TryLoginAsync(VideoServerId serverId, UplinkConnection server,
        VideoServerConfiguration configuration, CancellationToken cancellationToken)
    {
        var host = server.RemoteEndPoint.Address.ToString();
        var port = (ushort)server.RemoteEndPoint.Port;

        // The server must be the one that was approved: same key as stored.
        if (!configuration.PublicKey.AsSpan().SequenceEqual(server.PublicKey))
        {
            _logger.InvalidKey(serverId, host, port, server.Title);
            server.Dispose();
            return;
        }

        // A wrong password surfaces as UnauthorizedAccessException. Other exceptions go to the
        // caller's handler.
        int accessLevel;
        try
        {
            accessLevel = await server.LoginAsync(configuration.Password, cancellationToken);
        }
        catch (UnauthorizedAccessException)
        {
            _logger.UnauthorizedAccess(serverId, host, port, server.Title);
            server.Dispose();
            return;
        }

        // Only an account with full access may manage the server's users.
        if (accessLevel < AccessLevel.MaxUserLevelValue)
        {
            _logger.ServerAccessDenied(serverId, host, port, server.Title, new AccessLevel(accessLevel));
            server.Dispose();
            return;
        }

        // Order comes from the shared counter: the third server to get this far gets 3. LocalTime
        // is the greeting time recorded on accept.
        var connected = new ConnectedServer(new UplinkedServer(serverId, server), ToAddress(server.RemoteEndPoint),
            Interlocked.Increment(ref _connectionsCounter), server.Time, _greetingTimes[server]);
        // TryAdd fails when this id is already listed. The newcomer is then closed and the listed
        // connection stays.
        if (!_connectedServers.TryAdd(serverId, connected))
        {
            _logger.ConnectionConflict(serverId, host, port, server.Title);
            server.Dispose();
            return;
        }

        // Cache entries point at the newest logged-in connection.
        _knownServers[serverId] = server;
        _lastErrors.TryRemove(serverId, out _);
        // A request is still pending when the server reconnected before being approved; logging in
        // settles it, so the request list drops it.
        if (_requests.TryRemove(serverId, out _))
        {
            RequestListChanged?.Invoke(this, new ServersListChangedArgs<VideoServerIdentity>(
                ServersListChangedAction.Remove, new VideoServerIdentity(serverId, server.Title)));
        }

        // The stored title is updated only when it changed.
        if (configuration.LastKnownTitle != server.Title)
        {
            using var reporter = _reportersFactory.CreateServerConfigurationReporter(GetErrors(serverId));
            await _serversRepository.TryUpdateLastKnownTitleAsync(serverId, server.Title, reporter, cancellationToken);
        }

        // Rereads the license and recounts, so the new server has its share before the events
        // below are raised.
        await RefreshLicenseAsync();

        ServersListChanged?.Invoke(this, new ServersListChangedArgs<ServerIdentity<VideoServerId>>(
            ServersListChangedAction.Add, new VideoServerIdentity(serverId, server.Title)));
        Connected?.Invoke(this, connected.Uplinked);
    }

    private void OnServerDisconnected(VideoServerId serverId, UplinkConnection server)
    {
        // The pair overload removes the waiting entry only when it holds this exact connection.
        _waitingServers.TryRemove(new KeyValuePair<VideoServerId, UplinkConnection>(serverId, server));
        _greetingTimes.TryRemove(server, out _);

        // Returns for connections that never got listed, or when a different connection is listed
        // under the id, such as a rejected duplicate.
        if (!_connectedServers.TryGetValue(serverId, out var connected) || connected.Server != server)
            return;

        _logger.ConnectionLost(serverId, server.RemoteEndPoint.Address.ToString(), (ushort)server.RemoteEndPoint.Port);

        var description = new ServerDescription<VideoServerId>(serverId, connected.Address, server.Title);
        // Raised while the server is still listed, so handlers can still query it.
        BeforeDisconnect?.Invoke(this, description);

        // After removal, later-ordered servers may gain channels in the recount.
        _connectedServers.TryRemove(serverId, out _);
        UsersMap.RemoveServer(serverId);
        RecountLicense();

        ServersListChanged?.Invoke(this, new ServersListChangedArgs<ServerIdentity<VideoServerId>>(
            ServersListChangedAction.Remove, new VideoServerIdentity(serverId, server.Title)));
    }

    private void OnServerConfigurationAdded(VideoServerId serverId, VideoServerConfiguration configuration)
    {
        // Only waiting servers react to a new configuration. The login runs on its own task, away
        // from the repository's event call.
        if (_waitingServers.TryRemove(serverId, out var server))
            _ = Task.Run(() => TryLoginOrDisposeAsync(serverId, server, configuration));
    }

    /// <summary>
    /// An update is treated like an add, so it only affects waiting servers; listed servers keep
    /// their session.
    /// </summary>
    private void OnServerConfigurationUpdated(VideoServerId serverId, VideoServerConfiguration previous,
        VideoServerConfiguration configuration) => OnServerConfigurationAdded(serverId, configuration);

    /// <summary>
    /// A server whose configuration is removed loses its place (and its licensed channels).
    /// </summary>
    private void OnServerConfigurationRemoved(VideoServerId serverId)
    {
        // Only a listed server is closed; a waiting one stays waiting.
        if (_connectedServers.TryGetValue(serverId, out var connected))
            connected.Server.Dispose();
    }

    /// <summary>
    /// Has no caller token, so it uses the watcher's lifetime token. Any failure is logged and
    /// closes the connection.
    /// </summary>
    private async Task TryLoginOrDisposeAsync(VideoServerId serverId, UplinkConnection server,
        VideoServerConfiguration configuration)
    {
        try
        {
            await TryLoginAsync(serverId, server, configuration, _lifeTime.Token);
        }
        catch (Exception ex)
        {
            _logger.ConnectError(serverId, server.RemoteEndPoint.Address.ToString(),
                (ushort)server.RemoteEndPoint.Port, server.Title, ex);
            server.Dispose();
        }
    }

    private IErrorsCollector GetErrors(VideoServerId serverId) =>
        _lastErrors.GetOrAdd(serverId, _ => new LastErrorContainer());

    private static ServerAddress ToAddress(IPEndPoint endPoint) =>
        new(new Uri($"tcp://{endPoint.Address}:{endPoint.Port}"));

    #endregion

    #region Licence

    public uint GetNecessaryLicenseCount() =>
        (uint)_connectedServers.Values.Sum(s => (long)s.Server.Channels.Count);

    /// <summary>
    /// A connected server gets the licensed channels left over by the servers connected before it.
    /// </summary>
    public bool TryGetLicenseApprovedChannelsCount(VideoServerId serverId, out uint licenseApprovedChannels)
    {
        // Stays 0 when the server is not listed.
        licenseApprovedChannels = 0;
        if (!_connectedServers.TryGetValue(serverId, out var server))
            return false;

        licenseApprovedChannels = server.LicensedChannels;
        return true;
    }

    /// <summary>
    /// Reads the licensed channels count from the key; on failure the last known count stays.
    /// </summary>
    private async Task RefreshLicenseAsync()
    {
        // On failure the previous count is kept, and the recount below still runs with it.
        try
        {
            var info = await _licenseInformer.Value.GetLicenseInfoAsync(_lifeTime.Token);
            _licensedChannels = info.MaxChannelsCount;
        }
        catch (Exception)
        {
        }

        RecountLicense();
    }

    /// <summary>
    /// Hands out channels in login order and announces the licensed total minus all connected
    /// channels whenever that value changes.
    /// </summary>
    private void RecountLicense()
    {
        int remainder;
        lock (_licenseSyncRoot)
        {
            var left = _licensedChannels;
            foreach (var server in _connectedServers.Values.OrderBy(s => s.Order))
            {
                // Example: 20 licensed, A (order 1, 16 channels) and B (order 2, 8 channels). A
                // gets 16 with 4 left, B gets 4, and the remainder is 20 − 24 = −4.
                var channels = (uint)server.Server.Channels.Count;
                server.LicensedChannels = Math.Min(channels, left);
                left -= server.LicensedChannels;
            }

            // A negative remainder means more channels are connected than licensed.
            remainder = (int)_licensedChannels - (int)GetNecessaryLicenseCount();
            if (_lastRemainder == remainder)
                return;
            _lastRemainder = remainder;
        }

        // Raised outside the lock, so handlers cannot block other recounts.
        LicensedChannelsRemainderChanged?.Invoke(remainder);
    }

    #endregion

    #region Requests

    public IReadOnlyList<ServerApproveRequest> GetRequests() => _requests.Values.ToList();

    public void ClearRequests()
    {
        // The first key only fills the item of the Clear event; its title is left empty.
        var first = _requests.Keys.FirstOrDefault();
        // With no requests, nothing is cleared and no event is raised.
        if (first == null)
            return;

        _requests.Clear();
        // Every waiting connection is closed, so those servers must reconnect to ask again.
        foreach (var id in _waitingServers.Keys)
        {
            if (_waitingServers.TryRemove(id, out var server))
                server.Dispose();
        }

        RequestListChanged?.Invoke(this, new ServersListChangedArgs<VideoServerIdentity>(
            ServersListChangedAction.Clear, new VideoServerIdentity(first, string.Empty)));
    }

    #endregion

    #region Users

    public async Task<bool> TrySendApproveUnsafeAsync(VideoServerId inn, string token, UserIdentity userIdentity,
        IServerPermissions permissions, CancellationToken cancellationToken)
    {
        // Returns false without sending when the server is not listed.
        if (!_connectedServers.TryGetValue(inn, out var connected))
            return false;

        if (!await connected.Server.SendApproveAsync(token, userIdentity.Id.InternalId, userIdentity.UserName.ToString(),
                permissions, cancellationToken))
            return false;

        // The map changes only after the server accepted the approval.
        UsersMap.AddOrUpdate(userIdentity.Id, inn, permissions);
        return true;
    }

    public async Task<bool> TrySendRefuseAsync(VideoServerId inn, string token, UserId userId, UserName userName,
        CancellationToken cancellationToken)
    {
        if (!_connectedServers.TryGetValue(inn, out var connected))
            return false;

        return await connected.Server.SendRefuseAsync(token, userId.InternalId, userName.ToString(), cancellationToken);
    }

    /// <summary>
    /// Null permissions end the user's sessions on the server and drop the user from the map.
    /// </summary>
    public async Task SendPermissionsAsync(UserIdentity userIdentity, VideoServerId serverId,
        IServerPermissions? newPermissions, CancellationToken cancellationToken)
    {
        // Servers that are not listed are skipped without any error.
        if (!_connectedServers.TryGetValue(serverId, out var connected))
            return;

        try
        {
            // When sending fails, the error is logged and the map entry stays.
            await connected.Server.SendPermissionsAsync(userIdentity.Id.InternalId, newPermissions, cancellationToken);
            if (newPermissions == null)
                UsersMap.Remove(userIdentity.Id, serverId);
        }
        catch (Exception ex)
        {
            if (newPermissions == null)
                _logger.RemoveUserNotificationError(serverId, userIdentity, ex);
            else
                _logger.UpgradedPermissionsSendingError(serverId, userIdentity, ex);
        }
    }

    #endregion

    #region Snapshot and caches

    /// <summary>
    /// Lists only servers that are currently logged in, not waiting ones.
    /// </summary>
    public IReadOnlyList<ServerDescription<VideoServerId>> GetSnapshot() =>
        _connectedServers.Select(pair =>
            new ServerDescription<VideoServerId>(pair.Key, pair.Value.Address, pair.Value.Server.Title)).ToList();

    public bool TryGetLastError(VideoServerId id, [NotNullWhen(true)] out string? error)
    {
        // All collected errors are joined with newlines; an id with no errors yields null.
        error = _lastErrors.TryGetValue(id, out var errors) && errors.HasErrors
            ? string.Join(Environment.NewLine, errors.GetErrors())
            : null;
        return error != null;
    }

    public bool TryGetServerInfo(VideoServerId serverId, [NotNullWhen(true)] out VideoServerInfo? serverInfo)
    {
        serverInfo = _connectedServers.TryGetValue(serverId, out var connected)
            ? new VideoServerInfo(connected.Server.Channels.Count)
            : null;
        return serverInfo != null;
    }

    /// <summary>
    /// The address of the last logged-in connection, still given after that server disconnects.
    /// </summary>
    public ServerAddress TryGetAddress(VideoServerId serverId) =>
        _knownServers.TryGetValue(serverId, out var server) ? ToAddress(server.RemoteEndPoint) : EmptyAddress;

    public string GetServerTitle(VideoServerId id) =>
        _knownServers.TryGetValue(id, out var server) ? server.Title : string.Empty;

    /// <summary>
    /// An index at or past the channel count gives an empty title rather than throwing.
    /// </summary>
    public string GetChannelTitle(ChannelId<VideoServerId> channelId) =>
        _knownServers.TryGetValue(channelId.ServerId, out var server) && channelId.Index < server.Channels.Count
            ? server.Channels[(int)channelId.Index].Title
            : string.Empty;

    /// <summary>
    /// Keys are channel positions: channels X and Y give {0: X, 1: Y}. An unknown server gives an
    /// empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<uint, string> GetChannelsTitlesCache(VideoServerId serverId) =>
        _knownServers.TryGetValue(serverId, out var server)
            ? server.Channels.Select((channel, index) => (channel, index)).ToDictionary(c => (uint)c.index, c => c.channel.Title)
            : new Dictionary<uint, string>();

    /// <summary>
    /// Answers synchronously from the cached connection, wrapped in a ValueTask.
    /// </summary>
    public ValueTask<IReadOnlyList<UserEventDescription>?> TryGetUserEventsDescriptionsAsync(VideoServerId serverId,
        IServerPropertiesReaderReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        if (!_knownServers.TryGetValue(serverId, out var server))
        {
            reporter.ServerNotFound(serverId);
            return ValueTask.FromResult<IReadOnlyList<UserEventDescription>?>(null);
        }

        return ValueTask.FromResult<IReadOnlyList<UserEventDescription>?>(
            server.UserEvents.Select(e => new UserEventDescription(e.Id, e.Name)).ToList());
    }

    public bool TryGetCameraOutPinsDescriptions(VideoServerId serverId, uint channelId,
        IServerPropertiesReaderReporter<VideoServerId> reporter,
        [NotNullWhen(true)] out IReadOnlyList<CameraPinDescription>? outPins)
    {
        outPins = null;
        if (!_knownServers.TryGetValue(serverId, out var server))
        {
            reporter.ServerNotFound(serverId);
            return false;
        }

        // channelId is a position in the server's channel list and is checked before indexing.
        if (channelId >= server.Channels.Count)
        {
            reporter.ChannelNotFound(serverId, channelId);
            return false;
        }

        outPins = server.Channels[(int)channelId].Pins.Select(p => new CameraPinDescription(p.Id, p.Name, p.MessageOn, p.MessageOff)).ToList();
        return true;
    }

    /// <summary>
    /// The server's clock runs on from the time it gave at its greeting, paired with the own time the
    /// greeting was received.
    /// </summary>
    private bool TryGetServerTime(VideoServerId serverId, out DateTime time)
    {
        if (!_connectedServers.TryGetValue(serverId, out var connected))
        {
            time = DateTime.MinValue;
            return false;
        }

        // Example: greeted at local 12:00:00 with a server time of 11:59:50. At local 12:05:00 the
        // estimate is 12:04:50.
        time = connected.RemoteTime + (_getTime() - connected.LocalTime);
        return true;
    }

    #endregion

    /// <summary>
    /// Per-listing state. Order and the greeting times are fixed at login, and LicensedChannels is
    /// only rewritten by RecountLicense under _licenseSyncRoot.
    /// </summary>
    private sealed class ConnectedServer(UplinkedServer uplinked, ServerAddress address, long order,
        DateTime remoteTime, DateTime localTime)
    {
        public UplinkedServer Uplinked { get; } = uplinked;
        public UplinkConnection Server => Uplinked.Connection;
        public ServerAddress Address { get; } = address;
        public long Order { get; } = order;
        public DateTime RemoteTime { get; } = remoteTime;
        public DateTime LocalTime { get; } = localTime;
        public uint LicensedChannels { get; set; }
    }
}
