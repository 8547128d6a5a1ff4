/*
 * Drives a WebViewCollector through Connector on top of the CoreWebView2 shown above. Its events
 * arrive later through the synchronization context, so tests wait with TestHome.WaitUntil or
 * WaitForStatus before asserting. The tests cover script installation and settings, navigation
 * filtering, pause, session clearing and refused developer tools. They also cover bridge-message
 * filtering, the reload-then-login recovery on rejected round-state responses, and the round
 * context passed when the approved APIs are refreshed.
 */
namespace LanroTec.Connector.Tests;

public sealed class WebViewCollectorTests
{
    private const string RoundState = ConnectorAuthRecoveryState.RoundStatePath;
    /// <summary>
    /// The console line the refresh produces for league 7, no block and round 42, since
    /// ExecuteScriptAsync prints "ExecuteScript: " plus the script.
    /// </summary>
    private const string RefreshWithRound = "ExecuteScript: void(window.LanroTecConnectorBridge?.refreshAllowedApis?.({\"leagueId\":7,\"blockId\":null,\"roundId\":42}));";

    public WebViewCollectorTests() => TestHome.Enter();

    [Fact]
    public void StartInstallsBothScriptsAndOpensTheGamePage()
    {
        var connector = new Connector().Start();

        Assert.Equal(2, connector.Core.DocumentCreatedScripts.Count);
        Assert.Contains("window.LanroTecConnectorBridge =", connector.Core.DocumentCreatedScripts[0]);
        Assert.Contains("window.WebSocket =", connector.Core.DocumentCreatedScripts[1]);
        Assert.False(connector.Core.Settings.AreDevToolsEnabled);
        Assert.Equal(TestHome.GamePage, connector.WebView.Text);
        // Starting creates the dedicated profile folder through the WebView2 environment.
        Assert.True(Directory.Exists(AppPaths.WebViewProfile));
    }

    [Fact]
    public void NavigationOffTheGameHostsOverHttpsIsCancelledShowingOnlyTheOrigin()
    {
        var connector = new Connector().Start();

        // Each address breaks one rule: a foreign domain, plain http, and a host that only begins
        // with a game host. Statuses show just scheme and host, so "/a?b=c" is dropped.
        foreach (var address in new[] { "https://notgomining.com/a?b=c", "http://app.gomining.com/x", "https://gomining.com.example.org/" })
            connector.Core.Navigate(address);
        // Navigations are posted in order, so once this allowed address is the source, the three
        // refusals have all been handled.
        connector.Core.Navigate("https://www.gomining.com/");
        TestHome.WaitUntil(() => connector.Core.Source == "https://www.gomining.com/");

        Assert.Equal(new[]
        {
            "Blocked navigation outside GoMining: https://notgomining.com",
            "Blocked navigation outside GoMining: http://app.gomining.com",
            "Blocked navigation outside GoMining: https://gomining.com.example.org",
        }, connector.Statuses.Where(status => status.StartsWith("Blocked")));
    }

    [Fact]
    public void PauseBlanksThePageAndStartResumes()
    {
        var connector = new Connector().Start();

        connector.Collector.Stop();
        // Stop navigates to about:blank, which is how pausing blanks the page.
        TestHome.WaitUntil(() => connector.Core.Source == "about:blank");
        connector.Start();

        Assert.Contains("Connector paused. No GoMining page is running.", connector.Statuses);
    }

    [Fact]
    public void ClearSessionEmptiesTheDedicatedProfile()
    {
        var connector = new Connector().Start();
        // A file in the profile folder plays the part of stored cookies; clearing must remove
        // every entry.
        File.WriteAllText(Path.Combine(AppPaths.WebViewProfile, "Cookies"), "session");

        TestHome.Run(connector.Collector.ClearSessionAsync);

        Assert.Empty(Directory.GetFileSystemEntries(AppPaths.WebViewProfile));
        Assert.Equal("Dedicated GoMining WebView session cleared.", connector.Statuses.Last());
    }

    [Fact]
    public void DeveloperToolsAreRefusedInThisAuditEnforcedBuild()
    {
        var console = TestHome.CaptureConsole();
        var connector = new Connector().Start();

        connector.Collector.OpenDeveloperTools();

        Assert.DoesNotContain("OpenDevToolsWindow", console.ToString());
    }

