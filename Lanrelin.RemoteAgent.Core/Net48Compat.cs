// Built for net48 only: the few .NET APIs that Core's sources use and .NET Framework lacks.
using System.IO.Pipes;

namespace Lanrelin.RemoteAgent.Core;

internal static class NamedPipeServerStreamAcl
{
    public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances, PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity pipeSecurity) =>
        new(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize, pipeSecurity);
}

internal static class StreamWriterCompat
{
    public static ValueTask DisposeAsync(this StreamWriter writer) { writer.Dispose(); return default; }
}

/// <summary>
/// Stands in for System.IO.File inside Core so that `await using` works on its streams.
/// </summary>
internal static class File
{
    public static bool Exists(string path) => System.IO.File.Exists(path);
    public static AsyncDisposableFileStream OpenRead(string path) => new(path, FileMode.Open, FileAccess.Read);
    public static AsyncDisposableFileStream Create(string path) => new(path, FileMode.Create, FileAccess.ReadWrite);
    public static void Move(string source, string destination, bool overwrite)
    {
        if (overwrite && System.IO.File.Exists(destination)) System.IO.File.Replace(source, destination, null);
        else System.IO.File.Move(source, destination);
    }
}

internal sealed class AsyncDisposableFileStream(string path, FileMode mode, FileAccess access) : FileStream(path, mode, access), IAsyncDisposable
{
    public ValueTask DisposeAsync() { Dispose(); return default; }
}
