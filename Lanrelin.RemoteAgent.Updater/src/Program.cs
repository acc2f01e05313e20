/*
 * Entry point that only prints a notice and performs no update or verification.
 */
namespace Lanrelin.RemoteAgent.Updater;

public static class Program
{
    public static void Main()
    {
        Console.WriteLine("Lanrelin Remote Agent updater stub. Automatic updates are disabled until a signed update feed is configured.");
    }
}
