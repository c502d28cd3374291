/*
 * Base contract for watching connected servers of one id type: a snapshot of descriptions, the
 * last error per server, and events for list changes and just before a disconnect.
 */
using TelreRex.Enterprise.Domain.Shared;
using System.Diagnostics.CodeAnalysis;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IConnectedServersWatcher<TServerId>
    where TServerId : IServerId
{
    event Action<IConnectedServersWatcher<TServerId>, ServersListChangedArgs<ServerIdentity<TServerId>>> ServersListChanged;

    event Action<IConnectedServersWatcher<TServerId>, ServerDescription<TServerId>> BeforeDisconnect;

    IReadOnlyList<ServerDescription<TServerId>> GetSnapshot();

    bool TryGetLastError(TServerId id, [NotNullWhen(true)] out string? error);
}
