// Stand-in for libomtnet, the managed Open Media Transport library (and its native VMX codec):
// only the members the bridge calls, over loopback TCP in a plain wire format of its own. A client
// sends one line, "LIST" or "RECV <source name>". LIST is answered with the source names, one a
// line. RECV is answered with frames, each eight little-endian int32s (type, width, height, stride,
// channels, sample rate, samples per channel, data length) then the data: BGRA video, planar float audio.
// No DNS-SD: sources are asked of the server named by the setting "DiscoveryServer" (omt://host:port).
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace libomtnet;

[Flags]
public enum OMTFrameType { None = 0, Video = 1, Audio = 2 }

public enum OMTPreferredVideoFormat { BGRA }

public enum OMTReceiveFlags { None }

public struct OMTMediaFrame
{
    public OMTFrameType Type;
    public int Width, Height, Stride, Channels, SampleRate, SamplesPerChannel, DataLength, CompressedLength;
    public IntPtr Data;
}

public sealed class OMTSettings
{
    private static readonly OMTSettings _instance = new();
    private readonly ConcurrentDictionary<string, string> _values = new();

    public static OMTSettings GetInstance() => _instance;
    public void SetString(string name, string value) => _values[name] = value;
    public string? GetString(string name) => _values.TryGetValue(name, out var v) ? v : null;

    // Discovery queries get a receiver's time too: one slow answer would mark every source lost.
    internal const int ServerTimeoutMs = 2000;

    internal static TcpClient? ConnectToServer()
    {
        if (!Uri.TryCreate(_instance.GetString("DiscoveryServer"), UriKind.Absolute, out var url)) return null;
        var client = new TcpClient();
        try
        {
            if (client.ConnectAsync(url.Host, url.Port).Wait(ServerTimeoutMs)) return client;
        }
        catch (Exception) { }
        client.Dispose();
        return null;
    }
}

public sealed class OMTDiscovery
{
    private static readonly OMTDiscovery _instance = new();

    public static OMTDiscovery GetInstance() => _instance;

    public string[] GetAddresses()
    {
        using var client = OMTSettings.ConnectToServer();
        if (client == null) return [];
        try
        {
            client.ReceiveTimeout = OMTSettings.ServerTimeoutMs;
            var stream = client.GetStream();
            stream.Write("LIST\n"u8);
            return new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }
        catch (IOException) { return []; }
    }
}

public sealed class OMTReceive : IDisposable
{
    private const int MaxQueuedFrames = 30;
    private readonly CancellationTokenSource _cts = new();
    private readonly Dictionary<OMTFrameType, BlockingCollection<(OMTMediaFrame Frame, byte[] Data)>> _queues = new()
    {
        [OMTFrameType.Video] = new(), [OMTFrameType.Audio] = new(),
    };
    private readonly Dictionary<OMTFrameType, GCHandle> _pinned = new();
    private int _disposed;

    public OMTReceive(string address, OMTFrameType frameTypes, OMTPreferredVideoFormat format, OMTReceiveFlags flags) =>
        Task.Run(() => ReadFrames(address, frameTypes));

    /// <summary>Waits up to timeoutMs for the next frame of that type. Its Data stays valid until
    /// the next Receive of that type or Dispose.</summary>
    public bool Receive(OMTFrameType frameType, int timeoutMs, ref OMTMediaFrame frame)
    {
        if (!_queues.TryGetValue(frameType, out var queue) || !queue.TryTake(out var next, timeoutMs)) return false;
        lock (_pinned)
        {
            if (_disposed != 0) return false;
            Unpin(frameType);
            var handle = GCHandle.Alloc(next.Data, GCHandleType.Pinned);
            _pinned[frameType] = handle;
            frame = next.Frame;
            frame.Data = handle.AddrOfPinnedObject();
            return true;
        }
    }

    private void ReadFrames(string address, OMTFrameType frameTypes)
    {
        using var client = OMTSettings.ConnectToServer();
        if (client == null) return;
        using var registration = _cts.Token.Register(client.Dispose);
        try
        {
            var stream = client.GetStream();
            stream.Write(Encoding.UTF8.GetBytes($"RECV {address}\n"));
            var reader = new BinaryReader(stream);
            while (!_cts.IsCancellationRequested)
            {
                var frame = new OMTMediaFrame
                {
                    Type = (OMTFrameType)reader.ReadInt32(), Width = reader.ReadInt32(), Height = reader.ReadInt32(),
                    Stride = reader.ReadInt32(), Channels = reader.ReadInt32(), SampleRate = reader.ReadInt32(),
                    SamplesPerChannel = reader.ReadInt32(), DataLength = reader.ReadInt32(),
                };
                var data = reader.ReadBytes(frame.DataLength);
                if (!frameTypes.HasFlag(frame.Type) || !_queues.TryGetValue(frame.Type, out var queue)) continue;
                // A receiver that falls behind loses the oldest frames, not the newest.
                while (queue.Count >= MaxQueuedFrames) queue.TryTake(out _);
                queue.Add((frame, data));
            }
        }
        catch (Exception) { } // the sender went away or the receiver was disposed
    }

    private void Unpin(OMTFrameType frameType)
    {
        if (_pinned.Remove(frameType, out var handle)) handle.Free();
    }

    public void Dispose()
    {
        lock (_pinned)
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _cts.Cancel();
            Unpin(OMTFrameType.Video);
            Unpin(OMTFrameType.Audio);
        }
    }
}
