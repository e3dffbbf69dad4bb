using System.Buffers.Binary;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace SelroTro.Setup;

/// <summary>Duplex setup transport bound to one launcher process.</summary>
internal interface IInAppUpdateTransport
{
    int PeerProcessId { get; }

    Task SendAsync(global::VisionBotStudio.Core.Updates.InAppUpdateMessage message, CancellationToken token);

    Task<global::VisionBotStudio.Core.Updates.InAppUpdateMessage> ReceiveAsync(CancellationToken token);
}

/// <summary>The running app's update pipe: length-prefixed JSON messages, one at a time each way.</summary>
internal sealed class WindowsInAppUpdateTransport : IInAppUpdateTransport, IAsyncDisposable
{
    /// <summary>
    /// The cap holds both ways. Oversized outgoing bodies throw before anything is written, and
    /// incoming lengths outside 1..4096 throw before the body buffer is allocated.
    /// </summary>
    private const int MaxMessageBytes = 4096;
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    private readonly NamedPipeClientStream _pipe;
    private readonly SemaphoreSlim _sending = new(1, 1);

    private WindowsInAppUpdateTransport(NamedPipeClientStream pipe, int peerProcessId)
    {
        _pipe = pipe;
        PeerProcessId = peerProcessId;
    }

    public int PeerProcessId { get; }

    /// <summary>
    /// After connecting, the pipe owner must equal request.OwnerSid. PeerProcessId comes from the
    /// OS, not from any message. Any failure disposes the pipe.
    /// </summary>
    internal static async Task<WindowsInAppUpdateTransport> ConnectAsync(
        global::VisionBotStudio.Core.Updates.InAppUpdateRequest request, CancellationToken token)
    {
        var pipe = new NamedPipeClientStream(".", request.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            try
            {
                await pipe.ConnectAsync(ConnectTimeout, token);
            }
            catch (TimeoutException exception)
            {
                // Maps a connect timeout to IOException, the same type thrown for other connect
                // failures below.
                throw new IOException(exception.Message, exception);
            }

            if (pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner
                || owner.Value != request.OwnerSid)
            {
                throw new InvalidDataException();
            }

            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var serverProcessId))
            {
                throw new IOException();
            }

            return new WindowsInAppUpdateTransport(pipe, (int)serverProcessId);
        }
        catch
        {
            await pipe.DisposeAsync();
            throw;
        }
    }

    public async Task SendAsync(global::VisionBotStudio.Core.Updates.InAppUpdateMessage message, CancellationToken token)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        if (body.Length > MaxMessageBytes)
        {
            throw new InvalidDataException();
        }

        // Frame is a 4-byte little-endian length followed by UTF-8 JSON, e.g. a 100-byte body
        // gives a 104-byte frame.
        var frame = new byte[sizeof(int) + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, sizeof(int));
        // Keeps concurrent sends from interleaving frames. Receives have no lock, so only one
        // reader may run at a time.
        await _sending.WaitAsync(token);
        try
        {
            await _pipe.WriteAsync(frame, token);
            await _pipe.FlushAsync(token);
        }
        finally
        {
            _sending.Release();
        }
    }

    public async Task<global::VisionBotStudio.Core.Updates.InAppUpdateMessage> ReceiveAsync(CancellationToken token)
    {
        var header = new byte[sizeof(int)];
        // ReadExactlyAsync throws if the pipe closes partway through a header or body.
        await _pipe.ReadExactlyAsync(header, token);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is <= 0 or > MaxMessageBytes)
        {
            throw new InvalidDataException();
        }

        var body = new byte[length];
        await _pipe.ReadExactlyAsync(body, token);
        return JsonSerializer.Deserialize<global::VisionBotStudio.Core.Updates.InAppUpdateMessage>(body)
            ?? throw new InvalidDataException();
    }

    public ValueTask DisposeAsync() => _pipe.DisposeAsync();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);
}
