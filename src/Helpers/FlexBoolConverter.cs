using System.Text.Json;
using System.Text.Json.Serialization;

namespace aldeZa.Helpers;

/// <summary>
/// Reads the portal's booleans in whatever form it sends them: true/false, 0/1, "1"/"0",
/// "true"/"false" or null (false). Writes plain true/false.
/// </summary>
public class FlexBoolConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.True => true,
            JsonTokenType.False or JsonTokenType.Null => false,
            JsonTokenType.Number => reader.GetDouble() != 0,
            JsonTokenType.String => reader.GetString()?.Trim().ToLowerInvariant() is "1" or "true",
            _ => throw new JsonException($"Cannot read {reader.TokenType} as bool")
        };

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) =>
        writer.WriteBooleanValue(value);
}
