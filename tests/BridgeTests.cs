/*
 * Integration tests that run the whole web app in memory with WebApplicationFactory against a live
 * OMT sender on a local port. They check the HTTP endpoints and the bytes the camera writes to its
 * frame file. Each test gets its own temporary directory for the image and the frame file. Every
 * sender and bridge a test starts is recorded, and Dispose tears them down and then deletes the
 * directory.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using OMTVCam.Models;
using OMTVCam.Services;
using OmtSender;
using Xunit;

// The OMT settings are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bridge.Tests;

public sealed class BridgeTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bridge-tests").FullName;
    private readonly List<IDisposable> _started = new();

    private string FramePath => Path.Combine(_dir, "frame.bin");

    /// <summary>Starts a sender on a free port whose sources all show a 2x1 image: red, then blue.</summary>
    private Sender StartSender(params string[] names)
    {
        var ppm = Path.Combine(_dir, "image.ppm");
        // A binary PPM of width 2, height 1 and maximum value 255, followed by one red and one
        // blue RGB pixel.
        File.WriteAllBytes(ppm, [.. "P6 2 1 255\n"u8, 255, 0, 0, 0, 0, 255]);
        // Every source name maps to the same image file.
        var sender = new Sender(0, names.ToDictionary(n => n, _ => ppm));
        sender.Start();
        _started.Add(sender);
        return sender;
    }

    private WebApplicationFactory<Program> StartBridge(Sender? sender = null)
    {
        var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseSetting("OMT:DiscoveryServer", sender == null ? "" : $"omt://127.0.0.1:{sender.Port}")
            .UseSetting("VCam:FramePath", FramePath));
        // Inserted first so that Dispose shuts the bridge down before the senders it is connected
        // to.
        _started.Insert(0, factory);
        return factory;
    }

    private static async Task<List<SourceInfo>> Scan(HttpClient client) =>
        (await (await client.PostAsync("/api/sources/scan", null)).Content.ReadFromJsonAsync<List<SourceInfo>>())!;

    private static async Task WaitFor(Func<Task<bool>> condition)
    {
        // Polls every 100 ms and fails the test if the condition is still false after 15 seconds.
        for (var until = DateTime.UtcNow.AddSeconds(15); !await condition(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < until, "timed out");
    }

    [Fact]
    public async Task ScanListsTheSendersSourcesUntilItStops()
    {
        var sender = StartSender("Desk (Cam 1)", "Studio");
        var client = StartBridge(sender).CreateClient();

        var sources = await Scan(client);

        // Sender names are split into device and source, and "Studio" has no source part.
        Assert.Equal([("Desk", "Cam 1"), ("Studio", "")], sources.Select(s => (s.DeviceName, s.SourceName)));
        sender.Dispose();
        // Polled, because a stopped sender drops out of the list only after discovery notices it
        // is gone.
        await WaitFor(async () => (await client.GetFromJsonAsync<List<SourceInfo>>("/api/sources"))!.Count == 0);
    }

    [Fact]
    public async Task ConnectStreamsVideoAndAudioUntilDisconnect()
    {
        var client = StartBridge(StartSender("Desk (Cam 1)")).CreateClient();
        var source = (await Scan(client)).Single();

        var connect = await client.PostAsync($"/api/connect/{source.Id}", null);

        Assert.Equal(HttpStatusCode.OK, connect.StatusCode);
        BridgeStatus status = null!;
        // Waits until video frames, audio frames and a nonzero frame rate have all been seen.
        await WaitFor(async () => (status = (await client.GetFromJsonAsync<BridgeStatus>("/api/status"))!)
            is { FramesReceived: > 0, AudioFrames: > 0, Fps: > 0 });
        Assert.True(status.Connected);
        Assert.Equal("2x1", status.Resolution);
        var frame = File.ReadAllBytes(FramePath);
        Assert.Equal((2, 1), (BitConverter.ToInt32(frame, 0), BitConverter.ToInt32(frame, 4)));
        // Pixels are BGRA: red becomes 0,0,255,255 and blue becomes 255,0,0,255, with alpha filled
        // in as 255.
        Assert.Equal([0, 0, 255, 255, 255, 0, 0, 255], frame[16..]);

        status = (await (await client.PostAsync("/api/disconnect", null)).Content.ReadFromJsonAsync<BridgeStatus>())!;
        Assert.False(status.Connected);
        var log = await client.GetFromJsonAsync<List<EventLogEntry>>("/api/log");
        // The log names the source in DisplayName form, "Cam 1 (Desk)".
        Assert.Contains(log!, e => e.Message == "Disconnected from Cam 1 (Desk)");
    }

    [Fact]
    public async Task ConnectToAnUnknownSourceIsRefused()
    {
        var response = await StartBridge().CreateClient().PostAsync("/api/connect/unknown", null);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // No sender is started here, so the id cannot be resolved, and the refusal reason comes
        // back as the 400 body.
        Assert.Equal("Cannot resolve source unknown", (await response.Content.ReadFromJsonAsync<EventLogEntry>())!.Message);
    }

    [Fact]
    public void EventLogKeepsTheNewest200OldestFirst()
    {
        var receiver = StartBridge().Services.GetRequiredService<ReceiverService>();

        // 250 events against a limit of 200 push out the 50 oldest.
        for (int i = 0; i < 250; i++) receiver.LogEvent($"event {i}");

        Assert.Equal(200, receiver.GetEventLog(1000).Count);
        // A request for n entries returns the newest n, oldest first.
        Assert.Equal(["event 247", "event 248", "event 249"], receiver.GetEventLog(3).Select(e => e.Message));
    }

    [Fact]
    public void CameraDropsStridePaddingAndIgnoresOtherSizes()
    {
        var camera = StartBridge().Services.GetRequiredService<VirtualCameraService>();
        camera.SetResolution(1, 2);
        Assert.True(camera.Start());
        // Two rows of one BGRA pixel each, with two padding bytes after each row to make stride 6;
        // the array is pinned so its address stays valid while WriteFrame copies from it.
        var rows = GCHandle.Alloc(new byte[] { 1, 2, 3, 4, 0, 0, 5, 6, 7, 8, 0, 0 }, GCHandleType.Pinned);

        camera.WriteFrame(rows.AddrOfPinnedObject(), 1, 2, 6);
        // A 2x1 frame does not match the 1x2 camera and is ignored, so the counter checked below
        // stays at 1.
        camera.WriteFrame(rows.AddrOfPinnedObject(), 2, 1, 8);
        rows.Free();

        var frame = File.ReadAllBytes(FramePath);
        Assert.Equal(1, BitConverter.ToInt64(frame, 8));
        Assert.Equal([1, 2, 3, 4, 5, 6, 7, 8], frame[16..]);
        camera.Stop();
    }

    public void Dispose()
    {
        // Disposes in list order: bridges first, then senders.
        _started.ForEach(s => s.Dispose());
        Directory.Delete(_dir, true);
    }
}
