/*
 * Extracts an MSI package embedded in this program into a new temp folder and runs it through
 * Windows Installer, passing the enrollment token, API base and optional relay URL as installer
 * properties. Main runs the steps in order: parse the arguments, create the folder, extract,
 * install, then delete the folder. A message box reports the outcome unless quiet mode is set. The
 * exit code is the installer's result, 2 for bad arguments, or 1 for an exception.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Lanrelin.RemoteAgent.Core;

namespace Lanrelin.RemoteAgent.Bootstrapper;

internal static partial class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (!BootstrapperOptions.TryParse(args, out var options, out var error))
        {
            // Argument errors are shown even in quiet mode, because no options exist when parsing
            // fails.
            ShowMessage(error + "\n\nUsage:\nJallaNix.exe /token <one-time-token> /api https://rackapp.example [/relay wss://relay.example]", 0x10);
            return 2;
        }

        // A new GUID folder for each run keeps repeated or concurrent runs from overwriting each
        // other's extracted package.
        var work = Path.Combine(Path.GetTempPath(), "Lanrelin", "RemoteAgent", Guid.NewGuid().ToString("N"));
        var msi = Path.Combine(work, "JallaNix.msi");

        try
        {
            Directory.CreateDirectory(work);
            ExtractMsi(msi);
            var result = Install(msi, options);
            if (!options.Quiet)
            {
                // Zero and these two codes count as success; any other code is reported by its
                // number.
                var ok = result is 0 or 1641 or 3010;
                ShowMessage(ok ? "The Lanrelin Remote Support Agent was installed. It will enroll with RackApp and appear online shortly." : $"Setup could not install the Lanrelin Remote Support Agent. Windows Installer returned error {result}.", ok ? 0x40u : 0x10u);
            }

            return (int)result;
        }
        catch (Exception ex)
        {
            if (!options.Quiet) ShowMessage("Setup failed: " + ex.Message, 0x10);
            return 1;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the exit code that was already
            // returned.
            try { if (Directory.Exists(work)) Directory.Delete(work, recursive: true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    static void ExtractMsi(string destination)
    {
        // A missing resource becomes an exception, which Main reports before returning 1.
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("JallaNix.msi")
            ?? throw new InvalidOperationException("The installer package is not embedded in this setup program.");
        using var output = File.Create(destination);
        resource.CopyTo(output);
    }

    static uint Install(string msiPath, BootstrapperOptions options)
    {
        // The properties are joined with spaces into one string, so every value is quoted.
        var properties = new List<string>
        {
            "ENROLLMENT_TOKEN=" + Quote(options.EnrollmentToken),
            "API_BASE=" + Quote(options.ApiBase.ToString()),
            "REBOOT=ReallySuppress"
        };
        if (options.RelayUrl is not null) properties.Add("RELAY_URL=" + Quote(options.RelayUrl.ToString()));

        // 2 = no UI; 67 = basic UI showing progress only.
        NativeMethods.MsiSetInternalUI(options.Quiet ? 2 : 67, IntPtr.Zero);
        return NativeMethods.MsiInstallProduct(msiPath, string.Join(' ', properties));
    }

    static void ShowMessage(string message, uint iconFlag) =>
        NativeMethods.MessageBox(IntPtr.Zero, message, "Lanrelin Remote Support Agent Setup", iconFlag);

    /// <summary>
    /// Embedded double quotes are doubled, so a"b becomes "a""b", and null becomes "".
    /// </summary>
    static string Quote(string value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";

    static partial class NativeMethods
    {
        [LibraryImport("msi.dll", EntryPoint = "MsiInstallProductW", StringMarshalling = StringMarshalling.Utf16)]
        internal static partial uint MsiInstallProduct(string product, string properties);

        [DllImport("msi.dll", ExactSpelling = true)]
        internal static extern int MsiSetInternalUI(int level, nint hwnd);

        [LibraryImport("user32.dll", EntryPoint = "MessageBoxW", StringMarshalling = StringMarshalling.Utf16)]
        internal static partial int MessageBox(nint hwnd, string text, string title, uint type);
    }
}
