/*
 * Tracks NVR servers that log in and connect to this host. A login request is checked for secret
 * key length and then looked up in the configuration repository. Unknown servers or a wrong
 * password leave the request pending and raise RequestListChanged. A successful login stores the
 * server's reported time, title and key, drops any pending request and clears its recorded errors.
 * OnConnect and OnDisconnect maintain the connected set and take titles from those stored
 * descriptions, so a login must come before connect for the title and key to be found.
 */
using Microsoft.Extensions.Hosting;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.Servers;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Services.System;
using TelreRex.Enterprise.Services.Users;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace TelreRex.Enterprise.Services.Servers;

public class ConnectedNvrServersWatcher : IConnectedNvrServersWatcher, IHostedService
{
    #region Private Fields

    private readonly INvrServersConfigurationRepository _serversRepository;

    private readonly Func<DateTime> _getTime;

    private readonly TimesService<NvrServerId> _timesService;

    private readonly ConcurrentDictionary<NvrServerId, NvrServerLoginRequest> _requests = [];

    /// <summary>
    /// Keyed by server, RemoteTime is the clock value the server sent in its login and LocalTime is
    /// this host's clock when that login succeeded; TryGetServerTime uses the pair. Entries are
    /// overwritten on each successful login, and nothing in this class removes them.
    /// </summary>
    private readonly ConcurrentDictionary<NvrServerId, (DateTime RemoteTime, DateTime LocalTime, string Title, byte[] SecretKey)> _descriptions = [];

    /// <summary>
    /// Holds the connected servers, each with the title captured at OnConnect, not the latest login
    /// title.
    /// </summary>
    private readonly ConcurrentDictionary<NvrServerId, string> _connectedServers = [];

    private readonly ErrorsContainer<NvrServerId> _lastErrors = new();

    #endregion

    #region Public Properties

    private ApprovedUsersMap<NvrServerId, NvrServerPermissions> ApprovedUsersMap { get; } = new();

    public IApprovedUsersMap<NvrServerId, NvrServerPermissions> UsersMap => ApprovedUsersMap;

    public ITimesService<NvrServerId> TimesService => _timesService;

    private int RequiredSecretKeyLength { get; }

    #endregion

    #region Constructors

    public ConnectedNvrServersWatcher(INvrServersConfigurationRepository serversRepository, Func<DateTime> getTime, int requiredSecretKeyLength)
    {
        _serversRepository = serversRepository;
        _getTime = getTime;
        RequiredSecretKeyLength = requiredSecretKeyLength;

        // The times service is given TryGetServerTime as its lookup, so server clocks come from
        // the offsets stored in _descriptions.
        _timesService = new TimesService<NvrServerId>(getTime, TryGetServerTime);
    }

    #endregion

    #region Public Methods

    Task IHostedService.StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    Task IHostedService.StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public IReadOnlyList<ServerDescription<NvrServerId>> GetSnapshot()
    {
        return _connectedServers.Select(item => new ServerDescription<NvrServerId>(item.Key, new ServerAddress(new Uri("nvr://empty")), item.Value)).ToList();
    }

    public bool TryGetLastError(NvrServerId id, [NotNullWhen(true)] out string? error) => _lastErrors.TryGetAll(id, out error);

    #endregion

    #region IConnectedNvrServersWatcher