    [Fact]
    public void AcceptedBridgeMessageIsStoredAndRaisedAndOtherContractsAreDropped()
    {
        var connector = new Connector().Start();

        // Only the last post is accepted. Schema version 2 and the COOKIE_DUMP type are dropped,
        // and the JWT-shaped note is blocked with a status.
        connector.Post("WS_EVENT", "roundClosed", new { roundId = 1 }, schemaVersion: 2);
        connector.Post("COOKIE_DUMP", "all", new { });
        connector.Post("WS_EVENT", "leak", new { note = "eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxIn0.c2ln" });
        connector.Post("WS_EVENT", "roundOpened", new { leagueId = 7, roundId = 42 });
        TestHome.WaitUntil(() => connector.Events.Count == 1);

        Assert.Equal("roundOpened", connector.Events[0].DisplayName);
        Assert.Contains("Blocked bridge event containing forbidden credential material.", connector.Statuses);
        var line = Assert.Single(File.ReadAllLines(AppPaths.EventLog));
        Assert.Contains("\"type\":\"WS_EVENT\",\"eventName\":\"roundOpened\"", line);
        Assert.Contains("\"payload\":{\"leagueId\":7,\"roundId\":42}", line);
    }

    [Fact]
    public void RejectedSessionGetsOneReloadThenLoginRequiredThenRestored()
    {
        var connector = new Connector().Start();

        // A status of the string "401" counts as a rejection too. The first rejection reloads
        // once, the second reports login required, and the 403 that follows does not repeat that
        // message. A 200 then restores the session.
        connector.Post("API_RESPONSE", RoundState, new { status = "401" });
        connector.WaitForStatus("Edge session reloaded.");
        connector.Post("API_RESPONSE", RoundState, new { status = 401 });
        connector.WaitForStatus("GoMining login required.");
        connector.Post("API_RESPONSE", RoundState, new { status = 403 });
        connector.Post("API_RESPONSE", RoundState, new { status = 200 });
        connector.WaitForStatus("GoMining session restored.");

        // Two page loads: the initial one and the single reload.
        Assert.Equal(2, connector.Statuses.Count(status => status.StartsWith("GoMining page loaded.")));
        Assert.Single(connector.Statuses, status => status.StartsWith("GoMining login required."));
    }

    [Fact]
    public void ManualReloadRefreshesTheApisWithTheLatestRoundContext()
    {
        var console = TestHome.CaptureConsole();
        var connector = new Connector().Start();
        connector.Post("WS_EVENT", "roundOpened", new { leagueId = 7, roundId = 41 });
        connector.Post("WS_EVENT", "roundOpened", new { leagueId = 7, roundId = 42 });
        // A roundOpened without roundId keeps the previous round, since the refresh below still
        // expects round 42.
        connector.Post("WS_EVENT", "roundOpened", new { leagueId = 7 });
        TestHome.WaitUntil(() => connector.Events.Count == 3);

        TestHome.Run(connector.Collector.ReloadAndRefreshApisAsync);

        // Refreshes that other tests' reloads left pending pass other contexts, so wait for this one.
        TestHome.WaitUntil(() => console.ToString().Contains(RefreshWithRound));
    }

    [Fact]
    public void RoundContextIsReadBackFromTheEventLogAfterARestart()
    {
        var first = new Connector().Start();
        first.Post("WS_EVENT", "roundOpened", new { leagueId = 7, roundId = 42 });
        first.Post("HOOK_STATUS", "installed", new { });
        TestHome.WaitUntil(() => first.Events.Count == 2);
        var console = TestHome.CaptureConsole();

        var restarted = new Connector().Start();
        TestHome.Run(restarted.Collector.ReloadAndRefreshApisAsync);

        // Refreshes that other tests' reloads left pending pass other contexts, so wait for this one.
        TestHome.WaitUntil(() => console.ToString().Contains(RefreshWithRound));
    }

    [Fact]
    public void ApiRefreshCompleteShowsItsCounts()
    {
        var connector = new Connector().Start();

        connector.Post("HOOK_STATUS", "api-refresh-complete", new { requested = 3, succeeded = 2, failed = 1 });
        connector.WaitForStatus("Approved APIs refreshed");

        // The format is succeeded/requested, then the failures in brackets; with none failed it
        // reads "1/1." as in the page-script test.
        Assert.Contains("Approved APIs refreshed: 2/3 (1 failed).", connector.Statuses);
    }
}
