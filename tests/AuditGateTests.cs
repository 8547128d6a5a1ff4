/*
 * Checks the attestation gate against a fresh test home. ForThisBuild makes a record that matches
 * the running build, the policy and this gate's challenge in every field. Save writes it as
 * camelCase JSON, and each case alters fields to see which rule refuses it. The signature test
 * signs with a key pair generated on the spot. The last two tests cover the stored installation
 * challenge and the artifact hash of a folder.
 */
using System.Text.Json;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace LanroTec.Connector.Tests;

public sealed class AuditGateTests
{
    private static readonly JsonSerializerOptions CamelCase = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
    private readonly AuditGate _gate;

    public AuditGateTests()
    {
        // Enter must come before the gate because the gate's constructor reads or creates
        // AppPaths.ChallengeFile, as the challenge test shows.
        TestHome.Enter();
        _gate = new AuditGate();
    }

    private AuditAttestation ForThisBuild() => new()
    {
        SchemaVersion = AuditGate.AttestationSchemaVersion,
        Verdict = "pass",
        ArtifactSha256 = BuildIdentity.ArtifactSha256(),
        SourceCommit = BuildIdentity.SourceCommit,
        AppVersion = BuildIdentity.Version,
        Challenge = _gate.Challenge,
        SecurityPolicyVersion = AuditGate.PolicyVersion,
        IssuedAt = DateTimeOffset.UtcNow.AddDays(-1),
        ExpiresAt = DateTimeOffset.UtcNow.AddDays(30),
        Questions = new AuditQuestions(true, AuditGate.OfficialSource, AuditGate.SourceVerificationMethod),
        Signature = Convert.ToBase64String(new byte[72]),
    };

    private static string Save(AuditAttestation attestation)
    {
        // Every case is written to the same path, overwriting the previous one.
        var path = Path.Combine(AppPaths.AppRoot, "import.smcaudit");
        File.WriteAllText(path, JsonSerializer.Serialize(attestation, CamelCase));
        return path;
    }

    [Fact]
    public void ImportChecksEachFieldInOrderThenTheSignatureAndSavesNothing()
    {
        var valid = ForThisBuild();
        // Each case breaks the field under test plus the one checked right after it, so the detail
        // proves the order. For example, schema 1 with verdict "fail" must report the schema, not
        // the verdict. The issue-time, expiry and policy cases also null the questions, which
        // shows those checks run before the questions.
        var cases = new (AuditAttestation Attestation, string Detail)[]
        {
            (valid with { SchemaVersion = 1, Verdict = "fail" }, "Unsupported attestation schema."),
            (valid with { Verdict = "fail", ArtifactSha256 = "0" }, "The independent review verdict is not pass."),
            (valid with { ArtifactSha256 = "0", SourceCommit = "abc" }, "Attestation belongs to another app artifact."),
            (valid with { SourceCommit = "abc", AppVersion = "9.9.9" }, "Attestation belongs to another source revision."),
            (valid with { AppVersion = "9.9.9", Challenge = "SMC-OTHER" }, "Attestation belongs to another version."),
            (valid with { Challenge = "SMC-OTHER", SecurityPolicyVersion = "v3" }, "Attestation belongs to another installation challenge."),
            (valid with { SecurityPolicyVersion = "v3", Questions = null }, "Attestation uses another security policy."),
            (valid with { IssuedAt = DateTimeOffset.UtcNow.AddMinutes(6), Questions = null }, "Attestation issue time is invalid."),
            (valid with { ExpiresAt = DateTimeOffset.UtcNow, Questions = null }, "Attestation has expired."),
            (valid with { Questions = null }, "One or more mandatory security questions did not pass."),
            (valid with { Questions = valid.Questions! with { AllRequiredPassed = false } }, "One or more mandatory security questions did not pass."),
            (valid with { Questions = valid.Questions! with { OfficialSource = "https://example.org", SourceVerification = "" } }, "The official download source was not verified."),
            (valid with { Questions = valid.Questions! with { SourceVerification = "looked-fine" } }, "The download source was not verified by the approved package hash."),
            (valid, "Attestation signature is invalid."),
        };

        foreach (var (attestation, detail) in cases)
            Assert.Equal(new AuditGateResult(false, "EXTERNAL REVIEW BLOCKED", detail), _gate.Import(Save(attestation)));
        Assert.Equal("Selected attestation file does not exist.", _gate.Import(Path.Combine(AppPaths.AppRoot, "missing.smcaudit")).Detail);
        // Neither a refused attestation nor a missing file may leave AppPaths.AttestationFile
        // behind.
        Assert.False(File.Exists(AppPaths.AttestationFile));
    }