    public async Task<bool> TryProcessLoginRequestAsync(NvrServerLoginRequest loginRequest, IServerLoginReporter reporter, Func<IReadOnlyList<string>> getReporterErrors, CancellationToken cancellationToken)
    {
        var serverId = loginRequest.ServerId;

        // Checked before the repository lookup: a short key is rejected without storing a pending
        // request, and the errors reported so far are kept for TryGetLastError.
        if (loginRequest.SecretKey.Length < RequiredSecretKeyLength)
        {
            reporter.InvalidKeyLength();
            _lastErrors.CopyFrom(serverId, getReporterErrors());

            return false;
        }

        var now = _getTime();
        var serverIdentity = new NvrServerIdentity(serverId, loginRequest.Title);
        var serverConfiguration = await _serversRepository.TryGetServerConfigurationAsync(serverId, reporter, cancellationToken);
        if (serverConfiguration == null)
        {
            var action = ServersListChangedAction.New;

            // Stores the latest request for the server. Whichever factory runs sets the action, so
            // the event says New for a first request and Updated when one was already pending.
            _requests.AddOrUpdate(serverId,
                _ =>
                {
                    action = ServersListChangedAction.New;
                    return loginRequest;
                },
                (_, _) =>
                {
                    action = ServersListChangedAction.Updated;
                    return loginRequest;
                });

            RequestListChanged?.Invoke(this, new ServersListChangedArgs<NvrServerIdentity>(action, serverIdentity));
            _lastErrors.CopyFrom(serverId, getReporterErrors());

            return false;
        }

        // A password mismatch also keeps the request pending, and the reporter's InvalidPassword
        // error is recorded along with the others.
        if (loginRequest.Password != serverConfiguration.Password)
        {
            var action = ServersListChangedAction.New;

            _requests.AddOrUpdate(serverId,
                _ =>
                {
                    action = ServersListChangedAction.New;
                    return loginRequest;
                },
                (_, _) =>
                {
                    action = ServersListChangedAction.Updated;
                    return loginRequest;
                });

            RequestListChanged?.Invoke(this, new ServersListChangedArgs<NvrServerIdentity>(action, serverIdentity));
            reporter.InvalidPassword();
            _lastErrors.CopyFrom(serverId, getReporterErrors());

            return false;
        }

        // Refreshed on every successful login, so a server that logs in again updates its clock
        // offset, title and key.
        _descriptions[serverId] = (loginRequest.Time, now, loginRequest.Title, loginRequest.SecretKey);

        if (_requests.TryRemove(serverId, out _))
        {
            RequestListChanged?.Invoke(this, new ServersListChangedArgs<NvrServerIdentity>(ServersListChangedAction.Removed, serverIdentity));
        }
        _lastErrors.RemoveErrors(serverId);

        // The title is written back only when it changed. The update's result is not checked, and
        // the login still returns true.
        if (serverConfiguration.LastKnownTitle != loginRequest.Title)
        {
            await _serversRepository.TryUpdateLastKnownTitleAsync(serverId, loginRequest.Title, reporter, cancellationToken);
        }

        return true;
    }

    public IReadOnlyList<NvrServerLoginRequest> GetNewServersRequests() => _requests.Values.ToList();

    public void ClearRequests()
    {
        // The Cleared event needs an identity, so the first pending server id is used with a null
        // title. When nothing is pending, no event is raised.
        var first = _requests.Keys.FirstOrDefault();
        if (first != null)
        {
            _requests.Clear();
            var fake = new NvrServerIdentity(first, null);
            RequestListChanged?.Invoke(this, new ServersListChangedArgs<NvrServerIdentity>(ServersListChangedAction.Cleared, fake));
        }
    }

    public bool TryGetKey(NvrServerId serverId, [NotNullWhen(true)] out byte[]? key)
    {
        // A key is returned only for a server that is connected and has logged in successfully.
        if (!_connectedServers.TryGetValue(serverId, out _) || !_descriptions.TryGetValue(serverId, out var state))
        {
            key = null;

            return false;
        }

        key = state.SecretKey;

        return true;
    }

    #endregion

    #region IConnectedServersWatcher<NvrServerId>

    public void OnConnect(NvrServerId serverId)
    {
        // A server with no stored login gets an empty title. Connecting again overwrites the entry
        // and raises New a second time.
        var serverTitle = _descriptions.TryGetValue(serverId, out var description) ? description.Title : string.Empty;
        _connectedServers[serverId] = serverTitle;

        ServersListChanged?.Invoke(this, new ServersListChangedArgs<ServerIdentity<NvrServerId>>(ServersListChangedAction.New, new NvrServerIdentity(serverId, serverTitle)));
    }

    public void OnDisconnect(NvrServerId serverId)
    {
        // Removed is raised only when the server was listed. Its description stays, so its time
        // can still be computed after disconnect.
        if (_connectedServers.TryRemove(serverId, out var title))
        {
            ServersListChanged?.Invoke(this, new ServersListChangedArgs<ServerIdentity<NvrServerId>>(ServersListChangedAction.Removed, new NvrServerIdentity(serverId, title)));
        }
    }

    public event Action<IConnectedServersWatcher<NvrServerId>, ServersListChangedArgs<ServerIdentity<NvrServerId>>>? ServersListChanged;

    public event Action<IConnectedServersWatcher<NvrServerId>, ServerDescription<NvrServerId>>? BeforeDisconnect;

    public event Action<IConnectedNvrServersWatcher, ServersListChangedArgs<NvrServerIdentity>>? RequestListChanged;

    private bool TryGetServerTime(NvrServerId serverId, out DateTime time)
    {
        if (!_descriptions.TryGetValue(serverId, out var description))
        {
            // MinValue together with false means the server has not logged in successfully.
            time = DateTime.MinValue;

            return false;
        }

        var remoteTime = description.RemoteTime;
        var localTime = description.LocalTime;
        var now = _getTime();
        // The server's clock advances at the local rate from its login. For example, a login
        // reporting 10:00:00 when the local clock reads 12:00:05 gives, at local 12:01:05,
        // 10:00:00 plus 60 s, which is 10:01:00.
        time = remoteTime + (now - localTime);

        return true;
    }

    #endregion
}
