/*
 * Merges a permissions update request over existing server permissions, and turns per-role
 * permission lists into audit items for the server, its log or one channel. Request values win
 * where present, old values are copied otherwise, and anything still missing falls back to empty
 * defaults.
 */
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.SDK.Models.PermissionsApi;

namespace TelreRex.Enterprise.Api.Servers.Converters;

internal static class ServerPermissionsConverter
{
    internal static ServerPermissions OverrideWith(
        this IServerPermissions? oldPermissions,
        SetVideoServerPermissionsRequest permissions)
    {
        var newChannelsCount = oldPermissions?.Channels.Count ?? 0;
        // The array length is the larger of the old channel count and the highest requested id
        // plus one. For example, 3 old channels and requested ids 1 and 5 give Max(3, 6) = 6
        // slots. A null or empty channel list gives 0.
        var maxChannelId = permissions.Channels?.Max(channel => (int?)(channel.Id + 1)) ?? 0;
        var channelsToSetCount = Math.Max(newChannelsCount, maxChannelId);
        // Duplicate requested channel ids make ToDictionary throw.
        var channelsToSet = permissions.Channels?
            .ToDictionary(channel => channel.Id, channel => channel.Permissions);
        var newChannels = new ChannelPermissions[channelsToSetCount];

        for (var id = 0; id < channelsToSetCount; id++)
        {
            // A requested id replaces its slot outright, and other slots below the old count are
            // copied. Slots past the old count with no request stay null, as slots 3 and 4 do in
            // the example above.
            if (channelsToSet != null && channelsToSet.TryGetValue(id, out var cp))
                newChannels[id] = cp;
            else if (oldPermissions != null && id < oldPermissions.Channels.Count)
                newChannels[id] = ChannelPermissions.CreateFrom(oldPermissions.Channels[id]);
        }
        // A null request level keeps the old level, or ZeroLevel when there are no old
        // permissions.
        var accessLevelForEvents = permissions.AccessLevelForEvents == null
            ? oldPermissions?.AccessLevelForEvents ?? AccessLevel.ZeroLevel
            : AccessLevel.FromUserFriendlyValue(permissions.AccessLevelForEvents.Value);

        var newServerPermissions = permissions.Server ?? CopyPermissions(oldPermissions?.Server);
        var newLogPermissions = permissions.Log ?? CopyPermissions(oldPermissions?.Log);

        return new ServerPermissions(newServerPermissions, newLogPermissions, newChannels, accessLevelForEvents,
            permissions.TxLimit ?? oldPermissions?.TxLimit ?? 0);
    }

    internal static PermissionAuditItem<IPermissions> ConvertServerPermissions(
        this ServerPermissionsListEntry<ServerPermissions> permissions)
    {
        return new PermissionAuditItem<IPermissions>(permissions.Role, permissions.Permissions.Server);
    }

    internal static PermissionAuditItem<IPermissions> ConvertServersLogPermissions(
        this ServerPermissionsListEntry<ServerPermissions> permissions)
    {
        return new PermissionAuditItem<IPermissions>(permissions.Role, permissions.Permissions.Log);
    }

    internal static PermissionAuditItem<IChannelPermissions> ConvertChannelsPermissions(
        this ServerPermissionsListEntry<ServerPermissions> permissions, int channelId)
    {
        // An id beyond the array, or a null slot, yields ChannelPermissions.Empty.
        var channelsPermissions = permissions.Permissions.Channels.ElementAtOrDefault(channelId);
        return new PermissionAuditItem<IChannelPermissions>(permissions.Role,
            channelsPermissions ?? ChannelPermissions.Empty);
    }

    internal static Permissions CopyPermissions(IPermissions? source)
    {
        if (source != null)
        {
            return new Permissions
            {
                CanConnect = source.CanConnect,
                CanSetup = source.CanSetup,
                CanPlayArchive = source.CanPlayArchive,
                CanControl = source.CanControl
            };
        }

        return default;
    }
}
