/*
 * Reports the running build's identity: version and source commit from assembly metadata, a
 * channel and label chosen from two flags, and a content hash of the installed files that
 * AuditGate compares with attestations.
 */
using System.Security.Cryptography;
using System.Reflection;
using System.Text;

namespace LanroTec.Connector;

public static class BuildIdentity
{
    public static string Version =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
    public static string SourceCommit =>
        Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "SourceCommit")?.Value ?? "uncommitted-workspace";
    public static bool IsOfficial => false;
    public static bool IsAuditEnforced => true;
    /// <summary>
    /// IsOfficial is tested first, so an official build reports "official" whatever the enforcement
    /// flag says.
    /// </summary>
    public static string BuildChannel =>
        IsOfficial ? "official" :
        !IsAuditEnforced ? "development" :
        "appcontainer-rc";
    public static string DisplayLabel =>
        IsOfficial ? "OFFICIAL SIGNED BUILD" :
        !IsAuditEnforced ? "UNOFFICIAL DEVELOPMENT BUILD" :
        "TEST-SIGNED APPCONTAINER RC";

    /// <summary>
    /// Hashes a manifest of relative-path and file-hash lines, so adding, removing, renaming or
    /// changing any file changes the result; files ending in .smcaudit are left out.
    /// </summary>
    public static string ArtifactSha256(string? artifactRoot = null)
    {
        var root = Path.GetFullPath(artifactRoot ?? AppContext.BaseDirectory);
        var entries = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(path => !path.EndsWith(".smcaudit", StringComparison.OrdinalIgnoreCase))
            .Select(path => new { path, relative = Path.GetRelativePath(root, path).Replace('\\', '/').ToLowerInvariant() })
            .OrderBy(entry => entry.relative, StringComparer.Ordinal)
            .ToArray();
        var manifest = new StringBuilder();
        foreach (var entry in entries)
        {
            using var stream = File.OpenRead(entry.path);
            using var sha = SHA256.Create();
            var hash = Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
            // Each file adds two lines, its path and then its lowercase hex SHA-256.
            manifest.Append(entry.relative).Append('\n');
            manifest.Append(hash).Append('\n');
        }
        var manifestBytes = Encoding.UTF8.GetBytes(manifest.ToString());
        using var manifestSha = SHA256.Create();
        return Convert.ToHexString(manifestSha.ComputeHash(manifestBytes)).ToLowerInvariant();
    }
}
