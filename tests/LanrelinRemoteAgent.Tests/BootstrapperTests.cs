/*
 * Runs the stubs/jallanix launcher as a child process and checks its exit code and standard
 * output. Bad arguments must print the reason and the usage and exit with 2. A good set must pass
 * the package its properties and UI level and remove its extraction folder.
 */
using System.Diagnostics;

/// <summary>
/// Runs the built JallaNix through stubs/jallanix, with the Windows Installer and message box stand-ins.
/// </summary>
public class BootstrapperTests
{
    private static (int ExitCode, string Output) Run(params string[] args)
    {
        // Walks up from the test output folder until it finds a folder that holds stubs/jallanix.
        // Reaching the root without one makes Path.Combine throw on the null GetDirectoryName
        // result.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "jallanix"))) root = Path.GetDirectoryName(root)!;
        var start = new ProcessStartInfo(Path.Combine(root, "stubs", "jallanix")) { RedirectStandardOutput = true };
        foreach (var argument in args) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Reads the output to the end before waiting, so the child cannot block on a full output
        // pipe.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void BadArgumentsShowTheUsageAndExit2()
    {
        var (exitCode, output) = Run("/api", "https://rackapp.example");
        Assert.Equal(2, exitCode);
        Assert.Contains("enrollment token is missing", output);
        Assert.Contains("Usage:\nJallaNix.exe /token", output);
    }

    [Fact]
    public void InstallsTheExtractedPackageWithItsPropertiesAndRemovesTheWorkFolder()
    {
        var (exitCode, output) = Run("/token", "abc123", "/api", "https://rackapp.example", "/relay", "wss://relay.example", "/quiet");
        Assert.Equal(0, exitCode);
        // With /quiet the UI level is 2 and no message box appears. Without it the level is 67 and
        // the installed message is printed.
        Assert.Contains("UI level 2\n", output);
        Assert.Contains("properties ENROLLMENT_TOKEN=\"abc123\" API_BASE=\"https://rackapp.example/\" REBOOT=ReallySuppress RELAY_URL=\"wss://relay.example/\"\n", output);
        Assert.DoesNotContain("message box", output);
        // Cuts the package path out of the output between " package " and " (". Its folder must be
        // gone after the install.
        var package = output.Split(" package ")[1].Split(" (")[0];
        Assert.EndsWith("JallaNix.msi", package);
        Assert.Contains("(0 bytes)", output);
        Assert.False(Directory.Exists(Path.GetDirectoryName(package)));

        (exitCode, output) = Run("/token", "abc123", "/api", "https://rackapp.example");
        Assert.Equal(0, exitCode);
        Assert.Contains("UI level 67\n", output);
        Assert.Contains("REBOOT=ReallySuppress\n", output);
        Assert.Contains("The Lanrelin Remote Support Agent was installed.", output);
    }
}
