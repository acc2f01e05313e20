/*
 * Tests AgentConfigStore in a fresh temporary folder. A missing file loads as pending, a save and
 * load keeps the fields but drops EnrollmentToken, and IsEnrolled needs both the enrolled status
 * and a device id.
 */
using Lanrelin.RemoteAgent.Core;

public class AgentConfigStoreTests
{
    [Fact]
    public async Task SaveThenLoadKeepsTheValuesButNeverTheToken()
    {
        // The random folder does not exist yet, so the first save has to create it.
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "agent.json");
        var store = new AgentConfigStore(path);
        Assert.Equal("pending", (await store.LoadAsync()).EnrollmentStatus);

        await store.SaveAsync(new AgentConfig { ApiBase = "https://rackapp.example", DeviceId = "DEV-1", EnrollmentStatus = "enrolled", EnrollmentToken = "secret-token" });
        // A second save checks that an existing file is replaced and that no .tmp file is left
        // behind.
        await store.SaveAsync(new AgentConfig { ApiBase = "https://rackapp.example", DeviceId = "DEV-2", EnrollmentStatus = "enrolled", EnrollmentToken = "secret-token" });

        Assert.DoesNotContain("secret-token", File.ReadAllText(path));
        Assert.False(File.Exists(path + ".tmp"));
        var loaded = await store.LoadAsync();
        Assert.Equal(("https://rackapp.example", "DEV-2", null), (loaded.ApiBase, loaded.DeviceId, loaded.EnrollmentToken));
        Assert.True(loaded.IsEnrolled);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Theory]
    [InlineData("enrolled", null, false)]
    [InlineData("pending", "DEV-1", false)]
    [InlineData("enrolled", "DEV-1", true)]
    public void IsEnrolledNeedsTheStatusAndADeviceId(string status, string? deviceId, bool enrolled) =>
        Assert.Equal(enrolled, new AgentConfig { EnrollmentStatus = status, DeviceId = deviceId }.IsEnrolled);
}
