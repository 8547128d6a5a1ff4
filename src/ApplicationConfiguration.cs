namespace LanroTec.Connector;

/// <summary>
/// What the .NET generator writes for a Windows Forms project; on net48 nothing generates it.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
