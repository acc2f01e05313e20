/*
 * Declares the agent's calls to the server: enrollment, then authenticated check-in, polling,
 * session replies and state, and log upload. Each call returns an ApiResult whose Value,
 * StatusCode, Error and IsUnauthorized describe the outcome.
 */
namespace Lanrelin.RemoteAgent.Core;

/// <summary>
/// Value is set on success. StatusCode is 0 when no response arrived; IsUnauthorized marks a 401.
/// </summary>
public sealed record ApiResult<T>(T? Value, int StatusCode, string? Error, bool IsUnauthorized);

public interface IAgentApiClient
{
    /// <summary>
    /// AgentApiClientTests expect every call but EnrollAsync to fail at once, with StatusCode 0,
    /// while this is null.
    /// </summary>
    AgentCredentials? Credentials { get; set; }
    /// <summary>
    /// The tests expect this to be raised on a 401 and the call not to be retried.
    /// </summary>
    event EventHandler? Unauthorized;
    Task<ApiResult<EnrollResponse>> EnrollAsync(EnrollRequest request, CancellationToken ct);
    Task<ApiResult<PendingSessionResponse>> CheckinAsync(CheckinRequest request, CancellationToken ct);
    Task<ApiResult<PendingSessionResponse>> PollAsync(CancellationToken ct);
    Task<ApiResult<SessionStatusResponse>> RespondToSessionAsync(string sessionId, bool approved, CancellationToken ct);
    Task<ApiResult<SessionStatusResponse>> SetSessionStateAsync(string sessionId, string state, IReadOnlyDictionary<string, object?>? detail, CancellationToken ct);
    Task<ApiResult<StatusResponse>> UploadLogsAsync(IReadOnlyList<AgentLogEntry> entries, CancellationToken ct);
}
