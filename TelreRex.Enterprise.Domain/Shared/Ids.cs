using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Common mark of the video, analytics and recorder server ids; ToString() gives the stored form.
/// </summary>
public interface IServerId
{
}

/// <summary>
/// An id that wraps a Guid: its text form is the Guid's, parsed here once for all such ids.
/// </summary>
public interface IGuidId<TSelf> : IParsable<TSelf> where TSelf : struct, IGuidId<TSelf>
{
    static abstract TSelf Create(Guid id);

    static TSelf IParsable<TSelf>.Parse(string s, IFormatProvider? provider) => TSelf.Create(Guid.Parse(s));

    static bool IParsable<TSelf>.TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, out TSelf result)
    {
        var parsed = Guid.TryParse(s, out var guid);
        result = TSelf.Create(guid);
        return parsed;
    }
}

/// <summary>
/// Id of a video server: the hexadecimal identification number the server reports, kept in upper
/// case (for example 01801019009B54D84DFC46).
/// </summary>
[JsonConverter(typeof(ParsableJsonConverter<VideoServerId>))]
[TypeConverter(typeof(ParsableTypeConverter<VideoServerId>))]
public sealed record VideoServerId : IServerId, IParsable<VideoServerId>, IComparable<VideoServerId>
{
    private VideoServerId(string internalId) => InternalId = internalId;

    public VideoServerId(Guid id) : this(id.ToString("N").ToUpperInvariant())
    {
    }

    public string InternalId { get; }

    public static bool TryCreate([NotNullWhen(true)] string? value, [NotNullWhen(true)] out VideoServerId? id)
    {
        var text = value?.Trim();
        if (string.IsNullOrEmpty(text) || !text.All(Uri.IsHexDigit))
        {
            id = null;
            return false;
        }

        id = new VideoServerId(text.ToUpperInvariant());
        return true;
    }

    public static VideoServerId Parse(string s, IFormatProvider? provider = null) =>
        TryCreate(s, out var id) ? id : throw new FormatException($"'{s}' is not a video server id");

    public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out VideoServerId result) =>
        TryCreate(s, out result);

    /// <summary>
    /// Ordinal order of the ids, for the sorted maps of connected users.
    /// </summary>
    public int CompareTo(VideoServerId? other) => string.CompareOrdinal(InternalId, other?.InternalId);

    public override string ToString() => InternalId;
}

/// <summary>
/// Id of an analytics server, a GUID.
/// </summary>
[JsonConverter(typeof(ParsableJsonConverter<AnalyticsServerId>))]
[TypeConverter(typeof(ParsableTypeConverter<AnalyticsServerId>))]
public sealed record AnalyticsServerId(Guid Id) : IServerId, IParsable<AnalyticsServerId>
{
    /// <summary>
    /// The stored and transferred text form.
    /// </summary>
    public string InternalId => Id.ToString();

    public static bool TryCreate([NotNullWhen(true)] string? value, [NotNullWhen(true)] out AnalyticsServerId? id)
    {
        id = Guid.TryParse(value, out var guid) ? new AnalyticsServerId(guid) : null;
        return id is not null;
    }

    public static AnalyticsServerId Parse(string s, IFormatProvider? provider = null) =>
        TryCreate(s, out var id) ? id : throw new FormatException($"'{s}' is not an analytics server id");

    public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out AnalyticsServerId result) =>
        TryCreate(s, out result);

    public override string ToString() => InternalId;
}

/// <summary>
/// Id of a recorder (NVR) server, a GUID.
/// </summary>
[JsonConverter(typeof(ParsableJsonConverter<NvrServerId>))]
[TypeConverter(typeof(ParsableTypeConverter<NvrServerId>))]
public sealed record NvrServerId(Guid Id) : IServerId, IParsable<NvrServerId>
{
    /// <summary>
    /// The stored and transferred text form.
    /// </summary>
    public string InternalId => Id.ToString();

    public static bool TryCreate([NotNullWhen(true)] string? value, [NotNullWhen(true)] out NvrServerId? id)
    {
        id = Guid.TryParse(value, out var guid) ? new NvrServerId(guid) : null;
        return id is not null;
    }

    public static NvrServerId Parse(string s, IFormatProvider? provider = null) =>
        TryCreate(s, out var id) ? id : throw new FormatException($"'{s}' is not a recorder server id");

    public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out NvrServerId result) =>
        TryCreate(s, out result);

    public override string ToString() => InternalId;
}

[JsonConverter(typeof(ParsableJsonConverter<UserId>))]
[TypeConverter(typeof(ParsableTypeConverter<UserId>))]
public readonly record struct UserId(Guid InternalId) : IGuidId<UserId>, IComparable<UserId>
{
    static UserId IGuidId<UserId>.Create(Guid id) => new(id);

    public int CompareTo(UserId other) => InternalId.CompareTo(other.InternalId);

    public override string ToString() => InternalId.ToString();
}

[JsonConverter(typeof(ParsableJsonConverter<RoleId>))]
[TypeConverter(typeof(ParsableTypeConverter<RoleId>))]
public readonly record struct RoleId(Guid InternalId) : IGuidId<RoleId>
{
    static RoleId IGuidId<RoleId>.Create(Guid id) => new(id);

    public override string ToString() => InternalId.ToString();
}

[JsonConverter(typeof(ParsableJsonConverter<UserGroupId>))]
[TypeConverter(typeof(ParsableTypeConverter<UserGroupId>))]
public readonly record struct UserGroupId(Guid InternalId) : IGuidId<UserGroupId>
{
    static UserGroupId IGuidId<UserGroupId>.Create(Guid id) => new(id);

    public override string ToString() => InternalId.ToString();
}
