/*
 * Builds Newtonsoft.Json serializer settings that drop null properties, write compact output and
 * send every enum and nullable enum through a lenient converter. The converter accepts an enum
 * name in any letter case, or an integer that equals a declared value. Anything else becomes null
 * for a nullable enum. For a plain enum it becomes the member named Unknown in any case, or
 * failing that a fallback member. Enums are written back as their name strings.
 */
namespace SetupServerBootsrapGui.Utils
{
    using System;
    using System.Linq;
    using Newtonsoft.Json;

    public static class JsonConverters
    {
        /// <summary>
        /// Returns a new settings object on each call, so a caller can change its copy without
        /// affecting other callers.
        /// </summary>
        public static JsonSerializerSettings Create()
        {
            return new JsonSerializerSettings()
            {
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                Formatting = Newtonsoft.Json.Formatting.None,
                Converters = new System.Collections.Generic.List<JsonConverter>
                {
                    new TolerantEnumConverter()
                }
            };
        }
    }
    public class TolerantEnumConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // For Nullable<T> the test looks at T, so both an enum type and its nullable form are
            // taken by this converter.
            var t = IsNullableType(objectType) ? Nullable.GetUnderlyingType(objectType) : objectType;
            return t?.IsEnum == true;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var isNullable = IsNullableType(objectType);
            var enumType = isNullable ? Nullable.GetUnderlyingType(objectType) : objectType;
            var names = Enum.GetNames(enumType);

            switch (reader.TokenType)
            {
                case JsonToken.String:
                {
                    var enumText = reader.Value?.ToString();
                    if (!string.IsNullOrEmpty(enumText))
                    {
                        // Matching ignores case, so "install" and "INSTALL" both map to a member
                        // named Install.
                        var match = names.FirstOrDefault(n => string.Equals(n, enumText, StringComparison.OrdinalIgnoreCase));
                        if (match != null)
                        {
                            return Enum.Parse(enumType, match);
                        }
                    }

                    break;
                }
                case JsonToken.Integer:
                {
                    var intVal = Convert.ToInt32(reader.Value);
                    // An integer is accepted only if it equals a declared value; for an enum with
                    // values 0, 1 and 2, the integer 7 falls through to the fallback below.
                    if (Enum.GetValues(enumType).Cast<int>().Contains(intVal))
                    {
                        return Enum.Parse(enumType, intVal.ToString());
                    }

                    break;
                }
            }

            // Null tokens, empty strings and unmatched names or numbers all end up here; nullable
            // targets get null instead of a fallback member.
            if (isNullable)
            {
                return null; // nullable enum
            }

            // Неизвестное значение -> берём Unknown, если есть
            var unknown = names.FirstOrDefault(n => string.Equals(n, "Unknown", StringComparison.OrdinalIgnoreCase))
                          ?? names.First();
            // Without an Unknown member, the fallback is the first name from Enum.GetNames, which
            // orders names by underlying value.
            return Enum.Parse(enumType, unknown);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writes the member name rather than its number, which is a form ReadJson reads back.
            writer.WriteValue(value.ToString());
        }

        private static bool IsNullableType(Type t) =>
            t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>);
    }
}
