/*
 * Connects one discovered OMT source to the virtual camera and audio output. Connect resolves the
 * id through DiscoveryService, starts the camera and then audio, and launches a long-running task
 * that receives frames into a Session. Disconnect cancels that task, waits briefly, and stops both
 * outputs. Connect and Disconnect are serialized by _lock, while the status members read _session
 * without taking it. A bounded event log records progress for display.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using OMTVCam.Models;
using libomtnet;

namespace OMTVCam.Services;

public sealed class ReceiverService : IDisposable
{
    private readonly ILogger<ReceiverService> _logger;
    private readonly DiscoveryService _discovery;
    private readonly VirtualCameraService _vcam;
    private readonly AudioService _audio;
    /// <summary>
    /// The only active connection. It is replaced or cleared only while _lock is held.
    /// </summary>
    private Session? _session;
    private readonly object _lock = new();
    /// <summary>
    /// Kept to MaxLogEntries by LogEvent, which drops the oldest entries.
    /// </summary>
    private readonly ConcurrentQueue<EventLogEntry> _eventLog = new();
    private const int MaxLogEntries = 200;

    public ReceiverService(ILogger<ReceiverService> logger, DiscoveryService discovery,
        VirtualCameraService vcam, AudioService audio)
    {
        _logger = logger;
        _discovery = discovery;
        _vcam = vcam;
        _audio = audio;
        LogEvent("Bridge initialized", "info");
    }

    /// <summary>
    /// Each property returns a default when no session exists. A session whose loop failed still
    /// exists, but with Connected set to false.
    /// </summary>
    public bool IsConnected => _session?.Connected ?? false;
    public SourceInfo? CurrentSource => _session?.Source;
    public long FramesReceived => _session?.FramesReceived ?? 0;
    public long AudioFramesReceived => _session?.AudioFramesReceived ?? 0;
    public DateTime? ConnectTime => _session?.ConnectTime;

    public void LogEvent(string message, string level = "info")
    {
        // Uses local time in round-trip "o" format. Every entry also goes to the logger at
        // information level, whatever the level string says.
        var entry = new EventLogEntry { Time = DateTime.Now.ToString("o"), Level = level, Message = message };
        _eventLog.Enqueue(entry);
        while (_eventLog.Count > MaxLogEntries)
            _eventLog.TryDequeue(out _);
        _logger.LogInformation("[{Level}] {Message}", level, message);
    }

    /// <summary>
    /// Copies a snapshot, then keeps the newest n entries. If n exceeds the count, all entries are
    /// returned.
    /// </summary>
    public List<EventLogEntry> GetEventLog(int n = 50) => _eventLog.ToArray().TakeLast(n).ToList();

    // ── Connection ──────────────────────────────────────────────────────

    public bool Connect(string sourceId)
    {
        lock (_lock)
        {
            // lock is re-entrant, so calling Disconnect while holding _lock does not deadlock. A
            // session whose receive loop failed is torn down too.
            if (_session != null) Disconnect();

            // Cannot connect to sources without the OMT library
            if (!_discovery.IsAvailable)
            {
                LogEvent("Cannot connect — OMT library not loaded", "error");
                return false;
            }

            // A lost source resolves to null here, so it cannot be connected.
            var address = _discovery.ResolveAddress(sourceId);
            if (address == null)
            {
                LogEvent($"Cannot resolve source {sourceId}", "error");
                return false;
            }

            var src = _discovery.GetSource(sourceId);
            LogEvent($"Connecting to {address}...", "info");
            LogEvent($"VCam: COM registered={_vcam.IsRegistered}, MFVCam API={_vcam.IsMfvcamAvailable}, resolution={_vcam.Width}x{_vcam.Height}", "info");

            // Set before Start so that messages from the camera's own startup reach the event log.
            _vcam.OnLog = (msg, level) => LogEvent($"[VCam] {msg}", level);

            // Camera failure aborts before audio is started or a session is created.
            if (!_vcam.Start())
            {
                LogEvent($"Virtual camera failed to start ({_vcam.Width}x{_vcam.Height}). COM registered={_vcam.IsRegistered}, MFVCam available={_vcam.IsMfvcamAvailable}", "error");
                _vcam.OnLog = null;
                return false;
            }

            LogEvent($"Virtual camera started: {_vcam.DeviceName} ({_vcam.Width}x{_vcam.Height}), MFVCam={(_vcam.HasMfVirtualCamera ? "yes" : "shared-mem-only")}", "info");

            // Start audio — non-fatal if it fails
            if (!_audio.Start())
                LogEvent("Audio routing failed - video only", "warning");
            else
                LogEvent($"Audio started: speakers={!_audio.SpeakersMuted}, VB-CABLE={_audio.HasVirtualMic}", "info");

            // Connected starts true so the loop's first condition check passes.
            var session = new Session
            {
                SourceId = sourceId,
                Address = address,
                Source = src,
                Connected = true,
                ConnectTime = DateTime.UtcNow,
                Cts = new CancellationTokenSource(),
            };

            // LongRunning gives the loop its own thread, since it blocks on receives. The loop
            // works on the captured session, not on the _session field.
            session.Task = Task.Factory.StartNew(() => ReceiveLoopWrapper(session),
                session.Cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            _session = session;

            LogEvent($"Connected to {src?.DisplayName ?? address}", "info");
            return true;
        }
    }

    public void Disconnect()
    {
        lock (_lock)
        {
            var s = _session;
            if (s == null) return;
            // Clearing the flag and cancelling both end the loop's while condition.
            s.Connected = false;
            s.Cts.Cancel();
            // Waits at most 3 seconds for the loop, then continues either way. Exceptions from
            // Wait are swallowed.
            try { s.Task?.Wait(TimeSpan.FromSeconds(3)); } catch { }
            try { (s.Receiver as IDisposable)?.Dispose(); } catch { }
            s.Cts.Dispose();
            // The outputs are stopped only after the receive loop has been given the chance to
            // exit.
            _vcam.Stop();
            _audio.Stop();
            LogEvent($"Disconnected from {s.Source?.DisplayName ?? s.Address}", "info");
            _session = null;
        }
    }

    // ── Receive loop ────────────────────────────────────────────────────

    private void ReceiveLoopWrapper(Session session)
    {
        // Catches every exception so the task never faults. Setting Connected to false makes
        // IsConnected and GetStatus report the failure.
        try { ReceiveLoop(session); }
        catch (DllNotFoundException ex) { _logger.LogError(ex, "libomtnet.dll not available"); LogEvent("libomtnet.dll not found", "error"); session.Connected = false; }
        catch (TypeLoadException ex) { _logger.LogError(ex, "libomtnet type load failed"); LogEvent("OMT library type load failed — is libvmx.dll present?", "error"); session.Connected = false; }
        catch (Exception ex) { _logger.LogError(ex, "Unexpected error in receive loop"); LogEvent("Receive loop error: " + ex.Message, "error"); session.Connected = false; }
    }

    /// NoInlining stops the JIT from resolving libomtnet types at the call site.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReceiveLoop(Session session)
    {
        var ct = session.Cts.Token;

        // Created on the loop thread. Storing it in the session lets Disconnect reach it too.
        var receiver = new OMTReceive(
            session.Address,
            OMTFrameType.Audio | OMTFrameType.Video,
            OMTPreferredVideoFormat.BGRA,
            OMTReceiveFlags.None);

        session.Receiver = receiver;
        _logger.LogInformation("OMTReceive created for: {Address}", session.Address);

        try
        {
            // The two frame structs are reused across iterations and filled by reference.
            var video = default(OMTMediaFrame);
            var audio = default(OMTMediaFrame);

            while (!ct.IsCancellationRequested && session.Connected)
            {
                bool gotVideo = false, gotAudio = false;

                // Video first (main payload)
                try
                {
                    // Video is requested with a timeout argument of 5, and audio below with 0, so
                    // audio is only drained from what is already queued.
                    if (receiver.Receive(OMTFrameType.Video, 5, ref video))
                    {
                        session.FramesReceived++;
                        ProcessVideo(session, ref video);
                        gotVideo = true;
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // The count is incremented before ProcessVideo, so only errors on the first
                    // five frames are logged, which keeps the log from flooding.
                    if (session.FramesReceived <= 5)
                        _logger.LogWarning(ex, "Video error on frame #{N}", session.FramesReceived);
                }

                // Audio
                try
                {
                    int drain = 0;
                    // At most 20 audio frames per pass, so video is polled again soon.
                    while (drain < 20 && receiver.Receive(OMTFrameType.Audio, 0, ref audio))
                    {
                        session.AudioFramesReceived++;
                        ProcessAudio(session, ref audio);
                        drain++;
                        gotAudio = true;
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { _logger.LogWarning(ex, "Audio receive error"); }

                // Sleeps only when neither kind of frame arrived, which avoids a busy spin.
                if (!gotVideo && !gotAudio) Thread.Sleep(1);
                session.UpdateBitrate();
            }
        }
        finally
        {
            try { receiver.Dispose(); } catch (Exception ex) { _logger.LogWarning(ex, "Error disposing receiver"); }
        }

        _logger.LogInformation("Receive loop ended for: {Address}", session.Address);
    }

    /// NoInlining keeps the libomtnet OMTMediaFrame type out of our method signature.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProcessVideo(Session session, ref OMTMediaFrame frame)
    {
        int w = frame.Width, h = frame.Height;
        IntPtr ptr = frame.Data;
        int len = frame.DataLength;

        // Frames with no size or data are dropped.
        if (w <= 0 || h <= 0 || ptr == IntPtr.Zero || len <= 0) return;

        // Fall back to a packed BGRA stride of w*4
        int stride = frame.Stride > 0 ? frame.Stride : w * 4;
        int expected = stride * h;
        if (len < expected) return;

        // LastWidth and LastHeight start at 0, so the first frame always restarts the camera at
        // the source's size. If the restart fails they stay unchanged, and the next frame tries
        // again.
        if (w != session.LastWidth || h != session.LastHeight)
        {
            _vcam.Stop();
            _vcam.SetResolution(w, h);
            if (!_vcam.Start()) { LogEvent($"Failed to restart virtual camera at {w}x{h}", "error"); return; }
            LogEvent($"Resolution changed to {w}x{h}", "info");
            session.LastWidth = w; session.LastHeight = h;
        }

        if (session.FramesReceived <= 3)
            LogEvent($"Video frame #{session.FramesReceived}: {w}x{h}, {len}B, stride={stride}", "info");

        _vcam.WriteFrame(ptr, w, h, stride);

        int compressed = 0;
        // CompressedLength is read defensively. Zero, or a read failure, falls back to the decoded
        // length.
        try { compressed = frame.CompressedLength; } catch { } if (compressed <= 0) compressed = len;
        session.AddBitrateSample(compressed);
    }

    /// NoInlining keeps the libomtnet OMTMediaFrame type out of our method signature.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProcessAudio(Session session, ref OMTMediaFrame frame)
    {
        IntPtr ptr = frame.Data;
        int len = frame.DataLength;
        if (ptr == IntPtr.Zero || len <= 0) return;

        // Example: 7680 bytes give 1920 floats. With the default 2 channels and no
        // SamplesPerChannel, that is 960 samples per channel.
        int count = len / 4; // float32 count
        if (count <= 0) return;

        int ch = 2, sr = 48000, spc = 0;
        // Only counts from 1 to 32 replace the default of 2 channels.
        try { int c = frame.Channels; if (c > 0 && c <= 32) ch = c; } catch { }
        try { int s = frame.SampleRate; if (s > 0) sr = s; } catch { }
        try { int spcVal = frame.SamplesPerChannel; if (spcVal > 0) spc = spcVal; } catch { }
        if (spc <= 0) spc = count / ch;
        if (spc <= 0) return;

        // Copied into a new managed array before being handed to AudioService.
        var samples = new float[count];
        Marshal.Copy(ptr, samples, 0, count);

        // The count is incremented before this call, so the format is logged once, for the first
        // audio frame.
        if (session.AudioFramesReceived <= 1)
            LogEvent($"Audio: {ch}ch @ {sr}Hz, {spc} samples/ch, {len}B", "info");

        _audio.WriteSamples(samples, ch, spc, sr);
    }

    // ── Status ──────────────────────────────────────────────────────────

    public BridgeStatus GetStatus()
    {
        // One local snapshot keeps every field from the same session, even if Disconnect runs
        // meanwhile.
        var s = _session;
        // Uptime counts only while connected, so a session whose loop failed reports 0.
        double uptime = s?.ConnectTime is { } t && s.Connected ? (DateTime.UtcNow - t).TotalSeconds : 0;
        return new BridgeStatus
        {
            Connected = s?.Connected ?? false,
            Source = s?.Source,
            VcamActive = _vcam.IsActive,
            VcamDevice = _vcam.DeviceName,
            AudioActive = _audio.IsActive,
            VirtualMic = _audio.HasVirtualMic,
            SpeakersMuted = _audio.SpeakersMuted,
            FramesReceived = s?.FramesReceived ?? 0,
            AudioFrames = s?.AudioFramesReceived ?? 0,
            BitrateMbps = s?.BitrateMbps ?? 0,
            UptimeSeconds = Math.Round(uptime, 1),
            Resolution = _vcam.IsActive ? $"{_vcam.Width}x{_vcam.Height}" : "",
            Fps = _vcam.Fps,
        };
    }

    public void Dispose() => Disconnect();

    // ── Session ────────────────────────────────────────────────────────

    private class Session
    {
        /// <summary>
        /// The counters and size fields are written by the loop thread and read by GetStatus
        /// without locks.
        /// </summary>
        public string SourceId { get; set; } = "";
        public string Address { get; set; } = "";
        public SourceInfo? Source { get; set; }
        public bool Connected { get; set; }
        public DateTime? ConnectTime { get; set; }
        /// <summary>
        /// Typed as object and disposed through IDisposable, so Session itself names no libomtnet
        /// type.
        /// </summary>
        public object? Receiver { get; set; }
        public Task? Task { get; set; }
        public CancellationTokenSource Cts { get; set; } = new();
        public long FramesReceived { get; set; }
        public long AudioFramesReceived { get; set; }
        public int LastWidth { get; set; }
        public int LastHeight { get; set; }
        public double BitrateMbps { get; set; }

        /// <summary>
        /// Holds at most the 60 newest samples. At 60 fps that is about 1 second, which is shorter
        /// than the 2-second window.
        /// </summary>
        private readonly ConcurrentQueue<(DateTime Time, int Bytes)> _bitrateSamples = new();

        public void AddBitrateSample(int bytes)
        {
            _bitrateSamples.Enqueue((DateTime.UtcNow, bytes));
            while (_bitrateSamples.Count > 60) _bitrateSamples.TryDequeue(out _);
        }

        /// <summary>
        /// Sums the samples from the last 2 seconds and divides by the age of the oldest one, with
        /// a floor of 0.1 s. Example: 15,000,000 bytes over 1.0 s gives 120 Mbps. With no recent
        /// samples, the previous value is kept.
        /// </summary>
        public void UpdateBitrate()
        {
            var now = DateTime.UtcNow;
            var recent = _bitrateSamples.Where(s => (now - s.Time).TotalSeconds < 2.0).ToArray();
            if (recent.Length > 0)
            {
                var totalBytes = recent.Sum(s => (long)s.Bytes);
                var sec = Math.Max((now - recent[0].Time).TotalSeconds, 0.1);
                BitrateMbps = Math.Round(totalBytes * 8.0 / sec / 1_000_000, 2);
            }
        }
    }
}
