using System.Globalization;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace LanroTec.Connector;

public sealed class AuditAttestationVerifier
{
    private readonly AsymmetricKeyParameter _publicKey;

    public AuditAttestationVerifier(string publicKeyPem)
    {
        _publicKey = new PemReader(new StringReader(publicKeyPem)).ReadObject() as AsymmetricKeyParameter
                     ?? throw new InvalidDataException("The audit public key is not a PEM public key.");
    }

    /// <summary>
    /// ECDSA P-256 with SHA-256 over CanonicalBytes; a missing or malformed signature is false.
    /// </summary>
    public bool VerifySignature(AuditAttestation attestation)
    {
        try
        {
            var signature = Convert.FromBase64String(attestation.Signature ?? "");
            var bytes = CanonicalBytes(attestation);
            var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(false, _publicKey);
            signer.BlockUpdate(bytes, 0, bytes.Length);
            return signature.Length > 0 && signer.VerifySignature(signature);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The signed form: every field but the signature, one "camelCaseName=value" line each in the
    /// order below, ending in "\n", UTF-8. Null is empty, times are UTC in the round-trip ("o")
    /// format, booleans are true or false.
    /// </summary>
    public static byte[] CanonicalBytes(AuditAttestation attestation)
    {
        var questions = attestation.Questions;
        var fields = new (string Name, string? Value)[]
        {
            ("schemaVersion", attestation.SchemaVersion.ToString(CultureInfo.InvariantCulture)),
            ("verdict", attestation.Verdict),
            ("artifactSha256", attestation.ArtifactSha256),
            ("sourceCommit", attestation.SourceCommit),
            ("appVersion", attestation.AppVersion),
            ("challenge", attestation.Challenge),
            ("securityPolicyVersion", attestation.SecurityPolicyVersion),
            ("issuedAt", attestation.IssuedAt.UtcDateTime.ToString("o", CultureInfo.InvariantCulture)),
            ("expiresAt", attestation.ExpiresAt.UtcDateTime.ToString("o", CultureInfo.InvariantCulture)),
            ("questions.allRequiredPassed", questions?.AllRequiredPassed == true ? "true" : "false"),
            ("questions.officialSource", questions?.OfficialSource),
            ("questions.sourceVerification", questions?.SourceVerification),
        };
        return Encoding.UTF8.GetBytes(string.Concat(fields.Select(field => $"{field.Name}={field.Value}\n")));
    }
}
