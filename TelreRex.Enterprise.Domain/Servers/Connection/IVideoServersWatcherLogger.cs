/*
 * Adds video-server events to the listener logger: a bad key or signature on a connection,
 * failures to send upgraded permissions or to notify a user removal, and an outdated server
 * version.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

/// <summary>
/// Сборка из кучи репортов для видеосерверов.
/// </summary>
public interface IVideoServersWatcherLogger : IUplinkServersListenerLogger
{
    void InvalidKey(VideoServerId serverId, string host, ushort port, string title);

    void InvalidSignature(VideoServerId serverId, string host, ushort port, string title);
    
    void UpgradedPermissionsSendingError(VideoServerId serverId, UserIdentity user, Exception exception);

    void RemoveUserNotificationError(VideoServerId serverId, UserIdentity user, Exception exception);
    
    void OutdatedVersionWarning(VideoServerId serverId, string serverVersion);
}
