using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElteVo.Storage;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.Services;

/// <summary>
/// Samples a live session's <see cref="TelemetrySnapshot"/> (host pipeline or viewer window) every
/// <see cref="SampleInterval"/> and records it as JSON lines in
/// AppPaths/telemetry/&lt;session&gt;-&lt;host|viewer&gt;.jsonl, so a bad session can be looked at
/// afterwards (and attached to a bug report). A health change is also written to the app log.
/// </summary>
public sealed class SessionTelemetryService : IDisposable
{
    public static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(5);
    // Samples are written in batches; this many are held before a write.
    private const int FlushEvery = 6;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _sessionId;
    private readonly bool _isHost;
    private readonly Func<TelemetrySnapshot?> _provider;
    private readonly List<string> _pending = new();
    private readonly object _gate = new();
    private Timer? _timer;
    private HealthColor? _lastHealth;
    private bool _stopped;

    public SessionTelemetryService(string sessionId, bool isHost, Func<TelemetrySnapshot?> snapshotProvider)
    {
        _sessionId = string.IsNullOrWhiteSpace(sessionId) ? "session" : sessionId;
        _isHost = isHost;
        _provider = snapshotProvider ?? throw new ArgumentNullException(nameof(snapshotProvider));
    }

    /// <summary>The file this session's samples go to.</summary>
    public string FilePath =>
        Path.Combine(AppPaths.Sub("telemetry"), $"{Sanitise(_sessionId)}-{(_isHost ? "host" : "viewer")}.jsonl");

    public void Start()
    {
        lock (_gate)
        {
            if (_stopped || _timer != null) return;
            _timer = new Timer(_ => Sample(), null, SampleInterval, SampleInterval);
        }
    }

    /// <summary>Takes one sample now (also what the timer does).</summary>
    internal void Sample()
    {
        TelemetrySnapshot? snap;
        try { snap = _provider(); }
        catch (Exception ex)
        {
            AppLogger.Trace("[Telemetry] snapshot provider threw: " + ex.Message);
            return;
        }
        // No snapshot (no host service yet, window closed) is not recorded.
        if (snap == null) return;

        bool flush;
        lock (_gate)
        {
            if (_stopped) return;
            _pending.Add(JsonSerializer.Serialize(snap, Json));
            flush = _pending.Count >= FlushEvery;
            if (_lastHealth != snap.Health)
            {
                if (_lastHealth != null || snap.Health != HealthColor.Green)
                    AppLogger.Info("Telemetry", $"Session {_sessionId} ({(_isHost ? "host" : "viewer")}) health {snap.Health}: " +
                        (snap.HealthReasons.Count > 0 ? string.Join("; ", snap.HealthReasons) : "ok"));
                _lastHealth = snap.Health;
            }
        }
        if (flush) Flush();
    }

    private void Flush()
    {
        string[] lines;
        lock (_gate)
        {
            if (_pending.Count == 0) return;
            lines = _pending.ToArray();
            _pending.Clear();
        }
        try { File.AppendAllLines(FilePath, lines); }
        catch (Exception ex) { AppLogger.Trace("[Telemetry] write failed: " + ex.Message); }
    }

    /// <summary>Stops sampling, takes a last sample and writes everything still held.</summary>
    public Task StopAndFlushAsync()
    {
        Timer? t;
        lock (_gate)
        {
            if (_stopped) return Task.CompletedTask;
            t = _timer;
            _timer = null;
        }
        t?.Dispose();
        return Task.Run(() =>
        {
            Sample();
            lock (_gate) _stopped = true;
            Flush();
        });
    }

    public void Dispose()
    {
        Timer? t;
        lock (_gate)
        {
            if (_stopped) return;
            _stopped = true;
            t = _timer;
            _timer = null;
        }
        t?.Dispose();
        Flush();
    }

    private static string Sanitise(string s) =>
        new string(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
}
