// Stand-in for the Windows shell's process-wide file-drop hook (files dropped on the overlay from
// Explorer outside Avalonia's own drag and drop). The OS hook is not part of this build, so
// Dropped is never raised here; the views still take ordinary Avalonia drops themselves.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ElteVo.UI.Services;

internal static class WindowsFileDrop
{
    public static event Action<IReadOnlyList<string>>? Dropped { add { } remove { } }

    /// <summary>The file list on the clipboard (Explorer's copy), empty when there is none or off Windows.</summary>
    public static IReadOnlyList<string> GetClipboardFiles()
    {
        var files = new List<string>();
        if (!OperatingSystem.IsWindows() || !OpenClipboard(IntPtr.Zero)) return files;
        try
        {
            var drop = GetClipboardData(CfHdrop);
            if (drop == IntPtr.Zero) return files;
            uint count = DragQueryFile(drop, 0xFFFFFFFF, null, 0);
            for (uint i = 0; i < count; i++)
            {
                var name = new StringBuilder((int)DragQueryFile(drop, i, null, 0) + 1);
                DragQueryFile(drop, i, name, (uint)name.Capacity);
                files.Add(name.ToString());
            }
        }
        finally { CloseClipboard(); }
        return files;
    }

    private const uint CfHdrop = 15;
    [DllImport("user32.dll")] private static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern IntPtr GetClipboardData(uint format);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern uint DragQueryFile(IntPtr drop, uint index, StringBuilder? file, uint size);
}

// Stand-in for the Windows hook that reports an OS drag hovering over the overlay. Without the
// hook HoverChanged is never raised; SuppressOutbound marks the app's own outgoing drags.
internal static class InboundDragWatch
{
    public static event Action<bool>? HoverChanged { add { } remove { } }

    public static bool SuppressOutbound { get; set; }
}
