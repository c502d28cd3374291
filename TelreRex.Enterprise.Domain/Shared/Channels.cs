namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// A channel of any kind of server.
/// </summary>
public interface IChannelId
{
    IServerId ServerId { get; }

    uint Index { get; }
}

/// <summary>
/// A channel, by server and channel index. Equal server and index make equal channel ids,
/// whichever of the typed subclasses below made them.
/// </summary>
public class ChannelId<TServerId>(TServerId serverId, uint index) : IChannelId, IEquatable<ChannelId<TServerId>>
    where TServerId : IServerId
{
    public TServerId ServerId { get; } = serverId;

    public uint Index { get; } = index;

    IServerId IChannelId.ServerId => ServerId;

    public void Deconstruct(out TServerId serverId, out uint index) => (serverId, index) = (ServerId, Index);

    public bool Equals(ChannelId<TServerId>? other) =>
        other is not null && Index == other.Index && EqualityComparer<TServerId>.Default.Equals(ServerId, other.ServerId);

    public override bool Equals(object? obj) => Equals(obj as ChannelId<TServerId>);

    public override int GetHashCode() => HashCode.Combine(ServerId, Index);

    public static bool operator ==(ChannelId<TServerId>? left, ChannelId<TServerId>? right) =>
        left is null ? right is null : left.Equals(right);

    public static bool operator !=(ChannelId<TServerId>? left, ChannelId<TServerId>? right) => !(left == right);

    public override string ToString() => $"{ServerId}:{Index}";
}

public class VideoServerChannelId(VideoServerId serverId, uint index) : ChannelId<VideoServerId>(serverId, index);

public class AnalyticsServerChannelId(AnalyticsServerId serverId, uint index) : ChannelId<AnalyticsServerId>(serverId, index);
