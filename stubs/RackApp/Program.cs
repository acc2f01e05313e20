// Stand-in for the RackApp server, which is not part of this project: only what AgentApiClient
// calls, with its state in memory, and the session relay that RustDeskRelayBackend joins (the
// session id in the session_id query parameter). Usage: RackApp <port> <one-time enrollment token>.
// Console commands: queue <technician> [clipboard] [file_transfer] [admin_elevation] [record],
// send <session id> <text> (to the agent through the relay), end <session id> (ends the relay).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Lanrelin.RemoteAgent.Core;

var port = int.Parse(args[0]);
string? token = args[1];
var agents = new ConcurrentDictionary<string, string>();
var sessions = new ConcurrentDictionary<string, (PendingSession Session, string Status)>();
var relays = new ConcurrentDictionary<string, WebSocket>();
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();
app.UseWebSockets();

IResult Json(object value, int status = 200) => Results.Json(value, JsonDefaults.Options, statusCode: status);
async Task<T> Body<T>(HttpRequest request) => (await request.ReadFromJsonAsync<T>(JsonDefaults.Options))!;
IResult Pending() => Json(new PendingSessionResponse(sessions.Values.Where(s => s.Status == "pending").Select(s => s.Session).FirstOrDefault()));
IResult SetStatus(string id, string status)
{
    if (!sessions.TryGetValue(id, out var entry)) return Json(new ErrorResponse($"Unknown session {id}."), 404);
    sessions[id] = (entry.Session, status);
    Console.WriteLine($"session {id}: {status}");
    return Json(new SessionStatusResponse(id, status));
}

app.MapPost("/api/remote/agent/enroll", async (HttpRequest request) =>
{
    var enroll = await Body<EnrollRequest>(request);
    if (token is null || enroll.Token != token) return Json(new ErrorResponse("The enrollment token is not valid or was already used."), 400);
    token = null;
    var agentId = "agent-" + Guid.NewGuid().ToString("N")[..8];
    agents[agentId] = Convert.ToHexString(Guid.NewGuid().ToByteArray());
    Console.WriteLine($"enrolled {enroll.Hostname} ({enroll.OsName} {enroll.OsVersion}, user {enroll.CurrentUser}) as {agentId}");
    return Json(new EnrollResponse("enrolled", agentId, agents[agentId], "DEV-" + agents.Count.ToString("D4"), "project-1", "attended"));
});

var agent = app.MapGroup("/api/remote/agent").AddEndpointFilter(async (context, next) =>
{
    var request = context.HttpContext.Request;
    var known = agents.TryGetValue(request.Headers["X-Agent-Id"].ToString(), out var secret) && request.Headers.Authorization.ToString() == "Bearer " + secret;
    return known ? await next(context) : Results.StatusCode(401);
});
agent.MapPost("/checkin", async (HttpRequest request) =>
{
    var checkin = await Body<CheckinRequest>(request);
    Console.WriteLine($"check-in from {request.Headers["X-Agent-Id"]}: user {checkin.CurrentUser}, IPs {string.Join(" ", checkin.LanIps)}, agent {checkin.AgentVersion}, OS {checkin.OsVersion}");
    return Pending();
});
agent.MapPost("/poll", Pending);
agent.MapPost("/session-response", async (HttpRequest request) =>
{
    var response = await Body<SessionResponseRequest>(request);
    return SetStatus(response.SessionId, response.Approved ? "approved" : "denied");
});
agent.MapPost("/session-state", async (HttpRequest request) =>
{
    var state = await Body<SessionStateRequest>(request);
    Console.WriteLine($"session {state.SessionId} detail: {string.Join(", ", state.Detail.Select(pair => $"{pair.Key}={pair.Value}"))}");
    return SetStatus(state.SessionId, state.State);
});
agent.MapPost("/logs", async (HttpRequest request) =>
{
    foreach (var entry in (await Body<LogsRequest>(request)).Entries) Console.WriteLine($"log {entry.Timestamp:u} {entry.Level}: {entry.Message}");
    return Json(new StatusResponse("ok"));
});

app.Map("/relay", async (HttpContext context) =>
{
    var id = context.Request.Query["session_id"].ToString();
    if (!context.WebSockets.IsWebSocketRequest || !sessions.ContainsKey(id)) { context.Response.StatusCode = 400; return; }
    using var socket = relays[id] = await context.WebSockets.AcceptWebSocketAsync();
    Console.WriteLine($"relay {id}: agent connected");
    var buffer = new byte[16384];
    try
    {
        for (var received = await socket.ReceiveAsync(buffer, default); received.MessageType != WebSocketMessageType.Close; received = await socket.ReceiveAsync(buffer, default))
            Console.WriteLine($"relay {id} <- {Encoding.UTF8.GetString(buffer, 0, received.Count).TrimEnd()}");
    }
    catch (WebSocketException) { }
    relays.TryRemove(id, out _);
    Console.WriteLine($"relay {id}: closed");
});

_ = Task.Run(async () =>
{
    while (Console.ReadLine() is { } line)
    {
        var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words is ["queue", var technician, ..])
        {
            var id = "s-" + (sessions.Count + 1);
            var wanted = words.ElementAtOrDefault(2) ?? "";
            var controls = new RequestedControls(wanted.Contains("clipboard"), wanted.Contains("file_transfer"), wanted.Contains("admin_elevation"), wanted.Contains("record"));
            sessions[id] = (new PendingSession(id, "pending", "attended", controls, technician, $"ws://127.0.0.1:{port}/relay", 60, 15), "pending");
            Console.WriteLine($"queued {id} for {technician}");
        }
        else if (words is ["send", var sendTo, var text] && relays.TryGetValue(sendTo, out var relay)) await relay.SendAsync(Encoding.UTF8.GetBytes(text + "\n"), WebSocketMessageType.Binary, true, default);
        else if (words is ["end", var endId] && relays.TryGetValue(endId, out var ended)) await ended.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Ended by the technician", default);
        else Console.WriteLine("commands: queue <technician> [clipboard] [file_transfer] [admin_elevation] [record] | send <session id> <text> | end <session id>");
    }
});
Console.WriteLine($"RackApp stand-in on http://127.0.0.1:{port}");
app.Run();
