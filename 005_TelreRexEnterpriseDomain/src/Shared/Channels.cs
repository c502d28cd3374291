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
/// A channel, by server and channel index. The typed subclasses below compare equal to a
/// ChannelId of the same server type with the same values.
/// </summary>
public record ChannelId<TServerId>(TServerId ServerId, uint Index) : IChannelId where TServerId : IServerId
{
    IServerId IChannelId.ServerId => ServerId;

    protected virtual Type EqualityContract => typeof(ChannelId<TServerId>);

    public override string ToString() => $"{ServerId}:{Index}";
}

public record VideoServerChannelId(VideoServerId ServerId, uint Index) : ChannelId<VideoServerId>(ServerId, Index)
{
    protected override Type EqualityContract => typeof(ChannelId<VideoServerId>);

    public override string ToString() => base.ToString();
}

public record AnalyticsServerChannelId(AnalyticsServerId ServerId, uint Index) : ChannelId<AnalyticsServerId>(ServerId, Index)
{
    protected override Type EqualityContract => typeof(ChannelId<AnalyticsServerId>);

    public override string ToString() => base.ToString();
}
