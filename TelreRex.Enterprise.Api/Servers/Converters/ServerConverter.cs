/*
 * Builds a server list entry from a stored identity. The entry is marked connected when its id
 * matches a server in the snapshot. Only when it is not connected is the caller-supplied handler
 * asked for the last error.
 */
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Servers;
using TelreRex.Enterprise.SDK.Core;

namespace TelreRex.Enterprise.Api.Servers.Converters;

internal class ServerConverter<TServerId>(IReadOnlyList<ServerDescription<TServerId>> serversSnapshot)
    where TServerId : notnull, IServerId
{
    public delegate bool TryGetLastErrorHandler(TServerId id, [NotNullWhen(true)] out string? error);

    private IReadOnlyList<ServerDescription<TServerId>> _serversSnapshot = serversSnapshot;

    public ServersListEntry<TServerId> ToServersListEntry(
        ServerIdentity<TServerId> identity,
        TryGetLastErrorHandler tryGetLastError)
    {
        // The ids are compared by value (records), not by reference.
        var connected = _serversSnapshot
            .FirstOrDefault(s => s.Id.Equals(identity.ServerId)) != null;

        string? error = null;

        if (!connected)
        {
            // The handler's return value is not checked, so error keeps whatever the handler
            // assigns, or stays null.
            tryGetLastError(identity.ServerId, out error);
        }

        return new ServersListEntry<TServerId>(identity.ServerId, identity.LastKnownTitle, connected, error);
    }
}
