/*
 * Loads a review attestation from JSON text. Read takes a file's contents and Parse deserializes
 * them with the shared camelCase options. Parse turns a JSON null into an InvalidDataException, so
 * callers never receive a null record.
 */
using System.Text.Json;

namespace LanroTec.Connector;

/// <summary>
/// A signed independent review of one build, as AuditGate.SaveWhenValid writes it: camelCase JSON.
/// </summary>
public sealed record AuditAttestation
{
    /// <summary>
    /// The policy maps camelCase names such as "schemaVersion" onto these properties. Matching is
    /// case-sensitive by default, so without it every field would stay unset.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public int SchemaVersion { get; init; }
    public string? Verdict { get; init; }
    public string? ArtifactSha256 { get; init; }
    public string? SourceCommit { get; init; }
    public string? AppVersion { get; init; }
    public string? Challenge { get; init; }
    public string? SecurityPolicyVersion { get; init; }
    public DateTimeOffset IssuedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public AuditQuestions? Questions { get; init; }
    /// <summary>Base64 DER ECDSA signature over AuditAttestationVerifier.CanonicalBytes.</summary>
    public string? Signature { get; init; }

    public static AuditAttestation Read(string path) => Parse(File.ReadAllText(path));

    /// <summary>
    /// Deserialize gives null only for the literal JSON null. Malformed JSON throws JsonException,
    /// which passes straight to the caller.
    /// </summary>
    internal static AuditAttestation Parse(string json) =>
        JsonSerializer.Deserialize<AuditAttestation>(json, JsonOptions) ?? throw new InvalidDataException("The attestation is empty.");
}

public sealed record AuditQuestions(bool AllRequiredPassed, string? OfficialSource, string? SourceVerification);
