/*
 * Holds the agent's settings, stored as JSON with snake_case names. EnrollmentToken is marked
 * JsonIgnore, so it is never written to or read from the JSON file.
 */
using System.Text.Json.Serialization;

namespace Lanrelin.RemoteAgent.Core;

public sealed class AgentConfig
{
    [JsonPropertyName("api_base")] public string ApiBase { get; set; } = string.Empty;
    [JsonPropertyName("relay_url")] public string? RelayUrl { get; set; }
    [JsonIgnore] public string? EnrollmentToken { get; set; }
    [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
    [JsonPropertyName("project_id")] public string? ProjectId { get; set; }
    [JsonPropertyName("install_mode")] public string InstallMode { get; set; } = "attended";
    [JsonPropertyName("enrollment_status")] public string EnrollmentStatus { get; set; } = "pending";
    [JsonPropertyName("agent_version")] public string AgentVersion { get; set; } = "1.0.0";
    [JsonPropertyName("last_successful_checkin")] public DateTimeOffset? LastSuccessfulCheckin { get; set; }
    /// <summary>
    /// Requires the exact, case-sensitive status "enrolled" and a DeviceId that is not blank. A
    /// status of "Enrolled" yields false.
    /// </summary>
    [JsonIgnore] public bool IsEnrolled => EnrollmentStatus == "enrolled" && !string.IsNullOrWhiteSpace(DeviceId);
}
