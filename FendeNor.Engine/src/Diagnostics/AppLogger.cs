using System.Collections.Concurrent;

namespace FendeNor.Engine.Diagnostics;

/// <summary>
/// Process-wide file logger. Lines are queued and written by one background thread to
/// logs/ElteVo-yyyyMMdd.log under the per-user app data folder; Fatal lines also go to Fatal.log.
/// Thread-safe and never throws.
/// </summary>
public static class AppLogger
{
    private static readonly BlockingCollection<(string File, string Line)> Queue = new();
    private static readonly ManualResetEventSlim Idle = new(true);
    private static readonly object StartGate = new();
    private static Thread? _writer;

    /// <summary>Folder that holds the log files.</summary>
    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "ElteVo", "logs");

    /// <summary>Path of today's log file.</summary>
    public static string CurrentLogPath => Path.Combine(LogDirectory, $"ElteVo-{DateTime.Now:yyyyMMdd}.log");

    /// <summary>Raised for every line, on the calling thread (the UI mirrors lines into its own log).</summary>
    public static event Action<string>? LineWritten;

    public static void Trace(string message) => Write("TRACE", null, message);
    public static void Info(string category, string message) => Write("INFO", category, message);
    public static void Warn(string category, string message) => Write("WARN", category, message);
    public static void Error(string category, string message) => Write("ERROR", category, message);

    public static void Fatal(string category, string message)
    {
        Write("FATAL", category, message);
        Enqueue(Path.Combine(LogDirectory, "Fatal.log"), Format("FATAL", category, message));
    }

    /// <summary>Blocks until every queued line is on disk or <paramref name="timeoutMs"/> passes.</summary>
    public static void FlushNow(int timeoutMs)
    {
        try { Idle.Wait(timeoutMs); } catch { }
    }

    /// <summary>The last <paramref name="maxChars"/> characters of today's log.</summary>
    public static string ReadRecent(int maxChars)
    {
        try
        {
            FlushNow(1000);
            string text = File.Exists(CurrentLogPath) ? File.ReadAllText(CurrentLogPath) : "";
            return text.Length > maxChars ? text[^maxChars..] : text;
        }
        catch { return ""; }
    }

    private static string Format(string level, string? category, string message) =>
        category == null
            ? $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}"
            : $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{category}] {message}";

    private static void Write(string level, string? category, string message)
    {
        try
        {
            string line = Format(level, category, message);
            Enqueue(CurrentLogPath, line);
            LineWritten?.Invoke(line);
        }
        catch { }
    }

    private static void Enqueue(string file, string line)
    {
        try
        {
            EnsureWriter();
            lock (StartGate) { Idle.Reset(); Queue.Add((file, line)); }
        }
        catch { }
    }

    private static void EnsureWriter()
    {
        if (_writer != null) return;
        lock (StartGate)
        {
            if (_writer != null) return;
            _writer = new Thread(WriteLoop) { IsBackground = true, Name = "AppLogger" };
            _writer.Start();
        }
    }

    private static void WriteLoop()
    {
        while (true)
        {
            try
            {
                var first = Queue.Take();
                var batch = new List<(string File, string Line)> { first };
                while (Queue.TryTake(out var more)) batch.Add(more);
                Directory.CreateDirectory(LogDirectory);
                foreach (var group in batch.GroupBy(b => b.File))
                    File.AppendAllLines(group.Key, group.Select(g => g.Line));
            }
            catch { }
            lock (StartGate) { if (Queue.Count == 0) Idle.Set(); }
        }
    }
}
