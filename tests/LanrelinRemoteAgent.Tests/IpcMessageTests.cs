/*
 * Covers the line protocol between the service and the tray. An IpcMessage with nested session
 * data must serialise to one line with no newline and read back equal, and a line that is not a
 * message reads as null. The client test uses a real named pipe to check sending, the skipping of
 * junk lines and noticing that the pipe closed. The server test checks that broadcast drops a
 * client whose pipe is already disposed.
 */
using Lanrelin.RemoteAgent.Core;

public class IpcMessageTests
{
    [Fact]
    public void MessageWithSessionSurvivesALineOfJson()
    {
        var controls = new RequestedControls(true, false, true, false);
        var session = new PendingSession("s-1", "pending", "attended", controls, "Ada", "wss://relay.example/r", 60, 15);
        var message = new IpcMessage(IpcMessageType.SessionTransport, "s-1", AgentState.InSession, RequestedControls: controls, Session: session, ControlsApproved: true);

        var line = message.Serialize();

        Assert.DoesNotContain('\n', line);
        Assert.Contains("\"type\":\"SessionTransport\"", line);
        Assert.Equal(message, IpcMessage.Deserialize(line));
    }

    /// <summary>
    /// The line with no type property fails because of JsonRequired, and Deserialize turns the
    /// resulting JsonException into null.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("{\"session_id\":\"s-1\"}")]
    public void LineThatIsNotAMessageGivesNull(string line) => Assert.Null(IpcMessage.Deserialize(line));
}

public class AgentIpcClientTests
{
    [Fact]
    public async Task ExchangesLinesWithTheServiceAndNoticesWhenItGoesAway()
    {
        // Uses the pipe name AgentIpcClient connects to, with only one instance allowed.
        var service = new System.IO.Pipes.NamedPipeServerStream("LanrelinRemoteAgent", System.IO.Pipes.PipeDirection.InOut, 1, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous);
        await using var client = new AgentIpcClient();
        var received = new TaskCompletionSource<IpcMessage>();
        client.MessageReceived += (_, message) => received.TrySetResult(message);
        // Both sides run together, since neither the wait nor the connect completes until the
        // other side is present.
        await Task.WhenAll(service.WaitForConnectionAsync(), client.ConnectAsync(CancellationToken.None));

        await client.SendAsync(new IpcMessage(IpcMessageType.StatusRequest));
        Assert.Equal("{\"type\":\"StatusRequest\"}", await new StreamReader(service).ReadLineAsync());
        // The junk line comes first. Because the handler keeps only the first message raised,
        // SessionEnded arriving shows the client skipped the bad line and kept reading.
        await service.WriteAsync(System.Text.Encoding.UTF8.GetBytes("not a message\n{\"type\":\"SessionEnded\",\"session_id\":\"s-1\"}\n"));
        Assert.Equal(new IpcMessage(IpcMessageType.SessionEnded, "s-1"), await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        service.Dispose();
        // Polls for up to five seconds for the client to notice the disposed pipe.
        for (var tries = 0; tries < 50 && client.IsConnected; tries++) await Task.Delay(100);
        Assert.False(client.IsConnected);
    }
}

public class AgentIpcServerTests
{
    [Fact]
    public async Task BroadcastDropsAClientWhosePipeItsReaderAlreadyClosed()
    {
        await using var server = new AgentIpcServer();
        // Reads the private _clients map by reflection so a stream that is already disposed can be
        // planted in it.
        var clients = (System.Collections.Concurrent.ConcurrentDictionary<Guid, System.IO.Pipes.NamedPipeServerStream>)typeof(AgentIpcServer).GetField("_clients", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(server)!;
        var closed = new System.IO.Pipes.NamedPipeServerStream("LanrelinRemoteAgentClosed", System.IO.Pipes.PipeDirection.InOut, 1, System.IO.Pipes.PipeTransmissionMode.Byte);
        closed.Dispose();
        clients[Guid.NewGuid()] = closed;

        await server.BroadcastAsync(new IpcMessage(IpcMessageType.StatusRequest));

        Assert.Empty(clients);
    }
}
