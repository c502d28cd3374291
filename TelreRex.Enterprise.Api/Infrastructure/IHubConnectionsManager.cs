using System.Diagnostics.CodeAnalysis;

namespace TelreRex.Enterprise.Api.Infrastructure;

/// <summary>
/// Data kept for each live connection of a hub, keyed by connection id.
/// </summary>
public interface IHubConnectionsManager<TConnection>
{
    void AddUserConnection(string connectionId, TConnection connection);

    bool TryRemoveUserConnection(string connectionId, [NotNullWhen(true)] out TConnection connection);

    bool TryGetUser(string connectionId, [NotNullWhen(true)] out TConnection connection);
}
