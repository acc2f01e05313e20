/*
 * Starts the WinForms app with the tray context, so it runs without a main window.
 */
using Lanrelin.RemoteAgent.Tray;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new TrayApplicationContext());
    }
}
