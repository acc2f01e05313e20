namespace Lanrelin.RemoteAgent.Tray;

/// <summary>
/// What the .NET 6+ Windows Forms generator writes, for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
