// Stand-in for OMT sources on the network: answers the stand-in libomtnet's LIST with its sources'
// names and streams to each RECV of a source its image (a binary PPM as BGRA) and a 440 Hz tone
// (planar float, 48 kHz stereo), about 30 times a second. No DNS-SD, no VMX codec.
using System.Net;
using System.Net.Sockets;
using System.Text;
using libomtnet;

namespace OmtSender;

public sealed class Sender : IDisposable
{
    private const int SampleRate = 48000, Channels = 2, FramesPerSecond = 30;
    private readonly TcpListener _listener;
    private readonly Dictionary<string, (int Width, int Height, byte[] Bgra)> _sources;
    private readonly CancellationTokenSource _cts = new();

    /// <param name="sources">Source name to PPM image path.</param>
    public Sender(int port, IDictionary<string, string> sources)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _sources = sources.ToDictionary(s => s.Key, s => LoadPpm(s.Value));
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        new Thread(AcceptClients) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }

    private void AcceptClients()
    {
        try
        {
            while (true)
            {
                var client = _listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (SocketException) { } // stopped
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var request = new StreamReader(stream).ReadLine();
                if (request == "LIST")
                    stream.Write(Encoding.UTF8.GetBytes(string.Join("\n", _sources.Keys) + "\n"));
                else if (request?.StartsWith("RECV ") == true && _sources.TryGetValue(request[5..], out var image))
                    Stream(new BinaryWriter(stream), image);
            }
            catch (Exception) { } // the receiver went away
        }
    }

    private void Stream(BinaryWriter writer, (int Width, int Height, byte[] Bgra) image)
    {
        const int samples = SampleRate / FramesPerSecond;
        var audio = new byte[Channels * samples * 4];
        for (long t = 0; !_cts.IsCancellationRequested; t += samples)
        {
            WriteFrame(writer, OMTFrameType.Video, image.Width, image.Height, image.Width * 4, 0, 0, 0, image.Bgra);
            for (int i = 0; i < samples; i++)
            {
                float value = 0.2f * MathF.Sin(2 * MathF.PI * 440 * (t + i) / SampleRate);
                for (int c = 0; c < Channels; c++)
                    BitConverter.TryWriteBytes(audio.AsSpan((c * samples + i) * 4), value);
            }
            WriteFrame(writer, OMTFrameType.Audio, 0, 0, 0, Channels, SampleRate, samples, audio);
            writer.Flush();
            _cts.Token.WaitHandle.WaitOne(1000 / FramesPerSecond);
        }
    }

    private static void WriteFrame(BinaryWriter writer, OMTFrameType type, int width, int height, int stride,
        int channels, int sampleRate, int samplesPerChannel, byte[] data)
    {
        foreach (var value in new[] { (int)type, width, height, stride, channels, sampleRate, samplesPerChannel, data.Length })
            writer.Write(value);
        writer.Write(data);
    }

    /// <summary>Reads a binary PPM (P6, 8-bit) into BGRA.</summary>
    private static (int Width, int Height, byte[] Bgra) LoadPpm(string path)
    {
        var bytes = File.ReadAllBytes(path);
        int pos = 0;
        string NextToken()
        {
            // Skips white space and comments, which run from '#' to the end of the line.
            while (char.IsWhiteSpace((char)bytes[pos]) || bytes[pos] == '#')
                pos = bytes[pos] == '#' ? Array.IndexOf(bytes, (byte)'\n', pos) : pos + 1;
            int start = pos;
            while (!char.IsWhiteSpace((char)bytes[pos])) pos++;
            return Encoding.ASCII.GetString(bytes, start, pos - start);
        }
        if (NextToken() != "P6") throw new InvalidDataException($"{path} is not a binary PPM (P6)");
        int width = int.Parse(NextToken()), height = int.Parse(NextToken());
        if (int.Parse(NextToken()) > 255) throw new InvalidDataException($"{path} has 16-bit samples");
        pos++; // the single whitespace before the pixels
        var bgra = new byte[width * height * 4];
        for (int i = 0; i < width * height; i++, pos += 3)
            (bgra[i * 4], bgra[i * 4 + 1], bgra[i * 4 + 2], bgra[i * 4 + 3]) = (bytes[pos + 2], bytes[pos + 1], bytes[pos], 255);
        return (width, height, bgra);
    }
}
