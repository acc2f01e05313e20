/*
 * Links the agent and local processes over the named pipe LanrelinRemoteAgent, using one
 * serialized IpcMessage per line. The server accepts clients in a loop and tracks each connected
 * pipe. It reads each pipe on its own background task, raising MessageReceived, and BroadcastAsync
 * writes one line to every tracked pipe. The client connects, reads on a background task and
 * forgets its pipe when the server leaves, so IsConnected turns false. The pipe's ACL grants
 * SYSTEM full control and authenticated users read/write, with no inherited entries.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace Lanrelin.RemoteAgent.Core;

/// <summary>Named-pipe server. Requires authenticated local users to connect.</summary>
public sealed class AgentIpcServer : IAsyncDisposable
{
    /// <summary>
    /// A pipe is added once connected and removed when its read loop ends or a write to it fails.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, NamedPipeServerStream> _clients = new();
    /// <summary>
    /// Lets DisposeAsync stop the loops regardless of the caller's token.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    public event EventHandler<IpcMessage>? MessageReceived;

    public Task RunAsync(CancellationToken ct) => AcceptLoopAsync(CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token).Token);
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A new server instance is made for each client, so several clients can be connected
            // at once while the next instance waits.
            var pipe = NamedPipeServerStreamAcl.Create("LanrelinRemoteAgent", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 65536, 65536, PipeSecurityFactory.CreateAuthenticatedUsersReadWrite());
            try
            {
                await pipe.WaitForConnectionAsync(ct);
                var id = Guid.NewGuid();
                _clients[id] = pipe;
                // Not awaited, so the loop can create the next instance immediately.
                _ = ReadClientAsync(id, pipe, ct);
            }
            catch
            {
                await pipe.DisposeAsync();
                // On cancellation the unconnected pipe is disposed and the loop ends quietly; any
                // other error ends RunAsync with that exception.
                if (!ct.IsCancellationRequested) throw;
            }
        }
    }
    private async Task ReadClientAsync(Guid id, NamedPipeServerStream pipe, CancellationToken ct)
    {
        try
        {
            // leaveOpen, because the finally block disposes the pipe itself.
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
            while (pipe.IsConnected && !ct.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(ct);
                if (line is null) break;
                var message = IpcMessage.Deserialize(line);
                // Lines that deserialize to null are skipped. Handlers run on this read loop, so a
                // slow handler delays that client's next line.
                if (message is not null) MessageReceived?.Invoke(this, message);
            }
        }
        catch (IOException) { }
        finally { _clients.TryRemove(id, out _); await pipe.DisposeAsync(); }
    }
    public async Task BroadcastAsync(IpcMessage message, CancellationToken ct = default)
    {
        // Each message is ended with a newline to match ReadLineAsync on the reading side.
        var bytes = Encoding.UTF8.GetBytes(message.Serialize() + Environment.NewLine);
        // Iterates over a snapshot, so clients added or removed meanwhile do not disturb the loop;
        // a failed write drops only that client.
        foreach (var pair in _clients.ToArray())
        {
            try { await pair.Value.WriteAsync(bytes, ct); await pair.Value.FlushAsync(ct); }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException) { _clients.TryRemove(pair.Key, out _); await pair.Value.DisposeAsync(); }
        }
    }
    public async ValueTask DisposeAsync()
    {
        // Cancels the accept loop and, through the linked token, every read loop.
        _stop.Cancel();
        foreach (var client in _clients.Values) await client.DisposeAsync();
        _stop.Dispose();
    }
}

/// <summary>Named-pipe client that connects to the agent's IPC server.</summary>
public sealed class AgentIpcClient : IAsyncDisposable
{
    /// <summary>
    /// Both fields stay null until ConnectAsync runs, and become null again after the read loop
    /// sees the server leave.
    /// </summary>
    private NamedPipeClientStream? _pipe;
    private StreamWriter? _writer;
    public event EventHandler<IpcMessage>? MessageReceived;
    public bool IsConnected => _pipe?.IsConnected == true;

    public async Task ConnectAsync(CancellationToken ct)
    {
        _pipe = new NamedPipeClientStream(".", "LanrelinRemoteAgent", PipeDirection.InOut, PipeOptions.Asynchronous);
        // Waits up to 5000 ms; if no server appears, TimeoutException is thrown.
        await _pipe.ConnectAsync(5000, ct);
        // AutoFlush sends each line immediately instead of holding it in the buffer.
        _writer = new StreamWriter(_pipe, Encoding.UTF8, 4096, leaveOpen: true) { AutoFlush = true };
        // The loop receives this exact stream, so an old loop cannot clear a pipe from a later
        // reconnect.
        _ = ReadLoopAsync(_pipe, ct);
    }
    private async Task ReadLoopAsync(Stream stream, CancellationToken ct)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(ct);
                if (line is null) break;
                var message = IpcMessage.Deserialize(line);
                if (message is not null) MessageReceived?.Invoke(this, message);
            }
        }
        catch (IOException) { }
        // The service went away: forgetting its pipe makes IsConnected false, which the end of the
        // stream alone does not do on every platform, so the tray's connect loop reconnects.
        if (_pipe == stream) { _pipe = null; _writer = null; }
        stream.Dispose();
    }
    /// <summary>
    /// When not connected, this returns a faulted task instead of throwing synchronously.
    /// </summary>
    public Task SendAsync(IpcMessage message) => _writer?.WriteLineAsync(message.Serialize()) ?? Task.FromException(new InvalidOperationException("IPC is not connected."));
    public async ValueTask DisposeAsync()
    {
        // The writer is disposed first because it flushes into the pipe.
        if (_writer is not null) await _writer.DisposeAsync();
        if (_pipe is not null) await _pipe.DisposeAsync();
    }
}

internal static class PipeSecurityFactory
{
    public static PipeSecurity CreateAuthenticatedUsersReadWrite()
    {
        var security = new PipeSecurity();
        // Protecting the ACL drops inherited entries, so only the two rules below grant access.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return security;
    }
}
