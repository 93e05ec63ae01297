/*
 * Tracks the OMT sources visible on the network by polling the libomtnet discovery singleton on a
 * timer, and keeps a dictionary of SourceInfo entries keyed by an id derived from each address.
 * The constructor sets up the library, and if that fails the service runs offline: polls and
 * FreshScan then do nothing. Each poll marks new or returning addresses available, marks missing
 * ones lost, and drops entries that stay lost for more than 6 seconds. SourcesChanged fires with
 * the available list whenever a poll changes anything.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OMTVCam.Models;
using libomtnet;

namespace OMTVCam.Services;

/// <summary>
/// Wraps the OMTDiscovery class from libomtnet.dll and polls it
/// for the addresses of available OMT sources.
/// </summary>
public sealed class DiscoveryService : IDisposable
{
    private readonly ILogger<DiscoveryService> _logger;
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Keyed by MakeId of the trimmed address. Lost entries stay here, marked unavailable, until
    /// PollOmt removes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, SourceInfo> _sources = new();
    private HashSet<string> _previousAddresses = new();
    /// <summary>
    /// False when setup threw. Poll and FreshScan then return at once.
    /// </summary>
    private readonly bool _initialized;

    /// <summary>
    /// Raised from the timer thread, or from the thread calling FreshScan, with the same filtered
    /// list that GetSources returns.
    /// </summary>
    public event Action<List<SourceInfo>>? SourcesChanged;

    public DiscoveryService(ILogger<DiscoveryService> logger, IConfiguration config)
    {
        _logger = logger;
        // A setup failure is logged and never rethrown, so the host still starts without
        // discovery.
        try { InitializeOmt(config); _initialized = true; }
        catch (DllNotFoundException) { _logger.LogWarning("libomtnet.dll not found - running in offline mode (no source discovery)."); }
        catch (TypeLoadException) { _logger.LogWarning("libomtnet types could not be loaded - is libvmx.dll present? Running in offline mode."); }
        catch (Exception ex) { _logger.LogError(ex, "OMT Discovery init failed. Running in offline mode."); }

        // First poll after 1 second, then one every 2 seconds. The timer is created even when
        // offline.
        _timer = new System.Threading.Timer(Poll, null,
            TimeSpan.FromSeconds(1.0), TimeSpan.FromSeconds(2.0));
    }

    /// <summary>
    /// Keeping this out of line delays loading the libomtnet types until the call runs inside the
    /// constructor's try, so its catch blocks can handle a missing DLL.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitializeOmt(IConfiguration config)
    {
        // Optional. When set, it is written to OMTSettings before the discovery instance is first
        // requested.
        var url = config.GetValue<string>("OMT:DiscoveryServer");
        if (!string.IsNullOrEmpty(url))
        {
            _logger.LogInformation("Configuring OMT Discovery Server: {Url}", url);
            OMTSettings.GetInstance().SetString("DiscoveryServer", url);
        }

        OMTDiscovery.GetInstance();
        _logger.LogInformation("OMT Discovery initialized (DNS-SD, UDP 5353)");
    }

    /// <summary>
    /// Lost entries that are still waiting for removal are left out.
    /// </summary>
    public List<SourceInfo> GetSources() => _sources.Values.Where(s => s.IsAvailable).OrderBy(s => s.FullName).ToList();

    /// <summary>
    /// Clears all state and polls three times, 1 second apart, so the call blocks for about 2
    /// seconds. Every source then shows up as newly found. Errors from any single poll are ignored.
    /// </summary>
    public List<SourceInfo> FreshScan()
    {
        if (!_initialized)
            return new();

        _sources.Clear();
        _previousAddresses.Clear();
        for (int i = 0; i < 3; i++)
        {
            try { PollOmt(); }
            catch { }
            if (i < 2) Thread.Sleep(1000);
        }

        var result = GetSources();
        _logger.LogInformation("Fresh scan complete: {Count} source(s) found", result.Count);
        return result;
    }

    /// <summary>
    /// Unlike ResolveAddress, this also returns sources that are lost but not yet removed.
    /// </summary>
    public SourceInfo? GetSource(string id) => _sources.TryGetValue(id, out var s) ? s : null;

    /// <summary>
    /// Returns null for an unknown id and for a source currently marked lost.
    /// </summary>
    public string? ResolveAddress(string sourceId)
    {
        return _sources.TryGetValue(sourceId, out var s) && s.IsAvailable ? s.FullName : null;
    }

    public bool IsAvailable => _initialized;

    /// <summary>
    /// Timer callback. Errors are logged here so that none escape to the timer thread.
    /// </summary>
    private void Poll(object? _)
    {
        if (!_initialized)
            return;

        try
        {
            PollOmt();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Discovery poll error");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PollOmt()
    {
        // First pass: record every address seen now, and add new ones or refresh the ones already
        // known.
        var discovery = OMTDiscovery.GetInstance();
        var addresses = discovery.GetAddresses();
        var currentIds = new HashSet<string>();
        bool changed = false;

        foreach (var raw in addresses)
        {
            // Blank addresses are skipped, so they never get an entry.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var id = MakeId(raw);
            currentIds.Add(id);

            if (!_sources.ContainsKey(id))
            {
                var info = ParseAddress(raw);
                _sources.TryAdd(id, info);
                changed = true;
                _logger.LogInformation("Source found: {Name}", raw);
            }
            else
            {
                var existing = _sources[id];
                existing.LastSeenAt = DateTime.UtcNow;
                existing.LostAt = null;
                // A source that comes back within its grace period is only a change if it had been
                // marked lost.
                if (!existing.IsAvailable) { existing.IsAvailable = true; changed = true; }
            }
        }

        // Second pass over entries missing from this poll. The first miss marks the entry lost,
        // and a later poll removes it.
        foreach (var kv in _sources)
        {
            if (!currentIds.Contains(kv.Key))
            {
                if (kv.Value.IsAvailable)
                {
                    kv.Value.IsAvailable = false;
                    kv.Value.LostAt = DateTime.UtcNow;
                    changed = true;
                    _logger.LogInformation("Source lost: {Name}", kv.Value.FullName);
                }
                else if (kv.Value.LostAt is { } l && (DateTime.UtcNow - l).TotalSeconds > 6)
                {
                    // Removed on the first poll more than 6 seconds after LostAt, which is about
                    // the third or fourth 2-second poll.
                    _sources.TryRemove(kv.Key, out _);
                    changed = true;
                }
            }
        }

        if (changed) SourcesChanged?.Invoke(GetSources());
    }

    /// <summary>
    /// Splits the text around the first '(' and the last ')'. For example, "CAM1 (Main)" gives the
    /// device "CAM1" and the source "Main". The split needs '(' after position 0, otherwise the
    /// whole name becomes the device name.
    /// </summary>
    private static SourceInfo ParseAddress(string address)
    {
        string name = address.Trim();
        string deviceName = name;
        string sourceName = "";
        var open = name.IndexOf('(');
        var close = name.LastIndexOf(')');
        if (open > 0 && close > open)
        {
            deviceName = name[..open].Trim();
            sourceName = name[(open + 1)..close].Trim();
        }
        return new SourceInfo
        {
            Id = MakeId(name),
            FullName = name,
            DeviceName = deviceName,
            SourceName = sourceName,
            IsAvailable = true,
            DiscoveredAt = DateTime.UtcNow,
            LastSeenAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// URL-safe Base64 of the UTF-8 bytes without padding, so "A" becomes "QQ==" and then "QQ".
    /// </summary>
    private static string MakeId(string address) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(address.Trim()))
            .Replace("=", "").Replace("+", "-").Replace("/", "_");

    public void Dispose() => _timer.Dispose();
}
