using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Messaging;

namespace TelreRex.Enterprise.Services.Servers;

/// <summary>
/// A video server that logged in over the uplink, under its id.
/// </summary>
public sealed class UplinkedServer
{
    public UplinkedServer(VideoServerId inn, UplinkConnection connection)
    {
        Inn = inn;
        Connection = connection;
        Connection.ExternalUserAuthentificated += (_, guid, id) => ExternalUserAuthentificated?.Invoke(this, guid, id);
    }

    public VideoServerId Inn { get; }

    public UplinkConnection Connection { get; }

    public ServerSecurity Security => Connection.Security;

    /// <summary>
    /// Messages of the server's journal about users (logins, logouts).
    /// </summary>
    public event EventHandler<LogMessage>? UserAction
    {
        add => Connection.UserAction += value;
        remove => Connection.UserAction -= value;
    }

    /// <summary>
    /// An approved external user got a session: user guid and the server's number for the session.
    /// </summary>
    public event Action<UplinkedServer, Guid, uint>? ExternalUserAuthentificated;

    public Task<IReadOnlyList<ConnectedClientInfo>> GetConnectedClientsAsync(CancellationToken cancellationToken) =>
        Connection.GetConnectedClientsAsync(cancellationToken);
}
