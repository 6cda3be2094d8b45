/*
 * Accumulates elapsed time per named section. A caller takes a timestamp from Begin and passes it
 * with a name to End, which adds the Stopwatch ticks, a call count and the longest single span
 * into that name's slot. ReportAndReset reads and zeroes each slot under its own lock and formats
 * the costliest names into one line, so each report covers only the time since the previous one.
 * Begin yields 0 while disabled and End ignores 0, so a span begun while disabled is never
 * counted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace ElteVo.UI.Diagnostics;

/// <summary>
/// 輕量量測器：只有 <see cref="Enabled"/> 為 true 時才會記時，關著時
/// <see cref="Begin"/> 直接回傳 0、<see cref="End"/> 立刻 return。
/// </summary>
internal static class TickProfiler
{
    /// <summary>是否記時。</summary>
    public static volatile bool Enabled;

    /// <summary>傳回開始計數的時戳（未開啟時為 0），交還給 <see cref="End"/>。</summary>
    public static long Begin() => Enabled ? Stopwatch.GetTimestamp() : 0;

    public static void End(string name, long begunAt)
    {
        if (begunAt == 0 || !Enabled) return;
        var elapsed = Stopwatch.GetTimestamp() - begunAt;
        // Each name gets its slot on first use and is locked on its own, so different names never
        // contend. Names are compared ordinally.
        var slot = _slots.GetOrAdd(name, _ => new Slot());
        lock (slot)
        {
            slot.ElapsedTicks += elapsed;
            slot.Count++;
            if (elapsed > slot.MaxTicks) slot.MaxTicks = elapsed;
        }
    }

    /// <summary>印出目前為止各標記的累積耗時（毫秒、次數、最久一次），然後全部歸零，
    /// 下一次呼叫就只算那段時間。</summary>
    public static string ReportAndReset(int top = 6)
    {
        // With a Frequency of 10,000,000, msPerTick is 0.0001, so 25,000,000 accumulated ticks
        // report as 2500 ms.
        var msPerTick = 1000.0 / Stopwatch.Frequency;
        var rows = new List<(string Name, double Ms, int Count, double MaxMs)>();
        foreach (var kv in _slots)
        {
            var slot = kv.Value;
            double ms; int count; double maxMs;
            lock (slot)
            {
                ms = slot.ElapsedTicks * msPerTick;
                count = slot.Count;
                maxMs = slot.MaxTicks * msPerTick;
                slot.ElapsedTicks = 0; slot.Count = 0; slot.MaxTicks = 0;
            }
            if (count > 0) rows.Add((kv.Key, ms, count, maxMs));
        }
        if (rows.Count == 0) return "(no instrumented ticks ran)";
        rows.Sort((a, b) => b.Ms.CompareTo(a.Ms));
        var sb = new StringBuilder();
        for (int i = 0; i < rows.Count && i < top; i++)
        {
            if (i > 0) sb.Append("  ·  ");
            var r = rows[i];
            sb.Append(r.Name).Append(' ').Append(r.Ms.ToString("F0")).Append("ms/")
              .Append(r.Count).Append("x (max ").Append(r.MaxMs.ToString("F1")).Append("ms)");
        }
        return sb.ToString();
    }

    private sealed class Slot { public long ElapsedTicks; public int Count; public long MaxTicks; }
    private static readonly ConcurrentDictionary<string, Slot> _slots = new(StringComparer.Ordinal);
}
