namespace LanroTec.Connector;

/// <summary>
/// The connector's own folder under the user's local application data, created before first use,
/// the files it keeps there, and the resources shipped beside the executable.
/// </summary>
public static class AppPaths
{
    public static string AppRoot
    {
        get
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanroTec Connector");
            Directory.CreateDirectory(root);
            return root;
        }
    }

    public static string EventLog => Path.Combine(AppRoot, "events.jsonl");
    public static string ChallengeFile => Path.Combine(AppRoot, "installation-challenge.txt");
    public static string AttestationFile => Path.Combine(AppRoot, "review-attestation.smcaudit");
    public static string WebViewProfile => Path.Combine(AppRoot, "WebView2Profile");

    public static string Resource(string name) => Path.Combine(AppContext.BaseDirectory, "Resources", name);

    public static void EnsureUnderRoot(string root, string path)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(path).StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException($"The path {path} lies outside {root}.");
    }
}
