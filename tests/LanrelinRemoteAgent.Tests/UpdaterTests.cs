/*
 * Checks that the updater's Main prints its notice that updates are disabled, captured by
 * redirecting Console.Out, and that AuthenticodeUpdateVerifier rejects an unsigned file.
 */
using Lanrelin.RemoteAgent.Updater;

public class UpdaterTests
{
    [Fact]
    public void MainPrintsItsNotice()
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try { Program.Main(); } finally { Console.SetOut(previous); }
        Assert.Contains("Automatic updates are disabled", output.ToString());
    }

    [Fact]
    public void UnsignedFileIsNotTrusted()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "not a signed package");
        Assert.False(new AuthenticodeUpdateVerifier().IsTrusted(path));
        File.Delete(path);
    }
}
