using System.Text.Json;
using System.Text.Json.Serialization;
using ReadinessCheck.Models;

namespace ReadinessCheck.Helper;

/// <summary>
/// Reads "Neu", "New" or "Update" in any case; writes the enum name.
/// </summary>
public class InstallationModeJsonConverter : JsonConverter<InstallationMode>
{
    public override InstallationMode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
        if (string.Equals(text, "neu", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "new", StringComparison.OrdinalIgnoreCase))
            return InstallationMode.Neu;
        if (string.Equals(text, "update", StringComparison.OrdinalIgnoreCase))
            return InstallationMode.Update;
        throw new JsonException("Invalid installation mode (Neu|New|Update).");
    }

    public override void Write(Utf8JsonWriter writer, InstallationMode value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
