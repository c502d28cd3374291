/*
 * Tracks NVR servers. It handles pending login requests, which can be listed and cleared and are
 * announced through RequestListChanged, along with per-server keys and connect or disconnect
 * notifications.
 */
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using System.Diagnostics.CodeAnalysis;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IConnectedNvrServersWatcher : IConnectedServersWatcher<NvrServerId>
{
    event Action<IConnectedNvrServersWatcher, ServersListChangedArgs<NvrServerIdentity>> RequestListChanged; 
        
    Task<bool> TryProcessLoginRequestAsync(NvrServerLoginRequest loginRequest,
        IServerLoginReporter reporter, Func<IReadOnlyList<string>?> getReporterErrors,
        CancellationToken cancellationToken);
        
    IReadOnlyList<NvrServerLoginRequest> GetNewServersRequests();

    void ClearRequests();

    /// <summary>
    /// key is non-null only when true is returned.
    /// </summary>
    bool TryGetKey(NvrServerId serverId, [NotNullWhen(true)]out byte[]? key);

    void OnConnect(NvrServerId nvrServerId);

    void OnDisconnect(NvrServerId nvrServerId);
}
