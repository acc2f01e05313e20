using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace Lanrelin.RemoteAgent.Core;

/// <summary>
/// AgentSecret is sent as the bearer token, and AgentId goes in the X-Agent-Id header.
/// </summary>
public sealed record AgentCredentials(string AgentId, string AgentSecret);

public sealed class BackendEndedEventArgs(string reason, bool failed) : EventArgs
{
    public string Reason { get; } = reason;
    public bool Failed { get; } = failed;
}

/// <summary>
/// Carries a session's bytes between its relay (a WebSocket, told the session id in the
/// session_id query parameter) and RustDesk's direct-access listener on this machine.
/// </summary>
public sealed class RustDeskRelayBackend(int rustDeskPort = 21118) : IAsyncDisposable
{
    private Transport? _current;
    public event EventHandler<BackendEndedEventArgs>? Ended;
    public DateTimeOffset LastRemoteInputAt { get; private set; }

    /// <summary>
    /// False when RustDesk is not listening; an error while connecting to the relay propagates.
    /// </summary>
    public async Task<bool> StartAsync(PendingSession session, string relayUrl, CancellationToken ct)
    {
        await StopAsync();
        var rustDesk = new TcpClient();
        try { await rustDesk.ConnectAsync(IPAddress.Loopback, rustDeskPort); }
        catch (SocketException) { rustDesk.Dispose(); return false; }
        var relay = new ClientWebSocket();
        try { await relay.ConnectAsync(new Uri(relayUrl + (relayUrl.Contains('?') ? "&" : "?") + "session_id=" + Uri.EscapeDataString(session.SessionId)), ct); }
        catch { relay.Dispose(); rustDesk.Dispose(); throw; }
        var transport = _current = new Transport(rustDesk, relay, new CancellationTokenSource());
        _ = RunAsync(transport);
        return true;
    }

    /// <summary>
    /// Closes both sides without raising Ended; does nothing when no transport runs.
    /// </summary>
    public Task StopAsync()
    {
        Interlocked.Exchange(ref _current, null)?.Close();
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private async Task RunAsync(Transport transport)
    {
        string reason;
        var failed = false;
        try { reason = await await Task.WhenAny(CopyToRelayAsync(transport), CopyFromRelayAsync(transport)); }
        catch (Exception exception) { reason = exception.Message; failed = true; }
        // Only the side that takes the transport out closes it; a stop has already taken it.
        if (Interlocked.CompareExchange(ref _current, null, transport) != transport) return;
        transport.Close();
        Ended?.Invoke(this, new BackendEndedEventArgs(reason, failed));
    }

    private static async Task<string> CopyToRelayAsync(Transport transport)
    {
        var buffer = new byte[16384];
        var stream = transport.RustDesk.GetStream();
        while (true)
        {
            var count = await stream.ReadAsync(buffer, 0, buffer.Length, transport.Stop.Token);
            if (count == 0) return "RustDesk closed the connection.";
            await transport.Relay.SendAsync(new ArraySegment<byte>(buffer, 0, count), WebSocketMessageType.Binary, true, transport.Stop.Token);
        }
    }

    private async Task<string> CopyFromRelayAsync(Transport transport)
    {
        var buffer = new byte[16384];
        var stream = transport.RustDesk.GetStream();
        while (true)
        {
            var received = await transport.Relay.ReceiveAsync(new ArraySegment<byte>(buffer), transport.Stop.Token);
            if (received.MessageType == WebSocketMessageType.Close) return "The relay closed the connection.";
            LastRemoteInputAt = DateTimeOffset.UtcNow;
            await stream.WriteAsync(buffer, 0, received.Count, transport.Stop.Token);
        }
    }

    private sealed record Transport(TcpClient RustDesk, ClientWebSocket Relay, CancellationTokenSource Stop)
    {
        public void Close() { Stop.Cancel(); Relay.Dispose(); RustDesk.Dispose(); }
    }
}
