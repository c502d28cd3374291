using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreRex.Enterprise.Domain.Shared.Security;

/// <summary>
/// The four rights granted on one object (server, log, channel or audio).
/// </summary>
public interface IPermissions
{
    bool CanConnect { get; }

    bool CanSetup { get; }

    bool CanPlayArchive { get; }

    bool CanControl { get; }
}

public readonly record struct Permissions(bool CanConnect, bool CanSetup, bool CanPlayArchive, bool CanControl) : IPermissions
{
    /// <summary>
    /// No rights at all.
    /// </summary>
    public static Permissions Empty => default;

    /// <summary>
    /// A right held through either of the two.
    /// </summary>
    public Permissions Compose(Permissions other) => new(
        CanConnect || other.CanConnect,
        CanSetup || other.CanSetup,
        CanPlayArchive || other.CanPlayArchive,
        CanControl || other.CanControl);
}

/// <summary>
/// Rights on one channel, its audio included.
/// </summary>
public interface IChannelPermissions : IPermissions
{
    Permissions AudioPermissions { get; }
}

public record ChannelPermissions(bool CanConnect, bool CanSetup, bool CanPlayArchive, bool CanControl, Permissions AudioPermissions)
    : IChannelPermissions
{
    public static ChannelPermissions Empty { get; } = new(false, false, false, false, Permissions.Empty);

    public static ChannelPermissions CreateFrom(IChannelPermissions source) => source as ChannelPermissions
        ?? new(source.CanConnect, source.CanSetup, source.CanPlayArchive, source.CanControl, source.AudioPermissions);

    public ChannelPermissions Compose(IChannelPermissions other) => new(
        CanConnect || other.CanConnect,
        CanSetup || other.CanSetup,
        CanPlayArchive || other.CanPlayArchive,
        CanControl || other.CanControl,
        AudioPermissions.Compose(other.AudioPermissions));
}

/// <summary>
/// Access level of a user for server events: 0 (ZeroLevel) up to MaxUserLevel. The video server
/// and the API use the same number.
/// </summary>
[JsonConverter(typeof(AccessLevelJsonConverter))]
public readonly record struct AccessLevel(int Level) : IComparable<AccessLevel>
{
    public const int MaxUserLevelValue = 11;

    public static AccessLevel ZeroLevel => new(0);

    public static AccessLevel MaxUserLevel => new(MaxUserLevelValue);

    /// <summary>
    /// Values outside 0..MaxUserLevel are brought to the nearest bound.
    /// </summary>
    public static AccessLevel FromUserFriendlyValue(int value) => new(Math.Clamp(value, 0, MaxUserLevelValue));

    public int ToUserFriendlyValue() => Level;

    public int ToServerValue() => Level;

    public int CompareTo(AccessLevel other) => Level.CompareTo(other.Level);

    public override string ToString() => Level.ToString();

    private sealed class AccessLevelJsonConverter : JsonConverter<AccessLevel>
    {
        public override AccessLevel Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            new(reader.GetInt32());

        public override void Write(Utf8JsonWriter writer, AccessLevel value, JsonSerializerOptions options) =>
            writer.WriteNumberValue(value.Level);
    }
}

/// <summary>
/// Rights of a role or user on a video server.
/// </summary>
public interface IServerPermissions
{
    Permissions Server { get; }

    Permissions Log { get; }

    IReadOnlyList<IChannelPermissions> Channels { get; }

    AccessLevel AccessLevelForEvents { get; }

    uint TxLimit { get; }
}

/// <summary>
/// Rights on a video server: the server itself, its log, each channel by index, the event access
/// level and the transfer limit.
/// </summary>
public record ServerPermissions(
    Permissions Server,
    Permissions Log,
    IReadOnlyList<ChannelPermissions> Channels,
    AccessLevel AccessLevelForEvents,
    uint TxLimit) : IServerPermissions
{
    IReadOnlyList<IChannelPermissions> IServerPermissions.Channels => Channels;

    /// <summary>
    /// Union of two roles' rights: a right held by either is held; the channel list is as long as
    /// the longer one; the higher access level and transfer limit win.
    /// </summary>
    public ServerPermissions Compose(IServerPermissions other)
    {
        var count = Math.Max(Channels.Count, other.Channels.Count);
        var channels = new ChannelPermissions[count];
        for (var i = 0; i < count; i++)
        {
            var own = i < Channels.Count ? Channels[i] ?? ChannelPermissions.Empty : ChannelPermissions.Empty;
            channels[i] = i < other.Channels.Count && other.Channels[i] is { } otherChannel ? own.Compose(otherChannel) : own;
        }

        return new ServerPermissions(
            Server.Compose(other.Server),
            Log.Compose(other.Log),
            channels,
            AccessLevelForEvents.CompareTo(other.AccessLevelForEvents) >= 0 ? AccessLevelForEvents : other.AccessLevelForEvents,
            Math.Max(TxLimit, other.TxLimit));
    }
}
