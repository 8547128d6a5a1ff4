/*
 * Checks a signed review attestation against the running build and a challenge kept for this
 * installation, and stores the attestation once it passes. The parameterless Evaluate reads the
 * stored attestation file. Import and ImportActivationCode take a file or a code, run the same
 * checks through SaveWhenValid, and write the attestation file only when the result is allowed.
 * The private Evaluate returns the first failing check as a denial, and the signature check comes
 * last. The challenge is loaded or created once in the constructor, and every attestation checked
 * by the instance must carry that value.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LanroTec.Connector;

/// <summary>
/// Checks that a signed, recent independent review attestation matches this exact,
/// locally installed artifact, its source revision, version and installation
/// challenge.  Builds that do not enforce the audit skip the gate, and a missing
/// attestation leaves the external verification optional.
/// </summary>
public sealed class AuditGate
{
    public AuditGate()
    {
        // Read once, so every check made by this instance compares against the same challenge; on
        // first run the challenge file is created here.
        _challenge = LoadOrCreateChallenge();
    }
    public const string PolicyVersion = "lanrotec-connector-security-v4";
    public const int AttestationSchemaVersion = 2;
    public const bool VerificationOptional = true;
    public const string OfficialSource = "https://lanrotec.xyz";
    public const string SourceVerificationMethod = "published-package-sha256-match";

    private readonly string _challenge;
    public string Challenge => _challenge;

    public AuditGateResult Evaluate()
    {
        // When the build does not enforce the audit, the result is allowed without touching any
        // attestation file.
        if (!BuildIdentity.IsAuditEnforced)
            return new AuditGateResult(true, "UNOFFICIAL DEVELOPMENT BUILD",
                "The audit gate is implemented but intentionally not trusted for a locally built development binary.");
        // A missing file is not allowed but gets its own "optional" label, distinct from the
        // "blocked" label that Deny uses.
        if (!File.Exists(AppPaths.AttestationFile))
            return new AuditGateResult(false, "EXTERNAL REVIEW OPTIONAL",
                "External verification has not been completed. You may use the connector without it or verify this exact build later.");
        try
        {
            var attestation = AuditAttestation.Read(AppPaths.AttestationFile);
            return Evaluate(attestation);
        }
        catch (Exception ex)
        {
            // Any exception is turned into a denial, including I/O failures inside the private
            // Evaluate, such as reading the key resource or hashing the artifact.
            return Deny("Attestation could not be read: " + ex.Message);
        }
    }

    public AuditGateResult Import(string sourcePath)
    {
        if (!File.Exists(sourcePath)) return Deny("Selected attestation file does not exist.");
        try
        {
            var attestation = AuditAttestation.Read(sourcePath);
            return SaveWhenValid(attestation);
        }
        catch (Exception ex)
        {
            return Deny("Attestation could not be read: " + ex.Message);
        }
    }

    public AuditGateResult ImportActivationCode(string code)
    {
        try
        {
            return SaveWhenValid(AuditActivationCode.Decode(code));
        }
        catch (Exception ex)
        {
            return Deny("Activation code could not be read: " + ex.Message);
        }
    }

    private AuditGateResult SaveWhenValid(AuditAttestation attestation)
    {
        var result = Evaluate(attestation);
        // A denied attestation returns before the write, so it never replaces the stored one.
        if (!result.Allowed) return result;
        var target = AppPaths.AttestationFile;
        AppPaths.EnsureUnderRoot(AppPaths.AppRoot, target);
        // Written camelCase and indented; the parameterless Evaluate reads this file back through
        // AuditAttestation.Read.
        var json = JsonSerializer.Serialize(attestation, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true });
        File.WriteAllText(target, json);
        return result;
    }

    private AuditGateResult Evaluate(AuditAttestation attestation)
    {
        // The key resource is read and the whole artifact is hashed on every call, so each
        // evaluation costs a full pass over the installed files.
        var verifier = new AuditAttestationVerifier(File.ReadAllText(AppPaths.Resource("official-audit-public-key.pem")));
        var artifact = BuildIdentity.ArtifactSha256();
        var now = DateTimeOffset.UtcNow;
        // The checks run in order and the first failure decides the message; string comparisons
        // come before the signature check.
        if (attestation.SchemaVersion != AttestationSchemaVersion) return Deny("Unsupported attestation schema.");
        if (!string.Equals(attestation.Verdict, "pass", StringComparison.OrdinalIgnoreCase)) return Deny("The independent review verdict is not pass.");
        if (!string.Equals(attestation.ArtifactSha256, artifact, StringComparison.OrdinalIgnoreCase)) return Deny("Attestation belongs to another app artifact.");
        if (!string.Equals(attestation.SourceCommit, BuildIdentity.SourceCommit, StringComparison.Ordinal)) return Deny("Attestation belongs to another source revision.");
        if (!string.Equals(attestation.AppVersion, BuildIdentity.Version, StringComparison.OrdinalIgnoreCase)) return Deny("Attestation belongs to another version.");
        if (!string.Equals(attestation.Challenge, _challenge, StringComparison.Ordinal)) return Deny("Attestation belongs to another installation challenge.");
        if (!string.Equals(attestation.SecurityPolicyVersion, PolicyVersion, StringComparison.Ordinal)) return Deny("Attestation uses another security policy.");
        // Issue times up to five minutes ahead of the local clock are accepted; with now at 12:00,
        // 12:04 passes and 12:06 is denied.
        if (attestation.IssuedAt > now.AddMinutes(5)) return Deny("Attestation issue time is invalid.");
        // An expiry equal to the current instant already counts as expired.
        if (attestation.ExpiresAt <= now) return Deny("Attestation has expired.");
        // A null Questions object is denied here, before the next two lines dereference it.
        if (attestation.Questions is null || !attestation.Questions.AllRequiredPassed) return Deny("One or more mandatory security questions did not pass.");
        if (!string.Equals(attestation.Questions.OfficialSource, OfficialSource, StringComparison.OrdinalIgnoreCase)) return Deny("The official download source was not verified.");
        if (!string.Equals(attestation.Questions.SourceVerification, SourceVerificationMethod, StringComparison.Ordinal)) return Deny("The download source was not verified by the approved package hash.");
        if (!verifier.VerifySignature(attestation)) return Deny("Attestation signature is invalid.");
        return new AuditGateResult(true, "EXTERNAL REVIEW VERIFIED",
            "The optional signed independent review matches this app, installation challenge and all four security checks.");
    }

    private static AuditGateResult Deny(string detail) => new(false, "EXTERNAL REVIEW BLOCKED", detail);

    /// <summary>
    /// A stored challenge is reused only if its trimmed length is at least 24, so an empty or short
    /// file is replaced; a new one is 4 prefix characters plus 36 hex characters from 18 random
    /// bytes, 40 in all.
    /// </summary>
    private static string LoadOrCreateChallenge()
    {
        if (File.Exists(AppPaths.ChallengeFile))
        {
            var existing = File.ReadAllText(AppPaths.ChallengeFile).Trim();
            if (existing.Length >= 24) return existing;
        }
        var random = RandomNumberGenerator.GetBytes(18);
        var challenge = "SMC-" + Convert.ToHexString(random).ToUpperInvariant();
        File.WriteAllText(AppPaths.ChallengeFile, challenge);
        return challenge;
    }
}
