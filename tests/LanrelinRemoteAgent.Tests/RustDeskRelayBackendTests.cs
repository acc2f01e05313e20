/*
 * Tests RustDeskRelayBackend with a TCP listener in place of the local RustDesk port and an
 * HttpListener acting as the WebSocket relay. The backend is expected to join the relay with the
 * session id in the query and copy bytes both ways. LastRemoteInputAt must change only on traffic
 * from the relay to the desktop. When the relay closes, the backend must close the desktop side
 * and raise Ended once. StartAsync must return false when nothing listens on the RustDesk port.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Lanrelin.RemoteAgent.Core;

public class RustDeskRelayBackendTests
{
    /// <summary>
    /// Its relay address is empty; each test passes the relay address to StartAsync separately.
    /// </summary>
    private static readonly PendingSession Session = new("s-1", "approved", "attended", new(false, false, false, false), "Ada", "", 60, 15);

    [Fact]
    public async Task CarriesBytesBothWaysUntilTheRelayCloses()
    {
        var rustDesk = new TcpListener(IPAddress.Loopback, 0);
        rustDesk.Start();
        var relayPort = FreePort();
        using var relay = new HttpListener();
        relay.Prefixes.Add($"http://127.0.0.1:{relayPort}/");
        relay.Start();
        var backend = new RustDeskRelayBackend(((IPEndPoint)rustDesk.LocalEndpoint).Port);
        var ended = new List<BackendEndedEventArgs>();
        backend.Ended += (_, e) => ended.Add(e);

        // Not awaited yet, because the start can only finish after the listener below accepts the
        // WebSocket.
        var started = backend.StartAsync(Session, $"ws://127.0.0.1:{relayPort}/relay", CancellationToken.None);
        var context = await relay.GetContextAsync();
        Assert.Equal("s-1", context.Request.QueryString["session_id"]);
        var technician = (await context.AcceptWebSocketAsync(null)).WebSocket;
        Assert.True(await started);
        using var desktop = await rustDesk.AcceptTcpClientAsync();

        await desktop.GetStream().WriteAsync("screen"u8.ToArray());
        var buffer = new byte[64];
        var received = await technician.ReceiveAsync(buffer, CancellationToken.None);
        Assert.Equal("screen", System.Text.Encoding.UTF8.GetString(buffer, 0, received.Count));

        Assert.Equal(default, backend.LastRemoteInputAt);
        await technician.SendAsync("click"u8.ToArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
        var count = await desktop.GetStream().ReadAsync(buffer);
        Assert.Equal("click", System.Text.Encoding.UTF8.GetString(buffer, 0, count));
        Assert.True(backend.LastRemoteInputAt > DateTimeOffset.UtcNow.AddMinutes(-1));

        await technician.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
        // A zero-byte read means the backend closed the desktop connection after the relay closed.
        Assert.Equal(0, await desktop.GetStream().ReadAsync(buffer));
        // Gives the Ended event time to be raised before it is counted.
        await Task.Delay(200);
        var end = Assert.Single(ended);
        Assert.False(end.Failed);
        Assert.Contains("relay", end.Reason);
        rustDesk.Stop();
    }

    [Fact]
    public async Task NothingOnTheRustDeskPortGivesFalse()
    {
        var backend = new RustDeskRelayBackend(FreePort());
        Assert.False(await backend.StartAsync(Session, "ws://127.0.0.1:9/relay", CancellationToken.None));
    }

    /// <summary>
    /// Binds to port 0 to get a free loopback port and releases it again. Another process could
    /// still take the port before the test uses it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
