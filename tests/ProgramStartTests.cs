/*
 * Starts the real application context under a test home. It checks that closing the main window
 * only hides it. It also checks that the first show fills the audit box and starts navigation to
 * the game page.
 */
using Microsoft.Web.WebView2.WinForms;

namespace LanroTec.Connector.Tests;

public sealed class ProgramStartTests
{
    public ProgramStartTests() => TestHome.Enter();

    [Fact]
    public void ClosingTheWindowHidesItToTheTray()
    {
        using var app = new ConnectorApplicationContext();

        app.MainForm!.Close();

        Assert.False(app.MainForm.Visible);
        Assert.False(app.MainForm.IsDisposed);
    }

    [Fact]
    public void WindowShowsTheAuditGateAndBuildIdentityAndStartsTheConnector()
    {
        using var app = new ConnectorApplicationContext();
        var webView = app.MainForm!.Controls.OfType<WebView2>().Single();
        // The web view's text follows the navigated address, so this waits until the collector has
        // started.
        TestHome.WaitUntil(() => webView.Text == TestHome.GamePage);

        // The audit box is the only multiline TextBox, and with no attestation saved the gate
        // reports review as optional.
        var audit = app.MainForm.Controls.OfType<TextBox>().Single(box => box.Multiline).Text;
        Assert.StartsWith("EXTERNAL REVIEW OPTIONAL: ", audit);
        foreach (var part in new[] { BuildIdentity.DisplayLabel, BuildIdentity.BuildChannel, BuildIdentity.Version, BuildIdentity.SourceCommit, BuildIdentity.ArtifactSha256(), File.ReadAllText(AppPaths.ChallengeFile) })
            Assert.Contains(part, audit);
    }
}
