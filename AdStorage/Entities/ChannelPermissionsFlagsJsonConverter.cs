/*
 * Writes ChannelPermissionsFlags to JSON as two upper-case hex digits of its byte value, and reads
 * the first byte of such a string back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AdStorage.Entities;

public class ChannelPermissionsFlagsJsonConverter: JsonConverter<ChannelPermissionsFlags> 
{
    public override ChannelPermissionsFlags Read(ref Utf8JsonReader reader, 
        Type typeToConvert, JsonSerializerOptions options) 
    {
        // A JSON null throws JsonException, and bytes after the first are ignored.
        var converted = Convert.FromHexString(reader.GetString() ?? throw new JsonException());
        return (ChannelPermissionsFlags)converted[0];
    }

    public override void Write(Utf8JsonWriter writer, ChannelPermissionsFlags value, 
        JsonSerializerOptions options)
    {
        // The cast keeps only the low byte, so a value of 0x25 becomes "25".
        writer.WriteStringValue(Convert.ToHexString([(byte)value]));
    }
}
