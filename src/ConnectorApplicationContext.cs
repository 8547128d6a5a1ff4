/*
 * Runs the main window with a tray icon, so closing or minimizing the window hides it instead of
 * ending the app. Only the tray's Exit item ends the message loop. The _exiting flag, shared by
 * the handlers, lets that final close through.
 */
namespace LanroTec.Connector;

public sealed class ConnectorApplicationContext : ApplicationContext
{
    private readonly MainForm _mainForm;
    private readonly NotifyIcon _trayIcon;
    private readonly Icon _appIcon;
    /// <summary>
    /// Set only by ExitConnector; while it is false, every close of the main form is cancelled.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Keeps the tray balloon to the first hide only.
    /// </summary>
    private bool _trayHintShown;

    public ConnectorApplicationContext()
    {
        _mainForm = new MainForm();
        _mainForm.FormClosing += HandleFormClosing;
        _mainForm.Resize += HandleMainFormResize;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open LanroTec Connector", null, (_, _) => ShowMainForm());
        menu.Items.Add("Exit", null, (_, _) => ExitConnector());

        _appIcon = new Icon(AppPaths.Resource("lanrotec-connector.ico"));
        _trayIcon = new NotifyIcon
        {
            Icon = _appIcon,
            Text = "LanroTec Connector",
            Visible = true,
            ContextMenuStrip = menu
        };
        _trayIcon.DoubleClick += (_, _) => ShowMainForm();

        // Setting MainForm makes the context end the thread when the form really closes;
        // HandleFormClosing holds that off until Exit.
        MainForm = _mainForm;
        _mainForm.Show();
    }

    private void HandleFormClosing(object? sender, FormClosingEventArgs args)
    {
        if (_exiting)
            return;

        args.Cancel = true;
        HideToTray();
    }

    private void HandleMainFormResize(object? sender, EventArgs args)
    {
        // Only a minimize hides the window; other resizes are ignored.
        if (_exiting || _mainForm.WindowState != FormWindowState.Minimized)
            return;

        HideToTray();
    }

    private void HideToTray()
    {
        _mainForm.Hide();
        if (_trayHintShown)
            return;

        _trayHintShown = true;
        _trayIcon.ShowBalloonTip(
            2500,
            "LanroTec Connector",
            "The connector remains active in the Windows system tray.",
            ToolTipIcon.Info);
    }

    private void ShowMainForm()
    {
        // Restored first; otherwise Show would bring the window back still minimized.
        if (_mainForm.WindowState == FormWindowState.Minimized)
            _mainForm.WindowState = FormWindowState.Normal;
        _mainForm.Show();
        _mainForm.Activate();
    }

    private void ExitConnector()
    {
        // Set before Close so HandleFormClosing lets this close through instead of cancelling it.
        _exiting = true;
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _mainForm.Close();
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _trayIcon.Dispose();
            _appIcon.Dispose();
            _mainForm.Dispose();
        }
        base.Dispose(disposing);
    }
}
