using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElteVo.UI.Services;

/// <summary>
/// <para>Easter-egg sounds for the wheel + cross-platform music playback engine.</para>
///
/// <para>Windows plays through MCI on a single background worker; macOS plays through the
/// native AVFAudio bindings. The sound files are embedded as assets and extracted to a cache folder.</para>
/// </summary>
[ArmDot.Client.HideStrings]
internal static class RouletteSfx
{
    /// <summary>
    /// Each value is appended to the embedded asset path, so it must match an asset file name
    /// exactly.
    /// </summary>
    public const string ClockTicking = "ClockTicking.wav";
    public const string Downvoted    = "Downvoted.wav";
    public const string Upvoted      = "Upvoted.wav";
    public const string Riser        = "riser.wav";
    public const string Success      = "sucessfullupload.wav";
    public const string SuccessShort = "sucessfuluploadsound.wav";
    public const string UserJoin     = "userjoin.mp3";
    public const string Alarm        = "alarm.wav";

    /// <summary>When set, new one-shots and loops are not started.</summary>
    public static volatile bool Suppressed;

    /// <summary>
    /// Preload extracts only these names. Any other name is extracted on its first play.
    /// </summary>
    private static readonly string[] All =
    [
        ClockTicking, Downvoted, Upvoted, Riser, Success, SuccessShort, UserJoin, Alarm
    ];

    private static readonly object _lock = new();
    private static readonly Dictionary<string, string> _paths = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, TimeSpan> _durations = new(StringComparer.OrdinalIgnoreCase);

    // ---------------- Windows: MCI ----------------

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(string command, StringBuilder ret, int retLen, IntPtr callback);

    /// <summary>
    /// Per-name one-shot alias pools. Keyed by the sound file name; each entry is that sound's open
    /// aliases in fire order. Only ever mutated on the serial <see cref="_mciWorker"/>, so it needs no lock.
    /// </summary>
    private static readonly Dictionary<string, List<string>> _shotAliases = new(StringComparer.OrdinalIgnoreCase);
    private static int _aliasSeq;

    /// <summary>A repeating sound, keyed by sound name: its alias plus the Timer that keeps it looping.</summary>
    private static readonly Dictionary<string, (string Alias, Timer Loop)> _loops = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// mciSendString is a synchronous call that blocks — calling it from the UI thread causes hitching.
    /// All Windows playback goes through ONE background worker (MCI calls stay strictly serialized —
    /// never from two threads at once); callers just post a command.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> _mciQueue = new();
    private static Thread? _mciWorker;

    private static void PostMci(Action work)
    {
        if (_mciWorker is null)
        {
            lock (_lock)
            {
                // The second check inside the lock ensures only one worker is ever started, so MCI
                // calls stay on a single thread.
                if (_mciWorker is null)
                {
                    _mciWorker = new Thread(() =>
                    {
                        foreach (var item in _mciQueue.GetConsumingEnumerable())
                        {
                            // Failures are swallowed so one bad item cannot end the worker loop
                            // and stall every later command.
                            try { item(); } catch { }
                        }
                    }) { IsBackground = true, Name = "RouletteSfx-MCI", Priority = ThreadPriority.BelowNormal };
                    _mciWorker.Start();
                }
            }
        }
        try { _mciQueue.Add(work); } catch { }
    }
    /// <summary>
    /// No reply buffer is passed, because these commands are sent only for their effect.
    /// </summary>
    private static void Mci(string cmd) { try { mciSendString(cmd, null!, 0, IntPtr.Zero); } catch { } }

    private static string MciQuery(string cmd)
    {
        try
        {
            var sb = new StringBuilder(64);
            mciSendString(cmd, sb, sb.Capacity, IntPtr.Zero);
            return sb.ToString();
        }
        catch { return ""; }
    }

    // ---------------- macOS: AVFAudio natives ----------------

    private const string MacLib = "ElteVoMacNative";

