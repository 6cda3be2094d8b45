/*
 * Keeps the last 2000 time-stamped log lines under one lock for any thread. After each Add or
 * Clear it posts Changed to the Avalonia UI thread, where handlers can read Snapshot.
 */
using System;
using System.Collections.Generic;
using ArmDot.Client;
using Avalonia.Threading;

namespace ElteVo.UI.Diagnostics;

/// <summary>診斷紀錄：保留最近的紀錄行，每次變動後在 UI 執行緒發出 <see cref="Changed"/>。</summary>
[HideStrings]
[ObfuscateControlFlow]
public static class UiLog
{
    private const int Cap = 2000;
    private static readonly object Gate = new();
    private static readonly List<string> Lines = [];

    public static event Action? Changed;

    public static void Add(string line)
    {
        // Trimming after the add keeps the list at Cap: adding the 2001st line removes the oldest
        // one.
        lock (Gate) { Lines.Add($"[{DateTime.Now:HH:mm:ss.fff}] {line}"); if (Lines.Count > Cap) Lines.RemoveRange(0, Lines.Count - Cap); }
        Dispatcher.UIThread.Post(() => Changed?.Invoke());
    }

    public static string Snapshot() { lock (Gate) return string.Join(Environment.NewLine, Lines); }
    public static void Clear() { lock (Gate) Lines.Clear(); Dispatcher.UIThread.Post(() => Changed?.Invoke()); }
}
