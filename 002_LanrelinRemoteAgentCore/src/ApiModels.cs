using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Lanrelin.RemoteAgent.Core;

/// <summary>
/// Request body for agent enrollment (snake_case JSON).
/// </summary>
public sealed record EnrollRequest(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("hostname")] string Hostname,
    [property: JsonPropertyName("serial_number")] string SerialNumber,
    [property: JsonPropertyName("os_name")] string OsName,
    [property: JsonPropertyName("os_version")] string OsVersion,
    [property: JsonPropertyName("agent_version")] string AgentVersion,
    [property: JsonPropertyName("machine_guid")] string MachineGuid,
    [property: JsonPropertyName("current_user")] string CurrentUser,
    [property: JsonPropertyName("lan_ips")] IReadOnlyList<string> LanIps,
    [property: JsonPropertyName("make")] string Make,
    [property: JsonPropertyName("model")] string Model
);

/// <summary>
/// Response to agent enrollment, carrying the agent's credentials.
/// </summary>
public sealed record EnrollResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("agent_id")] string AgentId,
    [property: JsonPropertyName("agent_secret")] string AgentSecret,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("project_id")] string ProjectId,
    [property: JsonPropertyName("install_mode")] string InstallMode
);

/// <summary>
/// Request body for an agent check-in (snake_case JSON).
/// </summary>
public sealed record CheckinRequest(
    [property: JsonPropertyName("current_user")] string CurrentUser,
    [property: JsonPropertyName("lan_ips")] IReadOnlyList<string> LanIps,
    [property: JsonPropertyName("agent_version")] string AgentVersion,
    [property: JsonPropertyName("os_version")] string OsVersion
);

/// <summary>
/// A pending remote-access session.
/// </summary>
public sealed record PendingSession(
    [property: JsonPropertyName("session_id")] string SessionId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("access_mode")] string AccessMode,
    [property: JsonPropertyName("requested_controls")] RequestedControls RequestedControls,
    [property: JsonPropertyName("technician_name")] string TechnicianName,
    [property: JsonPropertyName("relay_url")] string RelayUrl,
    [property: JsonPropertyName("session_timeout_minutes")] int SessionTimeoutMinutes,
    [property: JsonPropertyName("idle_timeout_minutes")] int IdleTimeoutMinutes
);
