/*
 * Converts any IParsable value to and from text, for System.Text.Json and for TypeConverter-based
 * binding. Writing always uses ToString and reading always uses T.TryParse, so each type's
 * ToString must yield text its own TryParse accepts; for example, a UserId writes its Guid text
 * and reads it back through Guid.TryParse. A false TryParse becomes a JsonException in JSON and a
 * FormatException in binding.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Writes a value as its ToString() text and reads it back through T.TryParse; the same text
/// serves as a JSON string, a dictionary key and a route or query value.
/// </summary>
public sealed class ParsableJsonConverter<T> : JsonConverter<T> where T : IParsable<T>
{
    public override bool HandleNull => false;

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        Parse(reader.GetString());

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());

    /// <summary>
    /// Dictionary keys take the same text form, so a map keyed by UserId serializes with Guid
    /// strings as property names.
    /// </summary>
    public override T ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        Parse(reader.GetString());

    public override void WriteAsPropertyName(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WritePropertyName(value.ToString()!);

    /// <summary>
    /// For the types in this document, a null or malformed string makes TryParse return false, so
    /// it ends in a JsonException.
    /// </summary>
    private static T Parse(string? text) =>
        T.TryParse(text, CultureInfo.InvariantCulture, out var result)
            ? result
            : throw new JsonException($"'{text}' is not a valid {typeof(T).Name}");
}

/// <summary>
/// Lets MVC bind the value from route and query strings.
/// </summary>
public sealed class ParsableTypeConverter<T> : TypeConverter where T : IParsable<T>
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) =>
        sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

    public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType) =>
        destinationType == typeof(string) || base.CanConvertTo(context, destinationType);

    /// <summary>
    /// Only string input is parsed here; any other source type goes to the base converter.
    /// </summary>
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
        value is string text
            ? T.TryParse(text, culture, out var result) ? result : throw new FormatException($"'{text}' is not a valid {typeof(T).Name}")
            : base.ConvertFrom(context, culture, value);

    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType) =>
        destinationType == typeof(string) && value is T id ? id.ToString() : base.ConvertTo(context, culture, value, destinationType);
}
