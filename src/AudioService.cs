/*
 * Sends audio frames to up to two WASAPI render endpoints: the default speakers unless
 * configuration mutes them, and the first active endpoint whose name contains the configured
 * virtual-mic name. Start only picks the devices. The first WriteSamples call opens the outputs,
 * and a later call reopens them whenever the channel count or sample rate changes. Each frame is
 * converted from planar to interleaved floats and queued into one BufferedWaveProvider per device,
 * which its WasapiOut drains. All public methods share one lock, so different threads may call
 * Start, Stop and WriteSamples.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace OMTVCam.Services;

/// <summary>
/// Plays received audio on the default speakers and on the VB-CABLE playback device, which other
/// programs hear as a microphone.
/// </summary>
public sealed class AudioService
{
    private readonly ILogger<AudioService> _logger;
    private readonly bool _muteSpeakers;
    private readonly string _virtualMicName;
    private readonly object _lock = new();
    private readonly List<MMDevice> _devices = new();
    /// <summary>
    /// One entry per device that opened successfully; a device that failed to open has no entry, so
    /// this can be shorter than _devices.
    /// </summary>
    private readonly List<(WasapiOut Output, BufferedWaveProvider Buffer)> _outputs = new();
    /// <summary>
    /// Format the outputs were opened with; zero means none are open, so the next WriteSamples
    /// opens them.
    /// </summary>
    private int _channels, _sampleRate;
    private float[] _interleaved = [];

    public AudioService(ILogger<AudioService> logger, IConfiguration config)
    {
        _logger = logger;
        _muteSpeakers = config.GetValue("Audio:MuteSpeakers", false);
        _virtualMicName = config.GetValue("Audio:VirtualMicDevice", "CABLE Input")!;
    }

    public bool IsActive { get; private set; }
    public bool SpeakersMuted => _muteSpeakers;
    public bool HasVirtualMic { get; private set; }

    public bool Start()
    {
        lock (_lock)
        {
            // Releases the devices from any earlier Start, so calling Start twice never keeps two
            // sets; the lock is reentrant, so this nested call does not block.
            Stop();
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                if (!_muteSpeakers && enumerator.TryGetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia, out var speakers))
                    _devices.Add(speakers);
                var cable = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                    .FirstOrDefault(d => d.FriendlyName.Contains(_virtualMicName, StringComparison.OrdinalIgnoreCase));
                if (cable != null) _devices.Add(cable);
                HasVirtualMic = cable != null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("WASAPI audio is not available: {Reason}", ex.Message);
                return false;
            }
            IsActive = _devices.Count > 0;
            return IsActive;
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            CloseOutputs();
            _devices.ForEach(d => d.Dispose());
            _devices.Clear();
            IsActive = HasVirtualMic = false;
        }
    }

    /// <summary>
    /// Takes one planar float frame (each channel's samples in turn) and queues it, interleaved,
    /// on every output.
    /// </summary>
    public void WriteSamples(float[] samples, int channels, int samplesPerChannel, int sampleRate)
    {
        lock (_lock)
        {
            if (!IsActive) return;
            if (channels != _channels || sampleRate != _sampleRate) OpenOutputs(channels, sampleRate);

            int count = channels * samplesPerChannel;
            // The scratch array is reused and is only reallocated when the frame length changes.
            if (_interleaved.Length != count) _interleaved = new float[count];
            // Example with 2 channels of 3 samples: planar L0 L1 L2 R0 R1 R2 becomes L0 R0 L1 R1
            // L2 R2, and R1 moves from index 1*3+1 = 4 to 1*2+1 = 3.
            for (int c = 0; c < channels; c++)
                for (int i = 0; i < samplesPerChannel; i++)
                    _interleaved[i * channels + c] = samples[c * samplesPerChannel + i];

            // Each float becomes four raw bytes, which matches the IEEE float format the buffers
            // were created with.
            foreach (var (_, buffer) in _outputs) buffer.AddSamples(MemoryMarshal.AsBytes(_interleaved.AsSpan()));
        }
    }

    private void OpenOutputs(int channels, int sampleRate)
    {
        CloseOutputs();
        (_channels, _sampleRate) = (channels, sampleRate);
        foreach (var device in _devices)
        {
            try
            {
                // When a buffer is full, new samples are dropped instead of throwing, so one
                // device that falls behind cannot stop writes to the others.
                var buffer = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels), null)
                    { DiscardOnBufferOverflow = true };
                var output = new WasapiOut(device, AudioClientShareMode.Shared, true, 50);
                output.Init(buffer);
                output.Play();
                _outputs.Add((output, buffer));
            }
            catch (Exception ex) { _logger.LogWarning("Audio output {Device} failed: {Reason}", device.FriendlyName, ex.Message); }
        }
    }

    private void CloseOutputs()
    {
        // Outputs are stopped before Stop disposes the devices they play on.
        foreach (var (output, _) in _outputs) { output.Stop(); output.Dispose(); }
        _outputs.Clear();
        (_channels, _sampleRate) = (0, 0);
    }
}
