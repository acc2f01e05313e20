using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanrelin.RemoteAgent.Core;

public enum IpcMessageType
{
    StatusRequest, StatusResponse, AccessRequest, AccessDecision, SessionStarted, SessionEnded, SessionTransport, SessionTransportStop,
    SessionTransportStarted, SessionTransportFailed, SessionTransportEnded, SessionActivity, StopSession, EnrollmentFailed
}

public enum AgentState { Connecting, Ready, InSession, ControlEnabled, EnrollmentRequired }

/// <summary>
/// One message between the service and the tray, sent as a single line of JSON.
/// </summary>
public sealed record IpcMessage(
    [property: JsonPropertyName("type"), JsonRequired] IpcMessageType Type,
    [property: JsonPropertyName("session_id")] string? SessionId = null,
    [property: JsonPropertyName("state")] AgentState? State = null,
    [property: JsonPropertyName("message")] string? Message = null,
    [property: JsonPropertyName("technician_name")] string? TechnicianName = null,
    [property: JsonPropertyName("device_id")] string? DeviceId = null,
    [property: JsonPropertyName("requested_controls")] RequestedControls? RequestedControls = null,
    [property: JsonPropertyName("session")] PendingSession? Session = null,
    [property: JsonPropertyName("controls_approved")] bool? ControlsApproved = null)
{
    public string Serialize() => JsonSerializer.Serialize(this, JsonDefaults.Options);

    /// <summary>
    /// Null for a line that is not a message.
    /// </summary>
    public static IpcMessage? Deserialize(string line)
    {
        try { return JsonSerializer.Deserialize<IpcMessage>(line, JsonDefaults.Options); }
        catch (JsonException) { return null; }
    }
}

public static class JsonDefaults
{
    /// <summary>
    /// Names come from each JsonPropertyName; enums travel as their names and nulls are left out.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };
}