    [Fact]
    public void ActivationCodeIsCheckedLikeAFileAndAnUnreadableCodeSaysSo()
    {
        var base64 = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(ForThisBuild(), CamelCase));
        // The code is the JSON in base64url form: padding stripped, '+' and '/' replaced by '-'
        // and '_', and wrapped in whitespace. It still reaches the signature check, so the gate
        // trims it and restores the alphabet and padding before decoding.
        var code = " " + base64.TrimEnd('=').Replace('+', '-').Replace('/', '_') + "\n";

        Assert.Equal("Attestation signature is invalid.", _gate.ImportActivationCode(code).Detail);
        Assert.StartsWith("Activation code could not be read: ", _gate.ImportActivationCode("").Detail);
        // The '*' lies outside the base64url alphabet, so this code fails at reading, not at a
        // field check.
        Assert.StartsWith("Activation code could not be read: ", _gate.ImportActivationCode("e30*").Detail);
    }

    [Fact]
    public void VerifierAcceptsATrueSignatureAfterSavingAndRefusesAChangedOrMalformedOne()
    {
        // A key pair of the test's own: the shipped key's private half does not exist.
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var keys = generator.GenerateKeyPair();
        var pem = new StringWriter();
        // The verifier is built from this PEM text of the public key, in place of the shipped key.
        new PemWriter(pem).WriteObject(keys.Public);
        var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
        signer.Init(true, keys.Private);
        var attestation = ForThisBuild();
        // The signature covers exactly CanonicalBytes, the bytes VerifySignature recomputes from
        // the record.
        var bytes = AuditAttestationVerifier.CanonicalBytes(attestation);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        var signed = attestation with { Signature = Convert.ToBase64String(signer.GenerateSignature()) };
        var verifier = new AuditAttestationVerifier(pem.ToString());

        // Saving and reading back first shows the canonical bytes survive a JSON round trip,
        // including the DateTimeOffset values.
        Assert.True(verifier.VerifySignature(AuditAttestation.Read(Save(signed))));
        Assert.False(verifier.VerifySignature(signed with { AppVersion = "1.0.1" }));
        // Malformed base64 and a null signature give false rather than throwing.
        Assert.False(verifier.VerifySignature(signed with { Signature = "not base64" }));
        Assert.False(verifier.VerifySignature(signed with { Signature = null }));
    }

    [Fact]
    public void ChallengeIsKeptFrom24CharactersAndReplacedWhenShorter()
    {
        // Surrounding whitespace is trimmed, and a 24-character challenge is kept.
        File.WriteAllText(AppPaths.ChallengeFile, " " + new string('A', 24) + "\n");
        Assert.Equal(new string('A', 24), new AuditGate().Challenge);

        File.WriteAllText(AppPaths.ChallengeFile, new string('B', 23));
        var replaced = new AuditGate().Challenge;
        // A shorter challenge is replaced by "SMC-" plus 36 upper-case hex digits and written
        // back, so the next gate reads the same value.
        Assert.Matches("^SMC-[0-9A-F]{36}$", replaced);
        Assert.Equal(replaced, File.ReadAllText(AppPaths.ChallengeFile));
    }

    [Fact]
    public void ArtifactHashSkipsAttestationFilesAndChangesWithAnyOtherFile()
    {
        // Parent of the created Resources folder is the artifact root that gets hashed.
        var root = Directory.CreateDirectory(Path.Combine(AppPaths.AppRoot, "artifact", "Resources")).Parent!.FullName;
        File.WriteAllText(Path.Combine(root, "Connector.exe"), "build");
        var before = BuildIdentity.ArtifactSha256(root);

        // An upper-case .SMCAUDIT extension is still skipped, so the extension match ignores case.
        File.WriteAllText(Path.Combine(root, "Resources", "review.SMCAUDIT"), "{}");
        Assert.Equal(before, BuildIdentity.ArtifactSha256(root));
        // Even an empty new file changes the hash, so a file's presence counts, not only its
        // bytes.
        File.WriteAllText(Path.Combine(root, "Resources", "page-hook.js"), "");
        Assert.NotEqual(before, BuildIdentity.ArtifactSha256(root));
    }
}
