// Example for the Core library: enrolls with a RackApp server, saves agent.json, checks in, polls,
// answers a pending session and uploads a log entry. Usage: CoreExample <api base> <token> <agent.json path>
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Lanrelin.RemoteAgent.Core;

// Too few arguments throw IndexOutOfRangeException here, before any call is made.
var client = new AgentApiClient(new HttpClient(), new Uri(args[0]));
var store = new AgentConfigStore(args[2]);
// The loaded config supplies AgentVersion for enrollment and check-in. The store tests show that a
// missing file loads as a pending config.
var config = await store.LoadAsync();
// Collects every IPv4 unicast address of every adapter as a dotted string.
var lanIps = NetworkInterface.GetAllNetworkInterfaces().SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
    .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork).Select(address => address.Address.ToString()).ToArray();
var os = Environment.OSVersion;

var enroll = await client.EnrollAsync(new EnrollRequest(args[1], Environment.MachineName, "unknown", os.Platform.ToString(), os.VersionString, config.AgentVersion, "unknown", Environment.UserName, lanIps, "unknown", "unknown"), default);
Print("enroll", enroll);
// Exits with code 1 when enrollment gave no value; Print has already shown the error.
if (enroll.Value is not { } enrolled) return 1;
config.ApiBase = args[0];
config.DeviceId = enrolled.DeviceId;
config.ProjectId = enrolled.ProjectId;
config.InstallMode = enrolled.InstallMode;
config.EnrollmentStatus = enrolled.Status;
await store.SaveAsync(config);
// Reloading checks that the saved file reads back as enrolled, which needs both the enrolled
// status and a device id.
Console.WriteLine($"saved {args[2]}; enrolled: {(await store.LoadAsync()).IsEnrolled}");

// Credentials are set only after enrollment, because the client refuses authenticated calls
// without them.
client.Credentials = new AgentCredentials(enrolled.AgentId, enrolled.AgentSecret);
Print("check-in", await client.CheckinAsync(new CheckinRequest(Environment.UserName, lanIps, config.AgentVersion, os.VersionString), default));
var poll = await client.PollAsync(default);
Print("poll", poll);
// Only a session that the poll returned is approved and then marked active with the technician's
// name.
if (poll.Value?.Session is { } session)
{
    Print("session response", await client.RespondToSessionAsync(session.SessionId, true, default));
    Print("session state", await client.SetSessionStateAsync(session.SessionId, "active", new Dictionary<string, object?> { ["technician"] = session.TechnicianName }, default));
}
Print("logs", await client.UploadLogsAsync([new AgentLogEntry(DateTimeOffset.UtcNow, "info", "Core example finished.")], default));
return 0;

// Prints the status and the value as JSON with the shared options, or the status and the error. A
// status of 0 means no response arrived.
static void Print<T>(string call, ApiResult<T> result) =>
    Console.WriteLine(result.Error is null ? $"{call}: {result.StatusCode} {JsonSerializer.Serialize(result.Value, JsonDefaults.Options)}" : $"{call}: failed ({result.StatusCode}) {result.Error}");
