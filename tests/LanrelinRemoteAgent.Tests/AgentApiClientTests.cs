/*
 * Unit tests of AgentApiClient that replace the HTTP layer with a scripted handler. Each test
 * fixes the server's replies in order, then checks the requests the client sent and the ApiResult
 * it returned. Together they cover the enroll URL without credentials, the bearer and X-Agent-Id
 * headers, the Unauthorized event without a retry, one retry after a 503, the rule against plain
 * HTTP and the cap on uploaded log entries.
 */
using System.Net;
using System.Text;
using Lanrelin.RemoteAgent.Core;

public class AgentApiClientTests
{
    /// <summary>
    /// Takes the server's place: answers with the given responses in turn and keeps each request.
    /// </summary>
    private sealed class FakeServer(params HttpResponseMessage[] responses) : HttpMessageHandler
    {
        /// <summary>
        /// Holds each request with its body read as text, in send order. Its count also picks the
        /// next scripted reply.
        /// </summary>
        public readonly List<(HttpRequestMessage Request, string Body)> Requests = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Content! assumes every request carries a body, so a request without one would throw
            // here.
            Requests.Add((request, await request.Content!.ReadAsStringAsync(ct)));
            // A request beyond the scripted replies throws IndexOutOfRangeException, so an
            // unexpected retry fails the test.
            return responses[Requests.Count - 1];
        }
    }

    private static HttpResponseMessage Reply(int status, string json = "{}") => new((HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    /// <summary>
    /// The base URI has a path. The enroll test expects the API path to be appended after /base
    /// rather than replace it.
    /// </summary>
    private static AgentApiClient Client(FakeServer server) => new(new HttpClient(server), new Uri("https://rackapp.example/base")) { Credentials = new("agent-1", "secret-1") };

    [Fact]
    public async Task EnrollPostsWithoutCredentialsAndReadsTheAgent()
    {
        var server = new FakeServer(Reply(200, """{"status":"enrolled","agent_id":"agent-1","agent_secret":"s","device_id":"DEV-1","project_id":"p","install_mode":"attended"}"""));
        var result = await Client(server).EnrollAsync(new EnrollRequest("tok", "host", "sn", "Windows", "10", "1.0.0", "guid", "user", ["10.0.0.5"], "make", "model"), default);

        Assert.Equal(("agent-1", "DEV-1", 200), (result.Value!.AgentId, result.Value.DeviceId, result.StatusCode));
        var (request, body) = Assert.Single(server.Requests);
        Assert.Equal("https://rackapp.example/base/api/remote/agent/enroll", request.RequestUri!.ToString());
        // Enrollment must carry neither header, even though this client already holds credentials.
        Assert.Null(request.Headers.Authorization);
        Assert.False(request.Headers.Contains("X-Agent-Id"));
        Assert.Contains("\"token\":\"tok\"", body);
    }

    [Fact]
    public async Task AuthenticatedCallsSendTheAgentsCredentialsOrFailAtOnceWithout()
    {
        var server = new FakeServer(Reply(200, """{"session":null}"""));
        var client = Client(server);
        Assert.Null((await client.PollAsync(default)).Error);
        var request = Assert.Single(server.Requests).Request;
        Assert.Equal("Bearer secret-1", request.Headers.Authorization!.ToString());
        Assert.Equal("agent-1", Assert.Single(request.Headers.GetValues("X-Agent-Id")));

        // Without credentials the call must fail locally: status 0, not marked unauthorized, and
        // no second request reaches the server.
        client.Credentials = null;
        var result = await client.PollAsync(default);
        Assert.Equal((0, false), (result.StatusCode, result.IsUnauthorized));
        Assert.NotNull(result.Error);
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task UnauthorizedRaisesTheEventAndIsNotRetried()
    {
        // The 200 is there only to be consumed if the client retried. A request count of 1 shows
        // that it did not.
        var server = new FakeServer(Reply(401), Reply(200));
        var client = Client(server);
        var raised = 0;
        client.Unauthorized += (_, _) => raised++;
        var result = await client.CheckinAsync(new CheckinRequest("user", [], "1.0.0", "10"), default);
        Assert.Equal((401, true, 1, 1), (result.StatusCode, result.IsUnauthorized, raised, server.Requests.Count));
    }

    [Fact]
    public async Task TransientErrorsAreRetriedAndOthersReturnTheServersMessage()
    {
        // A 503 followed by a 200: the client is expected to retry once and return the second
        // reply.
        var server = new FakeServer(Reply(503), Reply(200, """{"session_id":"s-1","status":"approved"}"""));
        var result = await Client(server).RespondToSessionAsync("s-1", true, default);
        Assert.Equal(("approved", 2), (result.Value!.Status, server.Requests.Count));

        // A 400 must not be retried, and its message field becomes Error.
        server = new FakeServer(Reply(400, """{"message":"Session is not pending."}"""), Reply(200));
        result = await Client(server).RespondToSessionAsync("s-1", true, default);
        Assert.Equal(("Session is not pending.", 400, 1), (result.Error, result.StatusCode, server.Requests.Count));
    }

    [Fact]
    public void PlainHttpIsRefusedUnlessLoopback()
    {
        Assert.Throws<ArgumentException>(() => new AgentApiClient(new HttpClient(), new Uri("http://rackapp.example")));
        _ = new AgentApiClient(new HttpClient(), new Uri("http://127.0.0.1:5080"));
    }

    [Fact]
    public async Task LogsSendAtMostFiftyEntries()
    {
        var server = new FakeServer(Reply(200, """{"status":"ok"}"""));
        var entries = Enumerable.Range(1, 60).Select(index => new AgentLogEntry(DateTimeOffset.UnixEpoch, "info", $"line {index}")).ToArray();
        await Client(server).UploadLogsAsync(entries, default);
        var body = Assert.Single(server.Requests).Body;
        Assert.Contains("\"line 50\"", body);
        Assert.DoesNotContain("\"line 51\"", body);
    }
}
