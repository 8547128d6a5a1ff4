/*
 * Hosts a dedicated WebView2 profile that loads one fixed page, injects two bundled scripts into
 * every new document, and turns the JSON messages those scripts post back into stored and
 * broadcast connector events. InitializeAsync must finish before any navigation. StartAsync and
 * ClearSessionAsync call it themselves, while Stop, ReloadAndRefreshApisAsync and
 * OpenDeveloperTools do nothing until it has run. Incoming messages pass a type allowlist and
 * redaction before they are appended to the event store. A roundOpened websocket event refreshes a
 * cached round context, which is passed back into the page after reloads. Two flags, shared by the
 * message handler and the NavigationCompleted handler, decide whether the next completed
 * navigation triggers an API refresh and whether that reload counts as automatic auth recovery.
 */
using System.Text.Json;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LanroTec.Connector;

public sealed class WebViewCollector
{
    /// <summary>
    /// StartAsync opens this page. The navigation guard only admits https hosts equal to or under
    /// the same domain, so this page passes it.
    /// </summary>
    private static readonly Uri MiningWarsUri = new("https://app.gomining.com/miner-wars/mining");
    private readonly WebView2 _webView;
    private readonly ConnectorEventStore _eventStore;
    /// <summary>
    /// Set only at the very end of InitializeAsync, after both scripts are registered.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// True from the moment a reload is requested until the next NavigationCompleted. While true,
    /// further reload requests are ignored.
    /// </summary>
    private bool _refreshApisAfterNavigation;
    /// <summary>
    /// Marks that the pending reload came from HandleAuthRecovery, so its outcome must be reported
    /// through CompleteAutomaticReload.
    /// </summary>
    private bool _automaticAuthReloadPending;
    /// <summary>
    /// Holds either null or a compact JSON object of leagueId, blockId and roundId. It is spliced
    /// verbatim as the argument to the page bridge's refreshAllowedApis after a reload.
    /// </summary>
    private string? _latestRoundContextJson;
    private readonly ConnectorAuthRecoveryState _authRecovery = new();

    public WebViewCollector(WebView2 webView, ConnectorEventStore eventStore)
    {
        _webView = webView;
        _eventStore = eventStore;
        // Seeding from the event log lets a reload that happens before any new roundOpened event
        // still pass the last known round.
        _latestRoundContextJson = ReadLatestRoundContextJson();
    }

    public event EventHandler<string>? StatusChanged;
    public event EventHandler<ConnectorEvent>? EventReceived;

    public async Task InitializeAsync()
    {
        if (_initialized)
        {
            return;
        }

        StatusChanged?.Invoke(this, "Preparing isolated GoMining WebView...");
        // A null browser folder uses the installed WebView2 runtime. The app's own user-data
        // folder keeps cookies and logins apart from any other browser profile.
        var environment = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebViewProfile);
        await _webView.EnsureCoreWebView2Async(environment);

