/*
 * Builds the connector window in code and connects it to a WebViewCollector and an AuditGate.
 * Collector status and events are marshalled onto the UI thread for the label and the list.
 * Buttons call collector or gate methods. Every gate result is written into the read-only audit
 * box together with the build identity and the installation challenge. On first show the form
 * evaluates the gate and then starts the collector whatever the verdict.
 */
using Microsoft.Web.WebView2.WinForms;

namespace LanroTec.Connector;

/// <summary>
/// The connector's window: the game page, the connector's controls, its status, the events it
/// received and the audit panel with what a reviewer needs to issue an attestation.
/// </summary>
public sealed class MainForm : Form
{
    private readonly WebViewCollector _collector;
    private readonly AuditGate _auditGate = new();
    private readonly Label _status = new() { Dock = DockStyle.Top, AutoSize = false, Height = 24 };
    private readonly ListBox _events = new() { Dock = DockStyle.Right, Width = 320 };
    private readonly TextBox _audit = new() { Dock = DockStyle.Top, Multiline = true, ReadOnly = true, Height = 110, ScrollBars = ScrollBars.Vertical };
    private readonly TextBox _activationCode = new() { Width = 260 };

    public MainForm()
    {
        Text = "LanroTec Connector";
        Size = new Size(1200, 800);
        var webView = new WebView2 { Dock = DockStyle.Fill };
        _collector = new WebViewCollector(webView, new ConnectorEventStore());
        // OnUiThread is needed because WinForms controls may only be touched on the thread that
        // created them, and these handlers can run on the caller's thread.
        _collector.StatusChanged += (_, text) => OnUiThread(() => _status.Text = text);
        _collector.EventReceived += (_, connectorEvent) => OnUiThread(() =>
            _events.Items.Add($"{connectorEvent.At.ToLocalTime():HH:mm:ss}  {connectorEvent.DisplayName}"));

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        // Async collector jobs go through Run, so a failure becomes status text instead of an
        // unobserved exception.
        AddButton(buttons, "Start", () => Run(_collector.StartAsync));
        AddButton(buttons, "Pause", _collector.Stop);
        AddButton(buttons, "Reload APIs", () => Run(_collector.ReloadAndRefreshApisAsync));
        AddButton(buttons, "Clear session", () => Run(_collector.ClearSessionAsync));
        // Audit-enforced builds refuse developer tools, as the collector does.
        AddButton(buttons, "Developer tools", _collector.OpenDeveloperTools).Enabled = !BuildIdentity.IsAuditEnforced;
        AddButton(buttons, "Import attestation…", ImportAttestation);
        buttons.Controls.Add(_activationCode);
        // The raw text box content is passed as is; the gate's import accepts surrounding
        // whitespace, as its tests show.
        AddButton(buttons, "Activate", () => ShowAudit(_auditGate.ImportActivationCode(_activationCode.Text)));

        // Docking runs from the last control added, so the web view fills what the others leave.
        Controls.AddRange(new Control[] { webView, _events, _audit, _status, buttons });
        // Shown fires once, at the first display. The audit box is filled before the collector
        // starts, and the start does not wait for a valid attestation.
        Shown += (_, _) =>
        {
            ShowAudit(_auditGate.Evaluate());
            // Verification is optional: the connector starts whatever the gate says.
            Run(_collector.StartAsync);
        };
    }

    private static Button AddButton(FlowLayoutPanel panel, string text, Action onClick)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => onClick();
        panel.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// This is async void so it can serve as a click handler. The catch is needed because an
    /// exception escaping async void is rethrown on the synchronization context and would end the
    /// app. After the await, the continuation resumes on the UI thread, so writing _status here
    /// needs no marshalling.
    /// </summary>
    private async void Run(Func<Task> job)
    {
        try
        {
            await job();
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
        }
    }

    private void ImportAttestation()
    {
        using var dialog = new OpenFileDialog { Filter = "Review attestation (*.smcaudit;*.json)|*.smcaudit;*.json" };
        // Cancelling the dialog leaves the audit box as it was.
        if (dialog.ShowDialog(this) == DialogResult.OK)
            ShowAudit(_auditGate.Import(dialog.FileName));
    }

    private void ShowAudit(AuditGateResult result)
    {
        // Replaces the whole text each time, so only the latest gate result is shown. The first
        // line is "Title: Detail", which the window test expects at the start.
        _audit.Text = string.Join(Environment.NewLine,
            $"{result.Title}: {result.Detail}",
            $"Build: {BuildIdentity.DisplayLabel} ({BuildIdentity.BuildChannel}), version {BuildIdentity.Version}",
            $"Source commit: {BuildIdentity.SourceCommit}",
            $"Artifact SHA-256: {BuildIdentity.ArtifactSha256()}",
            $"Installation challenge: {_auditGate.Challenge}");
    }

    private void OnUiThread(Action action)
    {
        // BeginInvoke queues the update without waiting, so a background caller never blocks on
        // the UI thread.
        if (InvokeRequired)
            BeginInvoke(action);
        else
            action();
    }
}
