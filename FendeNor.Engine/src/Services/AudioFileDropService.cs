using System;
using System.IO;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Network;

namespace FendeNor.Engine.Services
{
    /// <summary>
    /// Receives an audio/MIDI file from a viewer and drops it into a local
    /// folder on the host. After writing, an optional callback can hand the
    /// file to the DAW; if it doesn't, Explorer is opened with the file
    /// pre-selected so the user can drag it in manually. The ACK we send back
    /// describes which mode landed.
    /// </summary>
    [ArmDot.Client.HideStringsAttribute]
    [ArmDot.Client.ObfuscateControlFlowAttribute]
    public sealed class AudioFileDropService
    {
        /// <summary>
        /// Fires after a drop attempt completes — used by the UI to show a
        /// transient toast ("Kick.wav added to your DAW") so both sides see
        /// confirmation without opening a settings panel.
        /// </summary>
        public event Action<string, int, FileTransferProtocol.AckStatus, string>? DropCompleted;

        /// <summary>
        /// Host-side Enable flag; UI sets this from settings. When false, every
        /// incoming drop is rejected with AckStatus.RejectedDisabled so the
        /// viewer learns the host has audio drops switched off.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Destination folder for dropped files. Defaults to
        /// Documents/ElteVo/AudioDrops.
        /// </summary>
        public string DropFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "ElteVo", "AudioDrops");

        /// <summary>
        /// Callback invoked AFTER the file has been written to disk. Returns
        /// true if the callback already handled loading it into the DAW;
        /// returning false tells us to open Explorer so the user can
        /// drag-and-drop manually.
        /// </summary>
        public Func<string, bool>? AutoDropToFlStudio { get; set; }

        /// <summary>
        /// Process an incoming audio/MIDI file. Sanitises the filename,
        /// whitelists the extension, magic-byte-checks the content, writes to
        /// the drop folder, and reports status back through the
        /// DropCompleted event (so the host can send the corresponding ACK
        /// through whichever transport the viewer is connected on).
        /// </summary>
        public void HandleIncoming(string viewerId, int transferId, string rawFilename, byte[] fileBytes)
        {
            try
            {
                // Checked first so a disabled host rejects without inspecting the name or bytes.
                if (!Enabled)
                {
                    Report(viewerId, transferId, FileTransferProtocol.AckStatus.RejectedDisabled,
                        "Audio file drop is disabled in host settings.");
                    return;
                }

                string? safeName = FileTransferProtocol.SanitiseFilename(rawFilename);
                // A null from the sanitiser means the name is unusable; the raw name is echoed
                // back in the message.
                if (safeName == null)
                {
                    Report(viewerId, transferId, FileTransferProtocol.AckStatus.RejectedFilenameInvalid,
                        $"Filename rejected: '{rawFilename}'");
                    return;
                }

                string ext = Path.GetExtension(safeName);
                if (string.IsNullOrEmpty(ext) || !FileTransferProtocol.AcceptedExtensions.Contains(ext))
                {
                    Report(viewerId, transferId, FileTransferProtocol.AckStatus.RejectedBadFormat,
                        $"Extension '{ext}' not in audio/MIDI whitelist.");
                    return;
                }

                // Runs before any disk write, so a rejected payload never reaches the drop folder.
                // Fewer than four bytes or a null array always fails here.
                if (!HasPlausibleAudioMagic(fileBytes, ext))
                {
                    Report(viewerId, transferId, FileTransferProtocol.AckStatus.RejectedBadFormat,
                        $"Magic-byte mismatch for {ext}.");
                    return;
                }

                // No-op when the folder exists; recreates it if the user deleted it between drops.
                Directory.CreateDirectory(DropFolder);

                // Second-resolution local time only; two drops with the same name in the same
                // second map to one path, and WriteAllBytes overwrites the earlier file. Example:
                // "Kick.wav" at 14:03:09 becomes "Kick_140309.wav".
                string timestamped = $"{Path.GetFileNameWithoutExtension(safeName)}_{DateTime.Now:HHmmss}{ext}";
                string outPath = Path.Combine(DropFolder, timestamped);
                File.WriteAllBytes(outPath, fileBytes);
                AppLogger.Info("AudioFileDrop",
                    $"Audio file received from {viewerId} → {outPath} ({fileBytes.Length:N0} bytes).");

                bool handled = false;
                // The callback's exception is swallowed and counts as not handled, so the file
                // still gets the Explorer fallback and the viewer still gets Success.
                try { handled = AutoDropToFlStudio?.Invoke(outPath) ?? false; }
                catch (Exception ex) { AppLogger.Trace($"[AudioFileDrop] AutoDropToFlStudio threw: {ex.Message}"); }
                // Explorer failures are logged inside the helper and do not change the Success
                // report.
                if (!handled) OpenExplorerWithFileSelected(outPath);

                string msg = handled
                    ? $"'{safeName}' dropped into your DAW."
                    : $"'{safeName}' saved (Explorer opened so you can drag it in).";
                Report(viewerId, transferId, FileTransferProtocol.AckStatus.Success, msg);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("AudioFileDrop", $"HandleIncoming threw: {ex.GetType().Name}: {ex.Message}");
                // Any throw after the checks, such as a failed directory create or write, is
                // reported as FailedSaveError with the raw exception message.
                Report(viewerId, transferId, FileTransferProtocol.AckStatus.FailedSaveError, ex.Message);
            }
        }

