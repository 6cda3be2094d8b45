using System;
using System.Collections.Generic;
using NAudio.Midi;

namespace ElteVo.UI.Services;

/// <summary>
/// The viewer-side MIDI relay. This piece lists the MIDI input ports a viewer can pick in
/// Settings &gt; Audio; the relay itself (attach to a viewer stream, forward the chosen port's
/// messages) is the session's piece.
/// </summary>
public partial class RemoteMidiInputRelay
{
    /// <summary>
    /// Names of the MIDI input ports (WinMM). Other systems have no WinMM ports, so the list is
    /// empty there and Settings shows only the bridge entry.
    /// </summary>
    public static IReadOnlyList<string> GetAvailableInputDevices()
    {
        var names = new List<string>();
        if (!OperatingSystem.IsWindows()) return names;
        for (int i = 0; i < MidiIn.NumberOfDevices; i++)
            names.Add(MidiIn.DeviceInfo(i).ProductName);
        return names;
    }
}