        var core = _webView.CoreWebView2;
        core.Settings.AreDefaultScriptDialogsEnabled = true;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.IsPasswordAutosaveEnabled = true;
        core.Settings.IsGeneralAutofillEnabled = true;
        // Audit-enforced builds turn off dev tools and browser shortcut keys; OpenDeveloperTools
        // checks the same flag.
        core.Settings.AreDevToolsEnabled = !BuildIdentity.IsAuditEnforced;
        core.Settings.AreBrowserAcceleratorKeysEnabled = !BuildIdentity.IsAuditEnforced;
        core.Settings.IsStatusBarEnabled = true;
        core.PermissionRequested += (_, args) =>
        {
            // A miner companion does not need ambient camera, mic, geolocation,
            // clipboard, notifications, MIDI, HID, serial or screen-capture access.
            // Deny by default even though the current hook primarily uses WebSocket/JS.
            args.State = CoreWebView2PermissionState.Deny;
            // Not saving the decision means every later request is asked again and denied again,
            // rather than remembered in the profile.
            args.SavesInProfile = false;
        };
        core.NewWindowRequested += (_, args) =>
        {
            // Marking the request handled without supplying a new window suppresses the popup
            // entirely.
            args.Handled = true;
            StatusChanged?.Invoke(this, $"Blocked popup: {SafeOrigin(args.Uri)}");
        };
        core.NavigationStarting += (_, args) =>
        {
            // The about:blank page used by Stop must also pass here.
            if (IsAllowedTopLevelNavigation(args.Uri))
            {
                return;
            }

            args.Cancel = true;
            StatusChanged?.Invoke(this, $"Blocked navigation outside GoMining: {SafeOrigin(args.Uri)}");
        };
        core.NavigationCompleted += async (_, args) =>
        {
            StatusChanged?.Invoke(
                this,
                args.IsSuccess
                    ? "GoMining page loaded. Waiting for API and websocket events."
                    : $"GoMining navigation failed: {args.WebErrorStatus}");

            // Ordinary navigations only report status; an API refresh happens only after a reload
            // requested here.
            if (!_refreshApisAfterNavigation)
            {
                return;
            }

            // Both flags are cleared before the five-second wait, so a new reload can be queued
            // while this one settles.
            _refreshApisAfterNavigation = false;
            var automaticReload = _automaticAuthReloadPending;
            _automaticAuthReloadPending = false;

            // Only automatic reloads are reported to the recovery state. If it answers
            // LoginRequired, no API refresh is attempted. A failed manual reload simply returns
            // below.
            if (automaticReload &&
                _authRecovery.CompleteAutomaticReload(args.IsSuccess) == ConnectorAuthRecoveryAction.LoginRequired)
            {
                ShowLoginRequired();
                return;
            }

            if (!args.IsSuccess)
            {
                return;
            }

            StatusChanged?.Invoke(this, automaticReload ? "Edge session reloaded. Checking GoMining authentication..." : "GoMining reloaded. Waiting for its session refresh...");

            // Wait briefly for GoMining's SPA/session to settle, then ask the
            // hook to refresh its approved cache again.
            await Task.Delay(TimeSpan.FromSeconds(5));
            try
            {
                // The literal null keeps the script valid when nothing is cached. With a context,
                // the script becomes
                // void(window.LanroTecConnectorBridge?.refreshAllowedApis?.({"leagueId":3,"blockId":null,"roundId":77}));
                // and the optional chaining makes it a no-op if the bridge is absent.
                var roundContext = _latestRoundContextJson ?? "null";
                StatusChanged?.Invoke(this, "Refreshing approved GoMining APIs with the current browser session...");
                await core.ExecuteScriptAsync(
                    "void(window.LanroTecConnectorBridge?." +
                    "refreshAllowedApis?." +
                    $"({roundContext}));");
            }
            catch (Exception ex)
            {
                // NavigationCompleted is an asynchronous UI callback. Never let WebView2
                // cancellation/navigation-race leak as an unobserved async-void exception.
                StatusChanged?.Invoke(this, $"API refresh after reload could not start: {ex.Message}");
            }
        };
        core.ProcessFailed += (_, args) =>
        {
            StatusChanged?.Invoke(this, $"WebView process problem: {args.ProcessFailedKind}");
        };
        core.WebMessageReceived += HandleWebMessage;

