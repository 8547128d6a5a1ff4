using System.Buffers.Text;
using System.Text;

namespace LanroTec.Connector;

/// <summary>
/// An activation code is an attestation's camelCase JSON in base64url.
/// </summary>
public static class AuditActivationCode
{
    public static AuditAttestation Decode(string code) =>
        AuditAttestation.Parse(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(code.Trim().AsSpan())));
}
