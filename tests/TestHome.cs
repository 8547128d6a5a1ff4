/*
 * Test helpers that give each test its own data folder and a Windows Forms synchronization
 * context, then pump messages while polling, so async work posted to that context can finish on
 * the test thread. Connector joins a WebViewCollector to lists that record its statuses and
 * events, then starts it and posts JSON page messages.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// The tests share the connector's data folder and the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanroTec.Connector.Tests;

internal static class TestHome
{
    public const string GamePage = "https://app.gomining.com/miner-wars/mining";

    /// <summary>
    /// Gives the test a fresh data folder and, like the program's UI thread, a Windows Forms
    /// synchronization context that WaitUntil pumps.
    /// </summary>
    public static void Enter()
    {
        // On Unix, .NET resolves LocalApplicationData from XDG_DATA_HOME, so AppPaths.AppRoot
        // becomes a new GUID-named temp folder on each call.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "connector-tests", Guid.NewGuid().ToString("N")));
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    public static void WaitUntil(Func<bool> condition, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // The check comes before pumping, so a condition still false at the deadline fails the
            // test instead of looping forever.
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting.");
            // DoEvents runs queued messages, including continuations posted to the synchronization
            // context; without it a task resuming on this thread would never complete.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static void Run(Func<Task> job)
    {
        var task = job();
        WaitUntil(() => task.IsCompleted);
        // GetResult rethrows any exception the finished task holds.
        task.GetAwaiter().GetResult();
    }

    public static StringWriter CaptureConsole()
    {
        var output = new StringWriter();
        Console.SetOut(output);
        return output;
    }
}

/// <summary>
/// A WebViewCollector over the WebView2 stand-in and a ConnectorEventStore, as MainForm joins them.
/// </summary>
internal sealed class Connector
{
    public readonly WebView2 WebView = new();
    public readonly List<string> Statuses = new();
    public readonly List<ConnectorEvent> Events = new();
    public readonly WebViewCollector Collector;

    public Connector()
    {
        Collector = new WebViewCollector(WebView, new ConnectorEventStore());
        Collector.StatusChanged += (_, text) => Statuses.Add(text);
        Collector.EventReceived += (_, connectorEvent) => Events.Add(connectorEvent);
    }

    public CoreWebView2 Core => WebView.CoreWebView2;

    public Connector Start()
    {
        TestHome.Run(Collector.StartAsync);
        // Start returns only after the page has navigated to GamePage.
        TestHome.WaitUntil(() => Core.Source == TestHome.GamePage);
        return this;
    }

    public void Post(string type, string eventName, object payload, int schemaVersion = 1) =>
        Core.PostPageMessage(JsonSerializer.Serialize(new { schemaVersion, type, eventName, at = 1765800000000, payload }));

    public void WaitForStatus(string start) => TestHome.WaitUntil(() => Statuses.Any(status => status.StartsWith(start)));
}
