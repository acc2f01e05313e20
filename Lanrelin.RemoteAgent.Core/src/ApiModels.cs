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

/// <summary>
/// What a technician asked for beyond viewing the screen and controlling input.
/// </summary>
public sealed record RequestedControls(
    [property: JsonPropertyName("clipboard")] bool Clipboard,
    [property: JsonPropertyName("file_transfer")] bool FileTransfer,
    [property: JsonPropertyName("admin_elevation")] bool AdminElevation,
    [property: JsonPropertyName("record")] bool Record
);

/// <summary>
/// Response to a check-in or poll; Session is null when nothing is pending.
/// </summary>
public sealed record PendingSessionResponse(
    [property: JsonPropertyName("session")] PendingSession? Session
);

/// <summary>
/// The user's answer to a pending session.
/// </summary>
public sealed record SessionResponseRequest(
    [property: JsonPropertyName("session_id")] string SessionId,
    [property: JsonPropertyName("approved")] bool Approved
);

/// <summary>
/// A session's status after the server recorded a change.
/// </summary>
public sealed record SessionStatusResponse(
    [property: JsonPropertyName("session_id")] string SessionId,
    [property: JsonPropertyName("status")] string Status
);

/// <summary>
/// A session's new state with optional detail.
/// </summary>
public sealed record SessionStateRequest(
    [property: JsonPropertyName("session_id")] string SessionId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("detail")] IReadOnlyDictionary<string, object?> Detail
);

/// <summary>
/// A plain acknowledgement.
/// </summary>
public sealed record StatusResponse(
    [property: JsonPropertyName("status")] string Status
);

/// <summary>
/// Request body for a log upload.
/// </summary>
public sealed record LogsRequest(
    [property: JsonPropertyName("entries")] IReadOnlyList<AgentLogEntry> Entries
);

/// <summary>
/// One agent log line.
/// </summary>
public sealed record AgentLogEntry(
    [property: JsonPropertyName("timestamp")] DateTimeOffset Timestamp,
    [property: JsonPropertyName("level")] string Level,
    [property: JsonPropertyName("message")] string Message
);

/// <summary>
/// The server's error body; Message is its error text.
/// </summary>
public sealed record ErrorResponse(
    [property: JsonPropertyName("message")] string? Message
);
