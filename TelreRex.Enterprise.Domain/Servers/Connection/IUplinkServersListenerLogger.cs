/*
 * Logging callbacks for listening: failures to start or to accept, then events for each connection
 * that name the server id, host and port, mostly with a title.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

/// <summary>
/// Общие методы репорта для прослушки серверов, сервер подключается к нам.
/// </summary>
public interface IUplinkServersListenerLogger
{
    void StartListeningError(Exception exception);

    void UnauthorizedAccess(VideoServerId serverId, string host, ushort port, string title);

    void ConnectError(VideoServerId serverId, string host, ushort port, string title, Exception exception);

    /// <summary>
    /// Also carries the server's AccessLevel.
    /// </summary>
    void ServerAccessDenied(VideoServerId serverId, string host, ushort port, string title, AccessLevel accessLevel);
        
    /// <summary>
    /// Unlike most calls here, it takes no title but does take the exception.
    /// </summary>
    void ServerReadPropertiesError(VideoServerId serverId, string host, ushort port, Exception exception);

    void AcceptTcpClientError(Exception exception);

    void ConnectionReceived(VideoServerId serverId, string host, ushort port, string title);

    void ConnectionLost(VideoServerId serverId, string host, ushort port);

    /// <summary>
    /// Raised for a conflicting connection, with the server id, host, port and title.
    /// </summary>
    void ConnectionConflict(VideoServerId serverId, string host, ushort port, string title);
}
