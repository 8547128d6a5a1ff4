using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanroTec.Connector;

/// <summary>
/// Replaces the values of credential-named properties at any depth, and detects credential
/// material that survived redaction.
/// </summary>
public static class JsonRedactor
{
    private const string Redacted = "[REDACTED]";

    // Names are compared lowercased with separators removed, so Set-Cookie, access_token and
    // X-API-Key all match.
    private static readonly string[] SensitiveNameParts =
        { "authorization", "cookie", "token", "password", "secret", "apikey", "sessionid" };

    // A bearer credential, or a JSON Web Token (base64url JSON header, payload and signature).
    private static readonly Regex CredentialValue =
        new(@"^\s*bearer\s+\S|eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.", RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns a copy that does not depend on the source document.
    /// </summary>
    public static JsonElement Redact(JsonElement element)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
            WriteRedacted(writer, element);
        using var document = JsonDocument.Parse(stream.ToArray());
        return document.RootElement.Clone();
    }

    public static bool ContainsForbiddenMaterial(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().Any(property => IsSensitiveName(property.Name)
            ? property.Value.ValueKind != JsonValueKind.String || property.Value.GetString() != Redacted
            : ContainsForbiddenMaterial(property.Value)),
        JsonValueKind.Array => element.EnumerateArray().Any(ContainsForbiddenMaterial),
        JsonValueKind.String => CredentialValue.IsMatch(element.GetString()!),
        _ => false
    };

    private static void WriteRedacted(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject())
                {
                    writer.WritePropertyName(property.Name);
                    if (IsSensitiveName(property.Name))
                        writer.WriteStringValue(Redacted);
                    else
                        WriteRedacted(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                    WriteRedacted(writer, item);
                writer.WriteEndArray();
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }

    private static bool IsSensitiveName(string name)
    {
        var normalized = new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        return SensitiveNameParts.Any(normalized.Contains);
    }
}
