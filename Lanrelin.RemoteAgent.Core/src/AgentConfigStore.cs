/*
 * Loads and saves AgentConfig as JSON, by default in agent.json under the common application data
 * folder. On Windows, loading an agent that is not yet enrolled overlays values an installer wrote
 * under the bootstrap key in HKLM. Saving deletes that key once the config holds no enrollment
 * token. The token therefore lives only in the registry and in memory, and saving with it cleared
 * is what removes the bootstrap key.
 */
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace Lanrelin.RemoteAgent.Core;

public sealed class AgentConfigStore
{
    private const string BootstrapRegistryPath = @"SOFTWARE\Lanrelin\RemoteAgent\Bootstrap";
    private readonly string _path;
    public static string DefaultDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanrelin", "RemoteAgent");
    public static string DefaultPath => Path.Combine(DefaultDirectory, "agent.json");
    public AgentConfigStore(string? path = null) => _path = path ?? DefaultPath;

    public async Task<AgentConfig> LoadAsync(CancellationToken cancellationToken = default)
    {
        AgentConfig config;
        if (File.Exists(_path))
        {
            await using var stream = File.OpenRead(_path);
            // A file holding JSON null yields defaults; malformed JSON throws.
            config = await JsonSerializer.DeserializeAsync<AgentConfig>(stream, JsonDefaults.Options, cancellationToken) ?? new AgentConfig();
        }
        else config = new AgentConfig();
        ApplyInstallerBootstrap(config);
        return config;
    }
    public async Task SaveAsync(AgentConfig config, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporaryPath = _path + ".tmp";
        // Writing to a .tmp file and then moving it over the target leaves the old file intact if
        // the write fails. A leftover .tmp file is recreated on the next save.
        await using (var stream = File.Create(temporaryPath)) await JsonSerializer.SerializeAsync(stream, config, JsonDefaults.Options, cancellationToken);
        File.Move(temporaryPath, _path, overwrite: true);
        // While an enrollment is still pending (token present), saving keeps the key for the next
        // load.
        if (string.IsNullOrWhiteSpace(config.EnrollmentToken)) DeleteInstallerBootstrap();
    }

    private static void ApplyInstallerBootstrap(AgentConfig config)
    {
        // An enrolled agent skips the registry, so installer values cannot override the saved
        // ApiBase.
        if (!OperatingSystem.IsWindows() || config.IsEnrolled) return;
        using var key = Registry.LocalMachine.OpenSubKey(BootstrapRegistryPath);
        if (key is null) return;
        // A missing value keeps the current ApiBase or RelayUrl, but a missing EnrollmentToken
        // sets the token to null.
        config.ApiBase = key.GetValue("ApiBase")?.ToString() ?? config.ApiBase;
        config.RelayUrl = key.GetValue("RelayUrl")?.ToString() ?? config.RelayUrl;
        config.EnrollmentToken = key.GetValue("EnrollmentToken")?.ToString();
    }

    private static void DeleteInstallerBootstrap()
    {
        if (!OperatingSystem.IsWindows()) return;
        // Lacking the rights to delete the HKLM key is ignored; other exceptions propagate.
        try { Registry.LocalMachine.DeleteSubKeyTree(BootstrapRegistryPath, throwOnMissingSubKey: false); } catch (UnauthorizedAccessException) { } catch (System.Security.SecurityException) { }
    }
}
