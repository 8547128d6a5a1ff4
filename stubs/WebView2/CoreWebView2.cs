// Stand-in for the WebView2 core types, with only the members the connector calls. It runs no
// browser: a navigation only takes the address, and the page's messages come from the JSON-lines
// file named by WEBVIEW2_STANDIN_PAGE, or from PostPageMessage.
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

    internal string UserDataFolder { get; }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
    {
        Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment(userDataFolder));
    }
}

public sealed class CoreWebView2
{
    private readonly Action<string> _showAddress;
    // Events are raised later on the UI thread, as the real control raises them, never from inside
    // Navigate or Reload.
    private readonly SynchronizationContext _context = SynchronizationContext.Current ?? new SynchronizationContext();

    internal CoreWebView2(CoreWebView2Environment environment, Action<string> showAddress)
    {
        Profile = new CoreWebView2Profile(environment.UserDataFolder);
        _showAddress = showAddress;
    }

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Profile Profile { get; }
    public string Source { get; private set; } = "about:blank";
    public List<string> DocumentCreatedScripts { get; } = new();

    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        DocumentCreatedScripts.Add(javaScript);
        return Task.FromResult(DocumentCreatedScripts.Count.ToString());
    }

    public void Navigate(string uri) => _context.Post(_ =>
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) return;
        Source = uri;
        _showAddress(uri);
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
        var page = Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_PAGE");
        if (uri.StartsWith("https:", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(page))
            foreach (var line in File.ReadAllLines(page).Where(line => !string.IsNullOrWhiteSpace(line)))
                PostPageMessage(line);
    }, null);

    public void Reload() => Navigate(Source);

    /// <summary>Posts one message from the page, as its window.chrome.webview.postMessage would.</summary>
    public void PostPageMessage(string json) =>
        _context.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)), null);

    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        Console.WriteLine("ExecuteScript: " + javaScript);
        // The real ExecuteScriptAsync runs the script and returns its result as JSON. This version
        // runs nothing, prints the script to the console and always returns "null". Collector
        // tests read that console line.
        return Task.FromResult("null");
    }

    /// <summary>
    /// Unlike the real method, this opens no window and only prints the call; the developer-tools
    /// test checks that this text is absent.
    /// </summary>
    public void OpenDevToolsWindow() => Console.WriteLine("OpenDevToolsWindow");
}

public sealed class CoreWebView2Settings
{
    public bool AreDefaultScriptDialogsEnabled { get; set; }
    public bool AreHostObjectsAllowed { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
    public bool AreDevToolsEnabled { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
}

public sealed class CoreWebView2Profile
{
    private readonly string _userDataFolder;

    internal CoreWebView2Profile(string userDataFolder) => _userDataFolder = userDataFolder;

    public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
    {
        // Ignores dataKinds and deletes every file and folder in the user data folder. The real
        // call clears only the requested kinds of browsing data for the profile.
        foreach (var file in Directory.GetFiles(_userDataFolder)) File.Delete(file);
        foreach (var folder in Directory.GetDirectories(_userDataFolder)) Directory.Delete(folder, true);
        return Task.CompletedTask;
    }
}

public enum CoreWebView2BrowsingDataKinds { AllProfile }
public enum CoreWebView2PermissionState { Deny }
public enum CoreWebView2WebErrorStatus { Unknown }
public enum CoreWebView2ProcessFailedKind { BrowserProcessExited }

public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    public CoreWebView2PermissionState State { get; set; }
    public bool SavesInProfile { get; set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; } = "";
    public bool Handled { get; set; }
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
    public CoreWebView2WebErrorStatus WebErrorStatus => CoreWebView2WebErrorStatus.Unknown;
}

public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) : EventArgs
{
    public string WebMessageAsJson { get; } = webMessageAsJson;
}