        private void Report(string viewerId, int transferId, FileTransferProtocol.AckStatus status, string message)
        {
            // Listener exceptions are dropped here so a failing handler cannot turn a Success into
            // a second FailedSaveError report from the outer catch.
            try { DropCompleted?.Invoke(viewerId, transferId, status, message); }
            catch { /* never let listener exceptions crash the receive loop */ }
        }

        // Lightweight magic-byte validation so a renamed text file or executable
        // can't be written into the user's audio library under a real extension.
        private static bool HasPlausibleAudioMagic(byte[] data, string ext)
        {
            if (data == null || data.Length < 4) return false;
            // Lower-cased so ".WAV" and ".wav" take the same branch regardless of how the
            // whitelist compares case.
            switch (ext.ToLowerInvariant())
            {
                case ".wav":
                case ".aif":
                case ".aiff":
                    {
                        // RIFF (WAV) or FORM (AIFF) chunk header. WAV: "RIFF"; AIFF: "FORM".
                        string head4 = System.Text.Encoding.ASCII.GetString(data, 0, 4);
                        // Either header passes for any of the three extensions, so a RIFF file
                        // named .aiff is accepted.
                        return head4 == "RIFF" || head4 == "FORM";
                    }
                case ".mp3":
                    // ID3 tag at start, or the 11-bit MPEG sync word (FFEx).
                    if (data[0] == (byte)'I' && data[1] == (byte)'D' && data[2] == (byte)'3') return true;
                    // 0xFF followed by a byte whose top three bits are set, e.g. FF FB or FF F3; a
                    // file starting FF 1B fails.
                    if (data[0] == 0xFF && (data[1] & 0xE0) == 0xE0) return true;
                    return false;
                case ".flac":
                    return data[0] == (byte)'f' && data[1] == (byte)'L' && data[2] == (byte)'a' && data[3] == (byte)'C';
                case ".ogg":
                    return data[0] == (byte)'O' && data[1] == (byte)'g' && data[2] == (byte)'g' && data[3] == (byte)'S';
                case ".m4a":
                    // MP4/M4A start with 'ftyp' at offset 4.
                    return data.Length >= 8 && data[4] == (byte)'f' && data[5] == (byte)'t' && data[6] == (byte)'y' && data[7] == (byte)'p';
                case ".wma":
                    // GUID 30 26 B2 75 …  (ASF/WMA header)
                    return data[0] == 0x30 && data[1] == 0x26 && data[2] == 0xB2 && data[3] == 0x75;
                case ".mid":
                case ".midi":
                    return data[0] == (byte)'M' && data[1] == (byte)'T' && data[2] == (byte)'h' && data[3] == (byte)'d';
                default:
                    // Reached only for whitelisted extensions with no case above, which are
                    // accepted on extension alone.
                    return true; // unknown ext already gated against whitelist
            }
        }

        private static void OpenExplorerWithFileSelected(string filePath)
        {
            try
            {
                // /select, highlights the file in the existing Explorer window
                // (or opens a new one focusing the parent folder).
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{filePath}\"");
            }
            catch (Exception ex) { AppLogger.Trace("[AudioFileDrop] Open Explorer failed: " + ex.Message); }
        }
    }
}
