/*
 * Plain data shapes that the services pass between them and that the web endpoints serialise as
 * JSON.
 */
namespace OMTVCam.Models;

public sealed class SourceInfo
{
    public string Id { get; set; } = "";
    public string FullName { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string SourceName { get; set; } = "";
    public bool IsAvailable { get; set; }
    public DateTime DiscoveredAt { get; set; }
    public DateTime LastSeenAt { get; set; }
    public DateTime? LostAt { get; set; }
    /// <summary>
    /// Example: SourceName "Cam 1" and DeviceName "Desk" give "Cam 1 (Desk)"; an empty SourceName
    /// gives just "Desk".
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(SourceName) ? DeviceName : $"{SourceName} ({DeviceName})";
}

public sealed class EventLogEntry
{
    public string Time { get; set; } = "";
    public string Level { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>
/// A snapshot of the bridge, returned by the status, connect and disconnect endpoints; Resolution
/// is text such as "2x1".
/// </summary>
public sealed class BridgeStatus
{
    public bool Connected { get; set; }
    public SourceInfo? Source { get; set; }
    public bool VcamActive { get; set; }
    public string VcamDevice { get; set; } = "";
    public bool AudioActive { get; set; }
    public bool VirtualMic { get; set; }
    public bool SpeakersMuted { get; set; }
    public long FramesReceived { get; set; }
    public long AudioFrames { get; set; }
    public double BitrateMbps { get; set; }
    public double UptimeSeconds { get; set; }
    public string Resolution { get; set; } = "";
    public double Fps { get; set; }
}
