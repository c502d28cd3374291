using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;

namespace TelreRex.Enterprise.SDK.Models.PermissionsApi;

public record VideoServerDescription(VideoServerId ServerId, string? Title);

public record AnalyticsServerDescription(AnalyticsServerId ServerId, string? Title);

public record NvrServerDescription(NvrServerId ServerId, string? Title);

/// <summary>
/// Video server, whether it is configured for the user or role, and its connection state.
/// </summary>
public record VideoServersListEntry(VideoServerId ServerId, ServerAddress? Address, string? Title, bool IsConfigured, bool Connected);

public record AnalyticsServersListEntry(AnalyticsServerId ServerId, ServerAddress Address, string? Title, AnalyticsServerPermissions Permissions, bool Connected);

public record NvrServersListEntry(NvrServerId ServerId, string? Title, NvrServerPermissions Permissions, bool Connected);

/// <summary>
/// Permissions on one channel with its title.
/// </summary>
public record VideoChannelPermissions(long Id, string? Name, ChannelPermissions Permissions);

/// <summary>
/// Permissions on a video server, its journal and each of its channels.
/// </summary>
public class VideoServerPermissions(VideoServerDescription serverDescription, Permissions server, Permissions log,
                                    IReadOnlyList<VideoChannelPermissions> channels, int accessLevelForEvents, uint txLimit)
{
    public VideoServerDescription ServerDescription { get; } = serverDescription;

    public Permissions Server { get; } = server;

    public Permissions Log { get; } = log;

    public IReadOnlyList<VideoChannelPermissions> Channels { get; } = channels;

    public int AccessLevelForEvents { get; } = accessLevelForEvents;

    public uint TxLimit { get; } = txLimit;
}

/// <summary>
/// New permissions on a video server; what is left out keeps its old value.
/// </summary>
public record SetVideoServerPermissionsRequest(
    IReadOnlyList<VideoChannelPermissions>? Channels,
    int? AccessLevelForEvents,
    Permissions? Server,
    Permissions? Log,
    uint? TxLimit);

public record UpdateAnalyticsServerPermissionsRequest(AnalyticsServerPermissions Permissions);

public record UpdateNvrServerPermissionsRequest(NvrServerPermissions Permissions);

/// <summary>
/// Permissions that one role of the user grants.
/// </summary>
public record PermissionAuditItem<TPermissions>(RoleIdentity Role, TPermissions Permissions);

/// <summary>
/// Which part of a video server an audit is about.
/// </summary>
public enum PermissionObjectType
{
    Server,
    Journal,
    Channel
}

public record ChannelsPermissionsResponseItem(VideoServerChannelId Channel, ChannelPermissions Permissions);
