/*
 * Publishes video as a file-backed memory map. The map starts with a 16-byte header: width and
 * height as ints at offsets 0 and 4, and a 64-bit frame counter at 8. Tightly packed 4-byte pixels
 * follow, row by row. Start sizes the map from the current Width and Height. When the OS supports
 * it and the configured CLSID is registered, Start also creates a Media Foundation virtual camera
 * through raw COM vtable calls. WriteFrame copies each frame in, bumps the counter and records the
 * frame's time for the Fps count, all under one lock.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace OMTVCam.Services;

/// <summary>
/// Writes received BGRA frames into a memory-mapped frame buffer that the camera's media source
/// reads and, on Windows 11, registers that source as a Media Foundation virtual camera.
/// </summary>
public sealed class VirtualCameraService
{
    private const int HeaderSize = 16;
    private readonly ILogger<VirtualCameraService> _logger;
    private readonly string _framePath;
    /// <summary>
    /// Kept without braces, so the setting may be written with or without them; an empty value
    /// makes IsRegistered false, so the Media Foundation camera never starts.
    /// </summary>
    private readonly string _clsid;
    private readonly object _lock = new();
    /// <summary>
    /// Times of the frames written in the last second; the queue's length is the Fps value.
    /// </summary>
    private readonly Queue<DateTime> _frameTimes = new();
    private MemoryMappedFile? _file;
    private MemoryMappedViewAccessor? _view;
    private byte[] _row = [];
    private long _frameNumber;
    private IntPtr _mfCamera;

    public VirtualCameraService(ILogger<VirtualCameraService> logger, IConfiguration config)
    {
        _logger = logger;
        Width = config.GetValue("VCam:Width", 1920);
        Height = config.GetValue("VCam:Height", 1080);
        DeviceName = config.GetValue("VCam:DeviceName", "OMT Virtual Camera")!;
        var path = config.GetValue<string>("VCam:FramePath");
        _framePath = string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "omt-vcam-frame.bin") : path;
        _clsid = config.GetValue("VCam:SourceClsid", "")!.Trim('{', '}');
    }

    public int Width { get; private set; }
    public int Height { get; private set; }
    public string DeviceName { get; }
    public Action<string, string>? OnLog { get; set; }
    public bool IsActive => _view != null;
    public bool HasMfVirtualCamera => _mfCamera != IntPtr.Zero;
    public bool IsMfvcamAvailable => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);

    public bool IsRegistered
    {
        get
        {
            if (!OperatingSystem.IsWindows() || _clsid == "") return false;
            using var key = Registry.ClassesRoot.OpenSubKey($@"CLSID\{{{_clsid}}}\InprocServer32");
            return key != null;
        }
    }

    public double Fps
    {
        get { lock (_lock) { DropOldFrameTimes(); return _frameTimes.Count; } }
    }

    /// <summary>
    /// The map and its header keep the old size until the next Start.
    /// </summary>
    public void SetResolution(int width, int height) => (Width, Height) = (width, height);

    public bool Start()
    {
        lock (_lock)
        {
            Stop();
            try
            {
                // FileMode.Create empties any earlier file, and FileShare.ReadWrite lets another
                // process open the file while this one writes.
                var stream = new FileStream(_framePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                // Example at 1920x1080: 16 + 1920*1080*4 = 8,294,416 bytes; the long cast keeps
                // the product from overflowing int at large sizes.
                _file = MemoryMappedFile.CreateFromFile(stream, null, HeaderSize + (long)Width * Height * 4,
                    MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
                _view = _file.CreateViewAccessor();
                _view.Write(0, Width);
                _view.Write(4, Height);
                _view.Write(8, 0L);
                // One reusable row buffer, used to strip stride padding while copying.
                _row = new byte[Width * 4];
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Frame buffer {Path} could not be created", _framePath);
                OnLog?.Invoke($"Frame buffer failed: {ex.Message}", "error");
                // Disposes whatever was created before the failure, so IsActive reads false.
                Stop();
                return false;
            }
            // A Media Foundation failure is only logged, so Start still reports true once the
            // frame buffer exists.
            if (IsMfvcamAvailable && IsRegistered) StartMfCamera();
            return true;
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            StopMfCamera();
            _view?.Dispose();
            _file?.Dispose();
            (_view, _file, _frameNumber) = (null, null, 0);
            _frameTimes.Clear();
        }
    }

    public void WriteFrame(IntPtr data, int width, int height, int stride)
    {
        lock (_lock)
        {
            // Frames are dropped silently when the map is not started or when their size differs
            // from the header.
            if (_view == null || width != Width || height != Height) return;
            int rowBytes = width * 4;
            for (int y = 0; y < height; y++)
            {
                // Example from the tests: a 1x2 frame with stride 6 copies bytes 0-3 and then 6-9,
                // dropping two padding bytes per row.
                Marshal.Copy(data + y * stride, _row, 0, rowBytes);
                _view.WriteArray(HeaderSize + (long)y * rowBytes, _row, 0, rowBytes);
            }
            // Bumped only after all rows are written; the first frame after Start writes 1.
            _view.Write(8, ++_frameNumber);
            _frameTimes.Enqueue(DateTime.UtcNow);
            DropOldFrameTimes();
        }
    }

    private void DropOldFrameTimes()
    {
        // Also runs from the Fps getter, so the count falls to 0 a second after frames stop.
        var cutoff = DateTime.UtcNow.AddSeconds(-1);
        while (_frameTimes.TryPeek(out var t) && t < cutoff) _frameTimes.Dequeue();
    }

    // ── Media Foundation virtual camera (Windows 11) ─────────────────────

    // IMFVirtualCamera slots: IUnknown's 3 and IMFAttributes' 30 come before AddDeviceSourceInfo (33).
    private const int StartSlot = 36, StopSlot = 37, RemoveSlot = 38, ShutdownSlot = 43;

    private void StartMfCamera()
    {
        try
        {
            Marshal.ThrowExceptionForHR(MFStartup(0x20070, 0));
            Marshal.ThrowExceptionForHR(MFCreateVirtualCamera(0, 0, 0, DeviceName, $"{{{_clsid}}}", IntPtr.Zero, 0, out _mfCamera));
            Marshal.ThrowExceptionForHR(CallWithNull(_mfCamera, StartSlot));
            OnLog?.Invoke($"Media Foundation virtual camera '{DeviceName}' started", "info");
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"Media Foundation virtual camera failed: {ex.Message}", "warning");
            // Releases the camera object if it was created before the step that failed.
            StopMfCamera();
        }
    }

    private void StopMfCamera()
    {
        if (_mfCamera == IntPtr.Zero) return;
        try
        {
            // Return codes are not checked here, and the release below runs even if one of these
            // calls throws.
            Call(_mfCamera, StopSlot);
            Call(_mfCamera, RemoveSlot);
            Call(_mfCamera, ShutdownSlot);
        }
        catch (Exception ex) { OnLog?.Invoke($"Media Foundation virtual camera stop failed: {ex.Message}", "warning"); }
        Marshal.Release(_mfCamera);
        _mfCamera = IntPtr.Zero;
    }

    /// <summary>
    /// Reads the object's vtable pointer from its first word, takes the function at the given slot
    /// and calls it with the object as its this argument, returning the HRESULT.
    /// </summary>
    private static unsafe int Call(IntPtr obj, int slot) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, int>)(*(IntPtr**)obj)[slot])(obj);

    /// <summary>
    /// The same vtable call with one extra pointer argument, always null.
    /// </summary>
    private static unsafe int CallWithNull(IntPtr obj, int slot) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)(*(IntPtr**)obj)[slot])(obj, IntPtr.Zero);

    [DllImport("mfplat.dll")]
    private static extern int MFStartup(uint version, uint flags);

    [DllImport("mfsensorgroup.dll", CharSet = CharSet.Unicode)]
    private static extern int MFCreateVirtualCamera(int type, int lifetime, int access, string friendlyName,
        string sourceId, IntPtr categories, uint categoryCount, out IntPtr virtualCamera);
}
