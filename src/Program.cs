/*
 * Starts the Windows Forms app and runs one application context until it exits.
 */
namespace LanroTec.Connector;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        // The using declaration disposes the context only after Run returns and the message loop
        // ends.
        using var app = new ConnectorApplicationContext();
        Application.Run(app);
    }
}