        // The bridge script is registered before the page hook, so it runs first in each new
        // document. Both only apply to documents created later, which is why StartAsync navigates
        // after initialization.
        var bridgeScript = await File.ReadAllTextAsync(AppPaths.Resource("connector-bridge.js"));
        var pageHookScript = await File.ReadAllTextAsync(AppPaths.Resource("page-hook.js"));
        await core.AddScriptToExecuteOnDocumentCreatedAsync(bridgeScript);
        await core.AddScriptToExecuteOnDocumentCreatedAsync(pageHookScript);
        _initialized = true;
        StatusChanged?.Invoke(this, "Connector bridge installed.");
    }

    public async Task StartAsync()
    {
        await InitializeAsync();
        _webView.CoreWebView2.Navigate(MiningWarsUri.ToString());
    }

    // Stopping the connector also tears down the GoMining page.
    public void Stop()
    {
        if (!_initialized)
        {
            return;
        }

        // Initialization stays in place, so a later StartAsync skips setup and just navigates
        // back.
        _webView.CoreWebView2.Navigate("about:blank");
        StatusChanged?.Invoke(this, "Connector paused. No GoMining page is running.");
    }

    public Task ReloadAndRefreshApisAsync()
    {
        if (!_initialized)
        {
            return Task.CompletedTask;
        }

        // Avoid overlapping retry/reload cycles if the user also clicks manually.
        if (_refreshApisAfterNavigation)
        {
            return Task.CompletedTask;
        }

        // A manual reload starts a fresh human recovery cycle. Do not let an
        // older automatic-reload flag cause the next normal navigation to be
        // misclassified as one.
        _refreshApisAfterNavigation = true;
        _automaticAuthReloadPending = false;
        StatusChanged?.Invoke(this, "Reloading GoMining so it can refresh its own login session...");
        // The refresh itself happens in the NavigationCompleted handler once this reload
        // completes.
        _webView.CoreWebView2.Reload();
        return Task.CompletedTask;
    }

    public void OpenDeveloperTools()
    {
        if (!_initialized || BuildIdentity.IsAuditEnforced)
        {
            return;
        }

        _webView.CoreWebView2.OpenDevToolsWindow();
    }

    public async Task ClearSessionAsync()
    {
        await InitializeAsync();
        // Wipes cookies and storage of the dedicated profile only; the injected scripts stay
        // registered for later documents.
        await _webView.CoreWebView2.Profile.ClearBrowsingDataAsync(
            CoreWebView2BrowsingDataKinds.AllProfile);
        StatusChanged?.Invoke(this, "Dedicated GoMining WebView session cleared.");
    }

    /// <summary>
    /// Runs as async void, so every failure, including a throwing event store, is caught and
    /// reported as a rejected message.
    /// </summary>
    private async void HandleWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        try
        {
            using var document = JsonDocument.Parse(args.WebMessageAsJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            // Accept only the local bridge contract. Unknown versions or types are
            // discarded before reaching the local runner/server allowlist.
            if (root.TryGetProperty("schemaVersion", out var schemaVersion) &&
                schemaVersion.GetInt32() != 1)
            {
                return;
            }

            if (!root.TryGetProperty("type", out var typeElement))
            {
                return;
            }

            // A JSON null type becomes an empty string and fails the allowlist. A non-string type
            // throws into the catch.
            var type = typeElement.GetString()?.Trim() ?? string.Empty;
            if (!IsAllowedBridgeType(type))
            {
                return;
            }

            string? eventName = null;
            if (root.TryGetProperty("eventName", out var eventNameElement) &&
                eventNameElement.ValueKind == JsonValueKind.String)
            {
                eventName = eventNameElement.GetString();
            }

            DateTimeOffset timestamp;
            // "at" is Unix milliseconds; a missing or non-integer value falls back to the current
            // UTC time.
            if (root.TryGetProperty("at", out var atElement) &&
                atElement.TryGetInt64(out var milliseconds))
            {
                timestamp = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
            }
            else
            {
                timestamp = DateTimeOffset.UtcNow;
            }

            JsonElement payload;
            if (root.TryGetProperty("payload", out var payloadElement))
            {
                payload = JsonRedactor.Redact(payloadElement);
            }
            else
            {
                // A missing payload becomes an empty object, so stored events always carry a JSON
                // value.
                payload = JsonSerializer.SerializeToElement(new { });
            }

            // Defense in depth: the bridge also redacts, but we never store or display
            // sensitive material if that contract changes unexpectedly.
            if (JsonRedactor.ContainsForbiddenMaterial(payload))
            {
                StatusChanged?.Invoke(this, "Blocked bridge event containing forbidden credential material.");
                return;
            }

            // A trusted round-opening WebSocket event gives the next local
            // sample fresh server-side round/block identifiers for its
            // Sync-Hash. Cache only plain numeric context; API responses,
            // headers, cookies and generated hashes are never reused.
            if (type == "WS_EVENT" && eventName == "roundOpened")
            {
                // When the new payload lacks usable identifiers, the previously cached context is
                // kept.
                _latestRoundContextJson = BuildRoundContextJson(payload) ?? _latestRoundContextJson;
            }

            if (type == "API_RESPONSE")
            {
                HandleAuthRecovery(eventName, payload);
            }

            if (type == "HOOK_STATUS" &&
                eventName == "api-refresh-complete")
            {
                // Counts are clamped to 0..100. For example, requested 250 with succeeded 240
                // displays as 100/100.
                var requested = ReadSafeCount(payload, "requested");
                var succeeded = ReadSafeCount(payload, "succeeded");
                var failed = ReadSafeCount(payload, "failed");
                if (_authRecovery.LoginRequired)
                {
                    ShowLoginRequired();
                }
                else
                {
                    StatusChanged?.Invoke(
                        this,
                        $"Approved APIs refreshed: {succeeded}/{requested}" +
                        (failed > 0 ? $" ({failed} failed)." : "."));
                }
            }

            // The event is stored before it is raised. If storing throws, listeners never see it.
            var connectorEvent = new ConnectorEvent(type, eventName, timestamp, payload);
            await _eventStore.AppendAsync(connectorEvent);
            EventReceived?.Invoke(this, connectorEvent);
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, $"Rejected malformed bridge message: {ex.Message}");
        }
    }

    /// <summary>
    /// Translates the recovery state's verdict on an API response. Only a Reload verdict starts a
    /// navigation here.
    /// </summary>
    private void HandleAuthRecovery(string? eventName, JsonElement payload)
    {
        var action = _authRecovery.ObserveApiResponse(eventName, payload);
        if (action == ConnectorAuthRecoveryAction.Recovered)
        {
            StatusChanged?.Invoke(this, "GoMining session restored. Live API and websocket updates resumed.");
            return;
        }
        if (action == ConnectorAuthRecoveryAction.LoginRequired)
        {
            ShowLoginRequired();
            return;
        }
        if (action != ConnectorAuthRecoveryAction.Reload)
        {
            return;
        }

        // This is set even when a reload is already pending, so that pending navigation is treated
        // as automatic when it completes.
        _automaticAuthReloadPending = true;
        StatusChanged?.Invoke(
            this,
            "GoMining session rejected. Trying one automatic Edge session refresh...");
        if (_refreshApisAfterNavigation)
        {
            return;
        }

        _refreshApisAfterNavigation = true;
        // If Reload throws, no NavigationCompleted will follow. Both flags are undone and the
        // recovery state is told the reload failed, so it is not left waiting.
        try { _webView.CoreWebView2.Reload(); }
        catch
        {
            _refreshApisAfterNavigation = false;
            _automaticAuthReloadPending = false;
            _authRecovery.CompleteAutomaticReload(false);
            ShowLoginRequired();
        }
    }

    private void ShowLoginRequired()
    {
        StatusChanged?.Invoke(
            this,
            "GoMining login required. Sign in in this Edge window; LanroTec does not read or upload your credentials.");
    }

    private static bool IsAllowedBridgeType(string type)
    {
        // Any other type, including an empty string, is dropped before parsing the rest of the
        // message.
        return type is "HOOK_STATUS" or "API_RESPONSE" or "WS_STATUS" or "WS_META" or "WS_EVENT";
    }

    private static int ReadSafeCount(JsonElement payload, string propertyName)
    {
        // A missing, non-integer or out-of-range value reads as 0. For example, failed -3 clamps
        // to 0, which drops the "failed" suffix.
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty(propertyName, out var value) ||
            !value.TryGetInt32(out var count))
        {
            return 0;
        }

        return Math.Clamp(count, 0, 100);
    }

    private static string? ReadLatestRoundContextJson()
    {
        try
        {
            if (!File.Exists(AppPaths.EventLog))
            {
                return null;
            }

            // Any exception raised by this check lands in the catch below and yields null.
            AppPaths.EnsureUnderRoot(AppPaths.AppRoot, AppPaths.EventLog);
            // Scans newest first and returns the latest roundOpened with usable identifiers.
            // Property names are the ones ConnectorEventStore writes. One unparsable line ends the scan
            // and yields null.
            foreach (var line in File.ReadLines(AppPaths.EventLog).Reverse())
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                if (!root.TryGetProperty("type", out var type) ||
                    type.GetString() != "WS_EVENT" ||
                    !root.TryGetProperty("eventName", out var eventName) ||
                    eventName.GetString() != "roundOpened" ||
                    !root.TryGetProperty("payload", out var payload))
                {
                    continue;
                }

                var context = BuildRoundContextJson(payload);
                if (context is not null)
                {
                    return context;
                }
            }
        }
        catch
        {
            // A damaged historical log should not prevent the connector UI from
            // opening; the live WebSocket path can repopulate this cache.
        }

        return null;
    }

    /// <summary>
    /// Example: {"leagueId":3,"blockNumber":0,"id":77} gives no positive block alias, so the result
    /// is {"leagueId":3,"blockId":null,"roundId":77}. Nulls are written because the default
    /// serializer options keep them.
    /// </summary>
    private static string? BuildRoundContextJson(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        long? leagueId = ReadPositiveInt64(payload, "leagueId", "league_id");
        long? blockId = ReadPositiveInt64(
            payload,
            "blockNumber",
            "block_number",
            "blockId",
            "block_id");
        long? roundId = ReadPositiveInt64(payload, "id", "roundId", "round_id");

        // A league is required, plus at least one of block or round.
        if (leagueId is null || (blockId is null && roundId is null))
        {
            return null;
        }

        return JsonSerializer.Serialize(new
        {
            leagueId,
            blockId,
            roundId,
        });
    }

    /// <summary>
    /// The first alias holding a positive integer wins. Zero, negatives, strings and fractions fall
    /// through to the next alias, and null means none matched.
    /// </summary>
    private static long? ReadPositiveInt64(JsonElement payload, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (payload.TryGetProperty(propertyName, out var property) &&
                property.TryGetInt64(out var value) &&
                value > 0)
            {
                return value;
            }
        }

        return null;
    }

    private static bool IsAllowedTopLevelNavigation(string value)
    {
        // Relative or unparsable URLs are blocked.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // Every about: URL is allowed, not only about:blank.
        if (uri.Scheme == "about")
        {
            return true;
        }

        // The leading dot in the suffix check means a host that merely ends in the same letters,
        // without a dot before them, is rejected. Plain http is rejected too.
        return uri.Scheme == Uri.UriSchemeHttps
               && (uri.Host.Equals("gomining.com", StringComparison.OrdinalIgnoreCase) ||
                   uri.Host.EndsWith(".gomining.com", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only the scheme and host are shown, so paths and query strings never reach the status text.
    /// Null or unparsable input yields "invalid URL".
    /// </summary>
    private static string SafeOrigin(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            ? $"{uri.Scheme}://{uri.Host}"
            : "invalid URL";
    }
}
