/*
 * Sends the agent's calls to the remote API: enrollment, check-in, polling, session replies,
 * session state and log upload. Each public method builds its body and hands it to SendAsync. For
 * authenticated calls, SendAsync adds the bearer secret and the X-Agent-Id header. It retries
 * transient failures with exponential backoff and turns HTTP outcomes into an ApiResult; caller
 * cancellation still throws. Credentials must be set before any call except EnrollAsync. A 401
 * raises Unauthorized and ends the call without retrying.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Lanrelin.RemoteAgent.Core;

public sealed class AgentApiClient : IAgentApiClient
{
    /// <summary>
    /// The constructor overwrites BaseAddress and Timeout on this client, and HttpClient refuses
    /// those changes once it has sent a request, so pass in one that has not been used yet.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Counts every try, including the first, and is never below 1.
    /// </summary>
    private readonly int _maxAttempts;
    /// <summary>
    /// Read again on each attempt, so replacing it affects the next attempt.
    /// </summary>
    public AgentCredentials? Credentials { get; set; }
    public event EventHandler? Unauthorized;

    public AgentApiClient(HttpClient http, Uri apiBase, int maxAttempts = 4)
    {
        // Plain HTTP is accepted only for loopback hosts or host.docker.internal.
        if (apiBase.Scheme != Uri.UriSchemeHttps && !IsDevelopmentHost(apiBase)) throw new ArgumentException("API_BASE must use HTTPS (HTTP is permitted only for localhost development).", nameof(apiBase));
        _http = http;
        _http.BaseAddress = new Uri(apiBase.ToString().TrimEnd('/') + "/");
        _http.Timeout = TimeSpan.FromSeconds(30);
        _maxAttempts = Math.Max(1, maxAttempts);
    }

    public Task<ApiResult<EnrollResponse>> EnrollAsync(EnrollRequest request, CancellationToken ct) => SendAsync<EnrollRequest, EnrollResponse>(HttpMethod.Post, "api/remote/agent/enroll", request, authenticate: false, ct);
    public Task<ApiResult<PendingSessionResponse>> CheckinAsync(CheckinRequest request, CancellationToken ct) => SendAsync<CheckinRequest, PendingSessionResponse>(HttpMethod.Post, "api/remote/agent/checkin", request, authenticate: true, ct);
    /// <summary>
    /// Sends the empty JSON object {} as its body.
    /// </summary>
    public Task<ApiResult<PendingSessionResponse>> PollAsync(CancellationToken ct) => SendAsync<object, PendingSessionResponse>(HttpMethod.Post, "api/remote/agent/poll", new { }, authenticate: true, ct);
    public Task<ApiResult<SessionStatusResponse>> RespondToSessionAsync(string sessionId, bool approved, CancellationToken ct) => SendAsync<SessionResponseRequest, SessionStatusResponse>(HttpMethod.Post, "api/remote/agent/session-response", new SessionResponseRequest(sessionId, approved), authenticate: true, ct);
    /// <summary>
    /// A null detail is sent as an empty object rather than null.
    /// </summary>
    public Task<ApiResult<SessionStatusResponse>> SetSessionStateAsync(string sessionId, string state, IReadOnlyDictionary<string, object?>? detail, CancellationToken ct) => SendAsync<SessionStateRequest, SessionStatusResponse>(HttpMethod.Post, "api/remote/agent/session-state", new SessionStateRequest(sessionId, state, detail ?? new Dictionary<string, object?>()), authenticate: true, ct);
    /// <summary>
    /// Entries beyond the first 50 are not sent by this call.
    /// </summary>
    public Task<ApiResult<StatusResponse>> UploadLogsAsync(IReadOnlyList<AgentLogEntry> entries, CancellationToken ct) => SendAsync<LogsRequest, StatusResponse>(HttpMethod.Post, "api/remote/agent/logs", new LogsRequest(entries.Take(50).ToArray()), authenticate: true, ct);

    private async Task<ApiResult<TResponse>> SendAsync<TRequest, TResponse>(HttpMethod method, string path, TRequest body, bool authenticate, CancellationToken ct)
    {
        for (var attempt = 1; attempt <= _maxAttempts; attempt++)
        {
            // A fresh message is built on each attempt because HttpClient will not send the same
            // request message twice.
            using var request = new HttpRequestMessage(method, path) { Content = JsonContent.Create(body, options: JsonDefaults.Options) };
            if (authenticate)
            {
                // Returns status 0 without touching the network.
                if (Credentials is null) return new(default, 0, "Agent credentials are unavailable.", false);
                request.Headers.Authorization = new("Bearer", Credentials.AgentSecret);
                request.Headers.Add("X-Agent-Id", Credentials.AgentId);
            }

            try
            {
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                var statusCode = (int)response.StatusCode;
                // Ends at once with the last flag set to true; that flag is set true only here.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { Unauthorized?.Invoke(this, EventArgs.Empty); return new(default, statusCode, "Agent authorization was rejected.", true); }
                // A body of JSON null becomes an error result that still carries the success
                // status code.
                if (response.IsSuccessStatusCode) { var parsed = await response.Content.ReadFromJsonAsync<TResponse>(JsonDefaults.Options, ct); return parsed is null ? new(default, statusCode, "The server returned an empty response.", false) : new(parsed, statusCode, null, false); }
                var error = await ReadErrorAsync(response, ct);
                // A non-transient status returns at once; a transient one falls through to the
                // delay unless this was the last attempt.
                if (!IsTransient(response.StatusCode) || attempt == _maxAttempts) return new(default, statusCode, error, false);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
            {
                // Network failures and HttpClient timeouts (a TaskCanceledException while ct is
                // not cancelled) are retried. Caller cancellation is not caught here.
                if (attempt == _maxAttempts) return new(default, 0, exception.Message, false);
            }
            await Task.Delay(Backoff(attempt), ct);
        }
        return new(default, 0, "Request failed.", false);
    }

    /// <summary>
    /// Uses the Message field of a JSON error body when present. Otherwise it uses the raw text,
    /// for example an HTML error page.
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var text = await response.Content.ReadAsStringAsync(ct);
        try { return JsonSerializer.Deserialize<ErrorResponse>(text, JsonDefaults.Options)?.Message ?? text; }
        catch (JsonException) { return text; }
    }
    /// <summary>
    /// Treats 408, 429 and every 5xx status as transient; others, such as 400 or 404, fail at once.
    /// </summary>
    private static bool IsTransient(System.Net.HttpStatusCode code) => code is System.Net.HttpStatusCode.RequestTimeout or (System.Net.HttpStatusCode)429 || (int)code >= 500;
    /// <summary>
    /// Gives 500, 1000, 2000, 4000 ms for attempts 1 to 4, then a cap of 8000 ms, plus 0 to 249 ms
    /// of jitter.
    /// </summary>
    private static TimeSpan Backoff(int attempt) => TimeSpan.FromMilliseconds(Math.Min(8000, 500 * Math.Pow(2, attempt - 1)) + Random.Shared.Next(0, 250));
    /// <summary>
    /// IsLoopback covers localhost, 127.x.x.x and ::1.
    /// </summary>
    private static bool IsDevelopmentHost(Uri uri) => uri.IsLoopback || uri.Host.Equals("host.docker.internal", StringComparison.OrdinalIgnoreCase);
}
