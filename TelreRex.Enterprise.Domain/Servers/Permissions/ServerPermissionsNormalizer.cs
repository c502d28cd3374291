/*
 * Reduces server permissions to a consistent form in which no right survives without the rights it
 * depends on. Normalize first gates everything on server connect. It then derives the server and
 * log rights and each channel's rights. The server's archive-playback flag is passed down, so a
 * channel cannot play archive when the server cannot. A new record is returned.
 */
using System.Diagnostics.Contracts;
using TelreRex.Enterprise.Domain.Shared.Security;

namespace TelreRex.Enterprise.Domain.Servers.Permissions;

public static class ServerPermissionsNormalizer {
    [Pure]
    public static ServerPermissions Normalize(this ServerPermissions original) {
        // Without server connect every right is cleared. The channel list keeps its count, filled
        // with empty entries.
        if (!original.Server.CanConnect) {
            return original with {
                Server = default,
                Log = default,
                Channels = [..Enumerable.Repeat(ChannelPermissions.Empty, original.Channels.Count)]
            };
        }

        var serverPermissions = new Shared.Security.Permissions(
            original.Server.CanConnect,
            original.Server.CanSetup,
            original.Server.CanPlayArchive,
            original.Server.CanControl && original.Server.CanPlayArchive
        );

        Shared.Security.Permissions logPermissions;
        // Log rights need server setup, and log setup and control stay false. Log archive needs
        // log connect, log archive and server archive.
        if (!serverPermissions.CanSetup) {
            logPermissions = default;
        } else {
            logPermissions = new Shared.Security.Permissions(
                original.Log.CanConnect,
                false,
                original.Log is { CanPlayArchive: true, CanConnect: true } && serverPermissions.CanPlayArchive,
                false
            );
        }

        return original with {
            Server = serverPermissions,
            Log = logPermissions,
            Channels = [
                .. original.Channels.Select(
                    (ChannelPermissions channel) => channel.Normalize(serverPermissions.CanPlayArchive)
                )
            ]
        };
    }

    private static ChannelPermissions Normalize(
        this IChannelPermissions original, bool serverCanPlayArchive) {
        // A channel left unset (null) or without connect loses every right, audio included.
        if (original is not { CanConnect: true }) return ChannelPermissions.Empty;

        // Audio archive needs audio connect, audio archive, channel archive and server archive all
        // true. Audio setup and control stay false.
        var audioPermission = new Shared.Security.Permissions(
            original.AudioPermissions.CanConnect,
            false,
            original.AudioPermissions is {
                CanPlayArchive: true,
                CanConnect: true,
            } && original is {
                CanPlayArchive: true
            } && serverCanPlayArchive,
            false
        );

        // Channel archive is dropped when the server cannot play archive; connect, setup and
        // control pass through unchanged.
        return new ChannelPermissions(
            original.CanConnect,
            original.CanSetup,
            original.CanPlayArchive && serverCanPlayArchive,
            original.CanControl,
            audioPermission
        );
    }
}
