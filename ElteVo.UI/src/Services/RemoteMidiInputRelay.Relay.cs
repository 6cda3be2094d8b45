using System;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Network;
using NAudio.Midi;

namespace ElteVo.UI.Services;

/// <summary>
/// The relay itself: opens the MIDI input port chosen in Settings (WinMM, Windows only) and sends
/// each short message to the host over the attached viewer link, where it reaches the host's MIDI
/// output. Other systems have no ports (see <see cref="GetAvailableInputDevices"/>), so a chosen
/// port is reported as not found.
/// </summary>
public partial class RemoteMidiInputRelay : IDisposable
{
    private readonly object _gate = new();
    private StreamViewer? _viewer;
    private MidiIn? _input;
    private string? _openName;
    private bool _disposed;

    /// <summary>Problems worth telling the user (port missing or failing to open).</summary>
    public event Action<string>? StatusChanged;

    public RemoteMidiInputRelay() { }

    /// <summary>Sends to this viewer link from now on (a reconnect attaches the new one).</summary>
    public void AttachViewer(StreamViewer? viewer)
    {
        lock (_gate) _viewer = viewer;
    }

    /// <summary>Opens <paramref name="deviceName"/> when enabled; closes the port when disabled or unnamed.</summary>
    public void Configure(bool enabled, string? deviceName)
    {
        if (_disposed) return;
        if (!enabled || string.IsNullOrWhiteSpace(deviceName))
        {
            Close();
            return;
        }
        if (_input != null && string.Equals(_openName, deviceName, StringComparison.Ordinal)) return;
        Close();

        int index = FindInput(deviceName);
        if (index < 0)
        {
            StatusChanged?.Invoke($"MIDI input \"{deviceName}\" was not found.");
            return;
        }
        try
        {
            var input = new MidiIn(index);
            input.MessageReceived += OnMessage;
            input.Start();
            lock (_gate) { _input = input; _openName = deviceName; }
            AppLogger.Info("RemoteMidi", $"Relaying MIDI input \"{deviceName}\" to the host.");
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"Could not open MIDI input \"{deviceName}\": {ex.Message}");
        }
    }

    private static int FindInput(string name)
    {
        var names = GetAvailableInputDevices();
        for (int i = 0; i < names.Count; i++)
            if (string.Equals(names[i], name, StringComparison.Ordinal)) return i;
        return -1;
    }

    private void OnMessage(object? sender, MidiInMessageEventArgs e)
    {
        StreamViewer? viewer;
        lock (_gate) viewer = _viewer;
        if (viewer is null) return;
        int raw = e.RawMessage;
        try { viewer.SendMidi((byte)(raw & 0xFF), (byte)((raw >> 8) & 0x7F), (byte)((raw >> 16) & 0x7F)); }
        catch (Exception ex) { AppLogger.Trace("[RemoteMidi] send failed: " + ex.Message); }
    }

    private void Close()
    {
        MidiIn? input;
        lock (_gate) { input = _input; _input = null; _openName = null; }
        if (input is null) return;
        input.MessageReceived -= OnMessage;
        try { input.Stop(); } catch { }
        try { input.Dispose(); } catch { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Close();
        lock (_gate) _viewer = null;
    }
}
