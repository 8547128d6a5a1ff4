/*
 * Runs the two shipped page scripts in Node.js under browser-like globals. Each message they post
 * is then fed to a started Connector. This checks end to end that the collector accepts everything
 * the scripts emit, and that the round context and the redaction survive the trip.
 */
using System.Diagnostics;

namespace LanroTec.Connector.Tests;

public sealed class PageScriptTests
{
    // Runs both scripts in Node.js with a recording window.chrome.webview.postMessage, a fetch that
    // answers the approved API and a WebSocket the harness drives; prints the request body, then
    // each posted message.
    private const string Harness = """
        const fs = require('fs');
        const posted = [], requests = [], sockets = [];
        globalThis.window = globalThis;
        globalThis.location = { href: 'https://app.gomining.com/miner-wars/mining' };
        globalThis.chrome = { webview: { postMessage: (message) => posted.push(message) } };
        globalThis.fetch = async (input, init) => { requests.push(init.body); return new Response('{"state":"open","accessToken":"t"}', { status: 200 }); };
        globalThis.WebSocket = class {
          constructor() { this.listeners = {}; sockets.push(this); }
          addEventListener(type, listener) { (this.listeners[type] ??= []).push(listener); }
          emit(type, event) { this.listeners[type].forEach((listener) => listener(event)); }
        };
        for (const file of process.argv.slice(2)) (0, eval)(fs.readFileSync(file, 'utf8'));
        const socket = new WebSocket('wss://app.gomining.com/ws');
        socket.emit('open', {});
        socket.emit('message', { data: JSON.stringify({ event: 'roundOpened', data: { leagueId: 7, id: 42 } }) });
        socket.emit('message', { data: 'not json' });
        window.LanroTecConnectorBridge.refreshAllowedApis({ leagueId: 7, blockId: null, roundId: 42 })
          .then(() => new Promise((resolve) => setTimeout(resolve, 50)))
          .then(() => [requests[0], ...posted.map((message) => JSON.stringify(message))].forEach((line) => console.log(line)));
        """;

    [Fact]
    public void ScriptsPostTheBridgeContractThatTheCollectorAccepts()
    {
        TestHome.Enter();
        var harness = Path.Combine(AppPaths.AppRoot, "harness.js");
        File.WriteAllText(harness, Harness);
        // argv.slice(2) in the harness skips node and the harness path, so the bridge script is
        // evaluated before the page hook. A node executable must be on PATH.
        var node = Process.Start(new ProcessStartInfo("node", $"\"{harness}\" \"{AppPaths.Resource("connector-bridge.js")}\" \"{AppPaths.Resource("page-hook.js")}\"")
        { RedirectStandardOutput = true, UseShellExecute = false })!;
        // Standard output is read to the end before WaitForExit, avoiding a deadlock if the pipe
        // buffer fills.
        var lines = node.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        node.WaitForExit();

        // The bridge sends the round context unchanged as the request body, including the null
        // blockId.
        Assert.Equal("""{"leagueId":7,"blockId":null,"roundId":42}""", lines[0]);
        var connector = new Connector().Start();
        foreach (var message in lines.Skip(1))
            connector.Core.PostPageMessage(message);
        // Five events arrive: the "not json" socket message yields none. Arrival order is not
        // fixed, so the names are compared after an ordinal sort.
        TestHome.WaitUntil(() => connector.Events.Count == 5);

        Assert.Equal(
            new[] { "API_RESPONSE /api/nft-game/round/get-state", "HOOK_STATUS api-refresh-complete", "HOOK_STATUS installed", "WS_EVENT roundOpened", "WS_STATUS open" },
            connector.Events.Select(e => $"{e.Type} {e.EventName}").OrderBy(name => name, StringComparer.Ordinal));
        Assert.Contains("Approved APIs refreshed: 1/1.", connector.Statuses);
        // The access token in the API response body is redacted before the event is logged.
        Assert.Contains("\"payload\":{\"status\":200,\"body\":{\"state\":\"open\",\"accessToken\":\"[REDACTED]\"}}", File.ReadAllText(AppPaths.EventLog));
    }
}
