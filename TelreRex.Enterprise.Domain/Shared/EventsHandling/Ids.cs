using System.ComponentModel;
using System.Text.Json.Serialization;

namespace TelreRex.Enterprise.Domain.Shared.EventsHandling;

/// <summary>
/// Id of one handled alarm, shared by all its notifications.
/// </summary>
[JsonConverter(typeof(ParsableJsonConverter<HandlingEventId>))]
[TypeConverter(typeof(ParsableTypeConverter<HandlingEventId>))]
public readonly record struct HandlingEventId(Guid InternalId) : IGuidId<HandlingEventId>
{
    static HandlingEventId IGuidId<HandlingEventId>.Create(Guid id) => new(id);

    public override string ToString() => InternalId.ToString();
}

/// <summary>
/// Id of an alarm handling group.
/// </summary>
[JsonConverter(typeof(ParsableJsonConverter<ConfigGroupId>))]
[TypeConverter(typeof(ParsableTypeConverter<ConfigGroupId>))]
public readonly record struct ConfigGroupId(Guid InternalId) : IGuidId<ConfigGroupId>
{
    static ConfigGroupId IGuidId<ConfigGroupId>.Create(Guid id) => new(id);

    public override string ToString() => InternalId.ToString();
}

/// <summary>
/// Id of an alarm trigger.
/// </summary>
[JsonConverter(typeof(ParsableJsonConverter<TriggerId>))]
[TypeConverter(typeof(ParsableTypeConverter<TriggerId>))]
public readonly record struct TriggerId(Guid InternalId) : IGuidId<TriggerId>
{
    static TriggerId IGuidId<TriggerId>.Create(Guid id) => new(id);

    public override string ToString() => InternalId.ToString();
}

/// <summary>
/// Id of a to-do list attached to triggers.
/// </summary>
[JsonConverter(typeof(ParsableJsonConverter<ToDoListId>))]
[TypeConverter(typeof(ParsableTypeConverter<ToDoListId>))]
public readonly record struct ToDoListId(Guid InternalId) : IGuidId<ToDoListId>
{
    static ToDoListId IGuidId<ToDoListId>.Create(Guid id) => new(id);

    public override string ToString() => InternalId.ToString();
}
