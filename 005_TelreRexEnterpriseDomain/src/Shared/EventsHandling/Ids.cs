using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace TelreRex.Enterprise.Domain.Shared.EventsHandling;

/// <summary>
/// Id of one handled alarm, shared by all its notifications.
/// </summary>
[JsonConverter(typeof(ParsableJsonConverter<HandlingEventId>))]
[TypeConverter(typeof(ParsableTypeConverter<HandlingEventId>))]
public readonly record struct HandlingEventId(Guid InternalId) : IParsable<HandlingEventId>
{
    public static HandlingEventId Parse(string s, IFormatProvider? provider = null) => new(Guid.Parse(s));

    public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, out HandlingEventId result)
    {
        var parsed = Guid.TryParse(s, out var guid);
        result = new HandlingEventId(guid);
        return parsed;
    }

    public override string ToString() => InternalId.ToString();
}

/// <summary>
/// Id of an alarm handling group.
/// </summary>
[JsonConverter(typeof(ParsableJsonConverter<ConfigGroupId>))]
[TypeConverter(typeof(ParsableTypeConverter<ConfigGroupId>))]
public readonly record struct ConfigGroupId(Guid InternalId) : IParsable<ConfigGroupId>
{
    public static ConfigGroupId Parse(string s, IFormatProvider? provider = null) => new(Guid.Parse(s));

    public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, out ConfigGroupId result)
    {
        var parsed = Guid.TryParse(s, out var guid);
        result = new ConfigGroupId(guid);
        return parsed;
    }

    public override string ToString() => InternalId.ToString();
}

/// <summary>
/// Id of an alarm trigger.
/// </summary>
[JsonConverter(typeof(ParsableJsonConverter<TriggerId>))]
[TypeConverter(typeof(ParsableTypeConverter<TriggerId>))]
public readonly record struct TriggerId(Guid InternalId) : IParsable<TriggerId>
{
    public static TriggerId Parse(string s, IFormatProvider? provider = null) => new(Guid.Parse(s));

    public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, out TriggerId result)
    {
        var parsed = Guid.TryParse(s, out var guid);
        result = new TriggerId(guid);
        return parsed;
    }

    public override string ToString() => InternalId.ToString();
}

/// <summary>
/// Id of a to-do list attached to triggers.
/// </summary>
[JsonConverter(typeof(ParsableJsonConverter<ToDoListId>))]
[TypeConverter(typeof(ParsableTypeConverter<ToDoListId>))]
public readonly record struct ToDoListId(Guid InternalId) : IParsable<ToDoListId>
{
    public static ToDoListId Parse(string s, IFormatProvider? provider = null) => new(Guid.Parse(s));

    public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, out ToDoListId result)
    {
        var parsed = Guid.TryParse(s, out var guid);
        result = new ToDoListId(guid);
        return parsed;
    }

    public override string ToString() => InternalId.ToString();
}