    [DllImport(MacLib)]
    private static extern IntPtr flc_sfx_create([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport(MacLib)]
    private static extern void flc_sfx_play(IntPtr h, double volume, int loops);
    [DllImport(MacLib)]
    private static extern void flc_sfx_play_from(IntPtr h, double startSeconds, double volume);
    [DllImport(MacLib)]
    private static extern void flc_sfx_stop(IntPtr h);
    [DllImport(MacLib)]
    private static extern void flc_sfx_seek(IntPtr h, double seconds);
    [DllImport(MacLib)]
    private static extern double flc_sfx_position(IntPtr h);
    [DllImport(MacLib)]
    private static extern double flc_sfx_duration(IntPtr h);
    [DllImport(MacLib)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool flc_sfx_is_playing(IntPtr h);
    [DllImport(MacLib)]
    private static extern void flc_sfx_destroy(IntPtr h);

    /// <summary>Per-name one-shot native pools for macOS (fire order; capped at 4 live).</summary>
    private static readonly Dictionary<string, List<IntPtr>> _macShots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Looping native handle per name (one loop per sound at a time).</summary>
    private static readonly Dictionary<string, IntPtr> _macLoops = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns zero when the native library is absent or the call throws. Every caller treats zero
    /// as "no sound".
    /// </summary>
    private static IntPtr MacCreate(string path)
    {
        try { return flc_sfx_create(path); } catch { return IntPtr.Zero; }
    }

    private static void MacDestroy(IntPtr h)
    {
        if (h != IntPtr.Zero) { try { flc_sfx_destroy(h); } catch { } }
    }

    // ---------------- shared asset extraction ----------------

    private static string CacheDir()
    {
        var dir = Path.Combine(ElteVo.Storage.AppPaths.Root, "GameSounds");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Extracts the embedded asset to the cache dir (once, or refreshed if the size differs).</summary>
    private static string? EnsureFile(string name)
    {
        // The lock is held for the whole extraction, so Preload, the MCI worker and macOS callers
        // never write the same file at once.
        lock (_lock)
        {
            // A cached path counts only while the file still exists, so a deleted cache file is
            // extracted again.
            if (_paths.TryGetValue(name, out var cached) && File.Exists(cached))
                return cached;
            try
            {
                var cache = Path.Combine(CacheDir(), name);
                var uri = new Uri("avares://ElteVo.UI/Assets/Sounds/" + name);
                if (!Avalonia.Platform.AssetLoader.Exists(uri))
                    return File.Exists(cache) ? cache : null;

                using var src = Avalonia.Platform.AssetLoader.Open(uri);
                long srcLen = -1;
                try { srcLen = src.CanSeek ? src.Length : -1; } catch { }

                // The cache is rewritten when it is missing, empty or a different size. When the
                // asset length can't be read, srcLen stays -1 and only a missing or empty file
                // triggers a write.
                var needWrite = !File.Exists(cache)
                    || new FileInfo(cache).Length == 0
                    || (srcLen > 0 && new FileInfo(cache).Length != srcLen);
                if (needWrite)
                {
                    using var dst = File.Create(cache);
                    src.CopyTo(dst);
                }
                _paths[name] = cache;
                return cache;
            }
            catch (Exception ex) { Log("extract FAILED " + name + ": " + ex.Message); return null; }
        }
    }

    private static bool _preloaded;

    /// <summary>
    /// Extracts all sounds + reads WAV durations off the UI thread and caches them.
    /// Call once at app start.
    /// </summary>
    public static void Preload()
    {
        // Only the first call starts the background pass. Later calls return at once.
        if (_preloaded) return;
        _preloaded = true;
        _ = Task.Run(() =>
        {
            foreach (var name in All)
            {
                var path = EnsureFile(name);
                if (path is null) { Log("load FAILED " + name); continue; }
                if (name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                {
                    var dur = ReadWavDurationSeconds(path);
                    // Only WAV lengths are read, so other formats and unreadable files keep
                    // DurationOf at zero.
                    if (dur > 0) lock (_lock) _durations[name] = TimeSpan.FromSeconds(dur);
                }
            }
        });
    }

    /// <summary>Cached duration for a sound, or <see cref="TimeSpan.Zero"/> if not yet known.</summary>
    public static TimeSpan DurationOf(string name)
    {
        lock (_lock) return _durations.TryGetValue(name, out var d) ? d : TimeSpan.Zero;
    }

    // ---------------- one-shots (fire-and-forget; overlapping instances allowed) ----------------

    /// <summary>Fires a sound once. Repeated calls overlap.</summary>
    public static void PlayOneShot(string name, double volume = 0.9) => PlayOneShotFrom(name, TimeSpan.Zero, volume);

    /// <summary>
    /// Fires a sound once starting at <paramref name="startOffset"/>.
    /// </summary>
    public static void PlayOneShotFrom(string name, TimeSpan startOffset, double volume = 0.9)
    {
        // Suppression only blocks new starts. The stop methods ignore it.
        if (Suppressed) return;
        if (OperatingSystem.IsWindows())
        {
            // Serialized on the MCI worker — a synchronous call must never run on the UI thread.
            PostMci(() =>
            {
                var path = EnsureFile(name);
                if (path is null) return;
                // The one shared counter hands out aliases for one-shots, loops and players, and
                // each gets its own prefix, so no two open MCI devices can share a name.
                var alias = "flcrr" + Interlocked.Increment(ref _aliasSeq);
                if (!_shotAliases.TryGetValue(name, out var pool))
                    _shotAliases[name] = pool = new List<string>();
                // At most four aliases stay open per sound. A fifth rapid call closes the oldest
                // alias first, which cuts that instance off mid-play, and then opens the new one.
                while (pool.Count >= 4) // cap open aliases
                {
                    Mci("close " + pool[0]);
                    pool.RemoveAt(0);
                }
                pool.Add(alias);
                Mci("open \"" + path + "\" type mpegvideo alias " + alias);
                Mci("set " + alias + " time format milliseconds");
                // Volume 0..1 maps to MCI's 0..1000 scale, so 0.9 becomes 900 and anything above 1
                // becomes 1000.
                Mci($"setaudio {alias} volume to {(int)Math.Clamp(volume * 1000, 0, 1000)}");
                // Negative offsets start from 0, and fractional milliseconds are dropped.
                var from = (int)Math.Max(0, startOffset.TotalMilliseconds);
                Mci(from > 0 ? $"play {alias} from {from}" : "play " + alias);
            });
            return;
        }
        if (OperatingSystem.IsMacOS())
        {
            // On macOS, extraction and handle creation run on the calling thread.
            var path = EnsureFile(name); // extraction is cache hit after the first call
            if (path is null) return;
            var h = MacCreate(path);
            if (h == IntPtr.Zero) return;
            lock (_lock)
            {
                if (!_macShots.TryGetValue(name, out var pool))
                    _macShots[name] = pool = new List<IntPtr>();
                while (pool.Count >= 4) // cap live handles
                {
                    MacDestroy(pool[0]);
                    pool.RemoveAt(0);
                }
                pool.Add(h);
            }
            // startMs only decides whether to seek. Offsets under 1 ms count as zero, and the exact
            // seconds are passed on.
            var startMs = (int)Math.Max(0, startOffset.TotalMilliseconds);
            try
            {
                if (startMs > 0) flc_sfx_play_from(h, startOffset.TotalSeconds, volume);
                else flc_sfx_play(h, volume, 0);
            }
            catch { }
        }
    }

    /// <summary>Stops any one-shot instances of this sound.</summary>
    public static void StopOneShot(string name)
    {
        if (OperatingSystem.IsMacOS())
        {
            lock (_lock)
            {
                if (!_macShots.TryGetValue(name, out var pool)) return;
                // Stopping a one-shot destroys its native handle, so the pool is emptied rather
                // than reused.
                foreach (var h in pool) MacDestroy(h);
                pool.Clear();
            }
            return;
        }
        if (!OperatingSystem.IsWindows()) return;
        PostMci(() =>
        {
            if (!_shotAliases.TryGetValue(name, out var pool)) return;
            foreach (var a in pool) Mci("close " + a);
            pool.Clear();
        });
    }

    // ---------------- loops (one instance per name; for continuous beds) ----------------

    /// <summary>
    /// Starts a looping instance of this sound. Idempotent — starting an already-looping
    /// sound does nothing (call <see cref="StopLoop"/> first to restart it).
    /// </summary>
    public static void StartLoop(string name, double volume = 0.7)
    {
        if (Suppressed) return;
        if (OperatingSystem.IsMacOS())
        {
            var path = EnsureFile(name);
            if (path is null) return;
            lock (_lock)
            {
                // The duplicate check and handle creation share the lock, so two concurrent starts
                // cannot create two native loops.
                if (_macLoops.ContainsKey(name)) return;
                var h = MacCreate(path);
                if (h == IntPtr.Zero) return;
                _macLoops[name] = h;
                // A loop count of -1 is passed here, where one-shots pass 0.
                try { flc_sfx_play(h, volume, -1); } catch { }
            }
            return;
        }
        if (!OperatingSystem.IsWindows()) return;
        PostMci(() =>
        {
            // This check runs on the worker rather than the caller, because _loops is only read or
            // changed on the worker.
            if (_loops.ContainsKey(name)) return;
            var path = EnsureFile(name);
            if (path is null) return;
            var alias = "flcrl" + Interlocked.Increment(ref _aliasSeq);
            Mci("open \"" + path + "\" type mpegvideo alias " + alias);
            Mci("set " + alias + " time format milliseconds");
            Mci($"setaudio {alias} volume to {(int)Math.Clamp(volume * 1000, 0, 1000)}");
            // Every 400 ms the loop check is posted to the worker, so _loops is only touched
            // there. After the sound ends, the restart can lag by up to one period plus the queue
            // delay.
            var timer = new Timer(_ =>
            {
                PostMci(() =>
                {
                    // A tick queued before StopLoop or a restart finds a missing or different
                    // alias and does nothing.
                    if (!_loops.TryGetValue(name, out var cur) || cur.Alias != alias) return;
                    if (MciQuery("status " + alias + " mode").StartsWith("stopped", StringComparison.OrdinalIgnoreCase))
                    {
                        Mci("seek " + alias + " to start");
                        Mci("play " + alias);
                    }
                });
            }, null, 400, 400);
            // No play is sent when the loop is opened. Playback begins when the timer first finds
            // the alias stopped, about 400 ms after open.
            _loops[name] = (alias, timer);
        });
    }

    /// <summary>Stops the looping instance of this sound, if any.</summary>
    public static void StopLoop(string name)
    {
        if (OperatingSystem.IsMacOS())
        {
            lock (_lock)
            {
                if (!_macLoops.TryGetValue(name, out var h)) return;
                _macLoops.Remove(name);
                MacDestroy(h);
            }
            return;
        }
        if (!OperatingSystem.IsWindows()) return;
        PostMci(() =>
        {
            if (!_loops.TryGetValue(name, out var cur)) return;
            _loops.Remove(name);
            // The timer is disposed before the alias is closed. A tick already queued then fails
            // the _loops lookup.
            try { cur.Loop.Dispose(); } catch { }
            Mci("close " + cur.Alias);
        });
    }

    /// <summary>
    /// Stops EVERY sound, loops and one-shots alike.
    /// </summary>
    public static void StopAll()
    {
        if (OperatingSystem.IsMacOS())
        {
            lock (_lock)
            {
                foreach (var h in _macLoops.Values) MacDestroy(h);
                _macLoops.Clear();
                foreach (var pool in _macShots.Values)
                {
                    foreach (var h in pool) MacDestroy(h);
                    pool.Clear();
                }
            }
            return;
        }
        if (!OperatingSystem.IsWindows()) return;
        PostMci(() =>
        {
            foreach (var cur in _loops.Values)
            {
                try { cur.Loop.Dispose(); } catch { }
                Mci("close " + cur.Alias);
            }
            _loops.Clear();
            foreach (var pool in _shotAliases.Values)
            {
                foreach (var a in pool) Mci("close " + a);
                pool.Clear();
            }
        });
    }

    // ---------------- seek player (for the death easter egg) ----------------

    /// <summary>
    /// A single-instance player. On Windows its <see cref="Position"/> comes from a wall-clock anchor set at
    /// every seek/play command and refreshed by a periodic poll; on macOS it is read from the native player.
    /// A watcher detects the natural end of the file so a looping caller can repeat it.
    /// Windows uses MCI; macOS uses the AVFAudio natives; other platforms do nothing.
    /// </summary>
    [ArmDot.Client.HideStrings]
    public sealed class Player
    {
        /// <summary>
        /// Each Player owns one MCI alias, taken from the shared counter, for its whole lifetime.
        /// </summary>
        private readonly string _alias = "flcrp" + Interlocked.Increment(ref _aliasSeq);
        private volatile string? _path;
        private readonly object _state = new();

        private IntPtr _mac;               // Mac AVFAudio native handle
        private Timer? _endWatch;          // detects naturally-ended / stopped

        public string? CurrentPath => _path;
        public event Action? Ended;

        /// <summary>Loads and starts the file from 0 at normal volume.</summary>
        public void Play(string path, double volume = 0.95) => PlayFrom(path, 0.0, volume);

        /// <summary>Loads and starts the file from <paramref name="startFraction"/> (0..1) at normal volume.</summary>
        public void PlayFrom(string path, double startFraction, double volume = 0.95)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            startFraction = Math.Clamp(startFraction, 0.0, 1.0);

            if (OperatingSystem.IsWindows())
            {
                // Stop also bumps the generation, so the value taken next is newer than anything
                // queued for the previous file.
                Stop();
                // A new generation makes every queued worker item from the previous file a no-op,
                // and the watcher started here is generation checked as well.
                var gen = Interlocked.Increment(ref _gen);
                _path = path;
                lock (_state)
                {
                    _playing = true;
                    _durMs = 0;
                    _posMs = 0;
                    // The anchor is set before the worker opens the file, so Position counts up
                    // from 0 during setup.
                    _posAtUtcTicks = DateTime.UtcNow.Ticks;
                }
                // The whole open→query→play sequence runs on the MCI worker.
                PostMci(() =>
                {
                    if (gen != Volatile.Read(ref _gen)) return; // superseded while queued
                    // This alias is reused across files for the life of the Player, so it is
                    // closed before it is opened again.
                    Mci("close " + _alias);
                    Mci("open \"" + path + "\" type mpegvideo alias " + _alias);
                    Mci("set " + _alias + " time format milliseconds");
                    var dur = long.TryParse(MciQuery("status " + _alias + " length"), out var l) ? l : 0;
                    Mci($"setaudio {_alias} volume to {(int)Math.Clamp(volume * 1000, 0, 1000)}");
                    // The start point is a fraction of the reported length, so 0.25 of a 200000 ms
                    // track starts at 50000 ms. If the length query fails, dur stays 0 and
                    // playback starts from the beginning.
                    var fromMs = dur > 0 ? (int)(startFraction * dur) : 0;
                    Mci(fromMs > 0 ? $"play {_alias} from {fromMs}" : "play " + _alias);
                    if (gen != Volatile.Read(ref _gen)) { Mci("close " + _alias); return; } // stopped mid-setup
                    // The anchor is set again only after play has been sent, so extrapolation
                    // counts from the real start and not from when the call was queued.
                    lock (_state) { _durMs = dur; _posMs = fromMs; _posAtUtcTicks = DateTime.UtcNow.Ticks; }
                });
                _endWatch = new Timer(_ =>
                {
                    PostMci(() =>
                    {
                        if (gen != Volatile.Read(ref _gen) || _path is null) return;
                        if (MciQuery("status " + _alias + " mode").StartsWith("stopped", StringComparison.OrdinalIgnoreCase))
                        {
                            // Ended is raised on the MCI worker thread, not the UI thread, so
                            // handlers must marshal UI work themselves.
                            Stop();
                            Ended?.Invoke();
                            return;
                        }
                        // Each tick replaces the extrapolated anchor with the device's own
                        // position, which keeps clock drift to at most one 300 ms period.
                        if (long.TryParse(MciQuery("status " + _alias + " position"), out var pos))
                        {
                            lock (_state)
                            {
                                _posMs = pos;
                                _posAtUtcTicks = DateTime.UtcNow.Ticks;
                            }
                        }
                    });
                }, null, 300, 300);
                return;
            }
            if (OperatingSystem.IsMacOS())
            {
                Stop();
                var h = MacCreate(path);
                if (h == IntPtr.Zero) return;
                _mac = h;
                _path = path;
                try
                {
                    if (startFraction > 0)
                    {
                        double dur = 0;
                        try { dur = flc_sfx_duration(h); } catch { }
                        // The native seek takes seconds, so the fraction is scaled by the native
                        // duration. An unknown duration falls back to playing from 0.
                        if (dur > 0) flc_sfx_play_from(h, startFraction * dur, volume);
                        else flc_sfx_play(h, volume, 0);
                    }
                    else flc_sfx_play(h, volume, 0);
                }
                catch { }
                var started = DateTime.UtcNow;
                var macGen = Volatile.Read(ref _gen);
                _endWatch = new Timer(_ =>
                {
                    try
                    {
                        var ended = false;
                        lock (_state)
                        {
                            if (macGen != Volatile.Read(ref _gen) || _mac != h) return;
                            // First ~250ms the native engine may not have flipped its playing flag yet.
                            if ((DateTime.UtcNow - started).TotalMilliseconds < 250) return;
                            if (!flc_sfx_is_playing(h))
                            {
                                Stop();
                                ended = true;
                            }
                        }
                        // On macOS, Ended is raised on a timer thread.
                        if (ended) Ended?.Invoke();
                    }
                    catch { }
                }, null, 300, 300);
            }
        }

        /// <summary>Stops and releases the current file.</summary>
        public void Stop()
        {
            // Generation bump FIRST — any worker item already queued for the file being torn down
            // re-checks this and no-ops.
            Interlocked.Increment(ref _gen);
            try { _endWatch?.Dispose(); } catch { }
            _endWatch = null;
            lock (_state) { _playing = false; _posMs = 0; }
            if (OperatingSystem.IsMacOS())
            {
                lock (_state) { if (_mac != IntPtr.Zero) { MacDestroy(_mac); _mac = IntPtr.Zero; } }
                _path = null;
                return;
            }
            if (!OperatingSystem.IsWindows()) return;
            // Close is queued only when a file was loaded. PlayFrom also closes the alias before
            // reopening it.
            if (_path is not null) PostMci(() => Mci("close " + _alias));
            _path = null;
        }

        /// <summary>Current playhead.</summary>
        public TimeSpan Position
        {
            get
            {
                if (_path is null) return TimeSpan.Zero;
                if (OperatingSystem.IsMacOS())
                {
                    return _mac != IntPtr.Zero ? TimeSpan.FromSeconds(SafeMac(flc_sfx_position)) : TimeSpan.Zero;
                }
                if (!OperatingSystem.IsWindows()) return TimeSpan.Zero;
                lock (_state)
                {
                    // A stopped player reports the stored position, which Stop resets to 0.
                    if (!_playing) return TimeSpan.FromMilliseconds(_posMs);
                    // Between polls the playhead is extrapolated from the last anchor. For
                    // example, an anchor of 12000 ms set 1500 ms ago gives 13500 ms. With a known
                    // length of 13000 ms, the clamp below returns 13000.
                    var ms = (double)_posMs + ((DateTime.UtcNow.Ticks - _posAtUtcTicks) / (double)TimeSpan.TicksPerMillisecond);
                    if (_durMs > 0 && ms > _durMs) ms = _durMs;
                    return TimeSpan.FromMilliseconds(Math.Max(0.0, ms));
                }
            }
        }

        /// <summary>Track length (0 until known).</summary>
        public TimeSpan Duration
        {
            get
            {
                if (_path is null) return TimeSpan.Zero;
                if (OperatingSystem.IsMacOS())
                {
                    return _mac != IntPtr.Zero ? TimeSpan.FromSeconds(SafeMac(flc_sfx_duration)) : TimeSpan.Zero;
                }
                if (!OperatingSystem.IsWindows()) return TimeSpan.Zero;
                lock (_state) return TimeSpan.FromMilliseconds(_durMs);
            }
        }

        /// <summary>Hard-resets the playback cursor to <paramref name="to"/> and re-anchors the clock there.</summary>
        public void Seek(TimeSpan to)
        {
            if (_path is null) return;
            if (OperatingSystem.IsMacOS())
            {
                if (_mac != IntPtr.Zero)
                {
                    try { flc_sfx_seek(_mac, Math.Max(0.0, to.TotalSeconds)); } catch { }
                }
                return;
            }
            if (!OperatingSystem.IsWindows()) return;
            // Negative targets become 0. The target is not clamped to the track length.
            var ms = (int)Math.Max(0, to.TotalMilliseconds);
            // The generation is captured before queueing. A PlayFrom or Stop that comes after this
            // call makes the queued seek a no-op.
            var gen = Volatile.Read(ref _gen);
            lock (_state) { _posMs = ms; _posAtUtcTicks = DateTime.UtcNow.Ticks; }
            PostMci(() =>
            {
                if (gen != Volatile.Read(ref _gen)) return; // file replaced since the seek was queued
                // "play from" both moves the cursor and resumes playback, so a seek always leaves
                // the track playing.
                Mci($"play {_alias} from {ms}");
            });
        }

        private double SafeMac(Func<IntPtr, double> f) { try { return f(_mac); } catch { return 0.0; } }

        private int _gen;
        private bool _playing;
        private long _durMs;
        private long _posMs;
        private long _posAtUtcTicks;
    }

    // ---------------- WAV length by RIFF walk (no decoding) ----------------

    /// <summary>Reads a WAV duration from its RIFF chunks without decoding the audio.</summary>
    private static double ReadWavDurationSeconds(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            using var br = new BinaryReader(fs);
            if (br.ReadUInt32() != 0x46464952) return 0;            // "RIFF"
            // The overall RIFF size is not needed.
            br.ReadUInt32();
            if (br.ReadUInt32() != 0x45564157) return 0;            // "WAVE"
            int byteRate = 0, sampleRate = 0;
            short channels = 0, bitsPerSample = 0;
            long dataSize = 0;
            // The walk stops when fewer than 8 bytes remain for a chunk header.
            while (fs.Position + 8 <= fs.Length)
            {
                var id = br.ReadUInt32();
                var size = br.ReadUInt32();
                if (id == 0x20746D66)        // "fmt "
                {
                    br.ReadUInt16();          // format
                    channels = br.ReadInt16();
                    sampleRate = br.ReadInt32();
                    byteRate = br.ReadInt32();
                    br.ReadUInt16();          // block align
                    bitsPerSample = br.ReadInt16();
                    // A fmt chunk longer than 16 bytes has extra fields, and these are skipped.
                    long rest = size - 16L;
                    if (rest > 0) fs.Seek(rest, SeekOrigin.Current);
                }
                else if (id == 0x61746164)   // "data"
                {
                    dataSize = size;
                    break;
                }
                else
                {
                    // Chunks are padded to an even length, so a 7-byte chunk takes up 8 bytes.
                    fs.Seek(size + (size & 1), SeekOrigin.Current);
                }
            }
            // When the header's byte rate is zero, it is rebuilt from the format, for example
            // 44100 × 2 × (16 / 8) = 176400.
            if (byteRate <= 0 && sampleRate > 0 && channels > 0 && bitsPerSample > 0)
                byteRate = sampleRate * channels * (bitsPerSample / 8);
            if (byteRate > 0 && dataSize > 0)
                return (double)dataSize / byteRate;
        }
        catch { }
        return 0;
    }

    private static void Log(string msg)
    {
        // Logging failures are swallowed so a sound problem never throws to the caller.
        try { FendeNor.Engine.Diagnostics.AppLogger.Trace("[RouletteSfx] " + msg); } catch { }
    }
}
