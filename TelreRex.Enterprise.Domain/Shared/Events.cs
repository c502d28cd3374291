using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Id of an event raised by an analytics server.
/// </summary>
[JsonConverter(typeof(ParsableJsonConverter<AnalyticsEventId>))]
[TypeConverter(typeof(ParsableTypeConverter<AnalyticsEventId>))]
public readonly record struct AnalyticsEventId(Guid InternalId) : IGuidId<AnalyticsEventId>
{
    static AnalyticsEventId IGuidId<AnalyticsEventId>.Create(Guid id) => new(id);

    public override string ToString() => InternalId.ToString();
}

/// <summary>
/// Kind (class) of an analytics event, as the analytics server names it.
/// </summary>
[JsonConverter(typeof(ParsableJsonConverter<AnalyticsEventKind>))]
[TypeConverter(typeof(ParsableTypeConverter<AnalyticsEventKind>))]
public sealed record AnalyticsEventKind(string InternalName) : IComparable<AnalyticsEventKind>, IParsable<AnalyticsEventKind>
{
    public static AnalyticsEventKind Parse(string s, IFormatProvider? provider = null) => new(s);

    public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out AnalyticsEventKind result)
    {
        result = new AnalyticsEventKind(s ?? string.Empty);
        return !string.IsNullOrEmpty(s);
    }

    public int CompareTo(AnalyticsEventKind? other) => string.CompareOrdinal(InternalName, other?.InternalName);

    public override string ToString() => InternalName;
}

/// <summary>
/// Severity of a handled alarm; every level but Information has its own escalation time.
/// </summary>
public enum HandlingEventSeverity
{
    Information,

    Low,

    Medium,

    High,

    Critical,
}
