/*
 * Runs the upload phase of a roulette round, in which each player is given a list of sound names
 * and supplies one audio file for each. A file arrives by drag-and-drop through
 * TryHandleRouletteUploadDrop or through the picker in BrowseForSoundAsync. Both paths go through
 * SetUploadedSound, which validates the file, updates the _rrUp* fields, rebuilds the phase UI and
 * starts UploadAndShareSound. A generation counter stops a late upload result from changing the
 * card the player has moved on to. RrUploadNext moves _rrUpIndex forward, and after the last sound
 * it marks the player as done and announces it to the lobby. Kit sounds from this player or from
 * downloads go through AddKitSound, which keeps a slot-to-path map and a separate list that
 * records the order slots first appeared.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using ElteVo.UI.Controls;
using ElteVo.Services.SignalRService;
using ElteVo.UI.Services;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.UI.Views.Tabs
{
    public partial class GamesView : UserControl, ITabOverlayPrewarm
    {
        /// <summary>
        /// Clears the strip and rebuilds it on every call, with one row per entry in _rrPlayers in
        /// list order. The host is matched by username without regard to case.
        /// </summary>
        private void BuildPlayersStrip()
        {
            RoulettePlayersStrip.Children.Clear();
            foreach (var p in _rrPlayers)
            {
                bool isMe = IsMe(p);
                bool isHost = string.Equals(p, _rrHostUsername, StringComparison.OrdinalIgnoreCase);
                // Each row is a three-column grid: the avatar goes in the Auto column, the name
                // takes the star column, and the check mark goes in the last Auto column.
                var (display, color, pfp) = Avatars.Resolve(p, null);

                // Row: avatar ⇒ nametag ⇒ ✓
                var row = new Border
                {
                    Background = Brushes.Transparent,
                    Margin = new Thickness(0, 0, 0, 2),
                    CornerRadius = new CornerRadius(4),
                    Height = 46
                };

                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

                var avatarSlot = new Grid { Width = 32, Height = 32, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ClipToBounds = false };
                // The local player's own row passes null instead of the username to the cosmetics
                // and name-brush lookups. The host crown is stacked in the same 32x32 cell, and
                // ClipToBounds is off so it can reach past that cell.
                avatarSlot.Children.Add(Avatars.BuildWithCosmetics(display, color, pfp, isMe ? null : p, 32, true));
                if (isHost)
                {
                    avatarSlot.Children.Add(BuildHostCrown(32));
                }

                Grid.SetColumn(avatarSlot, 0);
                grid.Children.Add(avatarSlot);

                var nameTag = new TextBlock
                {
                    Text = display,
                    Foreground = Avatars.ResolveNameBrush(isMe ? null : p, RrBrush(0xDC, 0xDC, 0xD2)),
                    FontWeight = FontWeight.Bold,
                    FontSize = 12.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 10, 0)
                };
                Grid.SetColumn(nameTag, 1);
                grid.Children.Add(nameTag);

                // The local player counts as uploaded as soon as _rrUpAllDone is set, even if
                // their name is not in the set. Everyone else counts only once their name is in
                // _rrUploadedPlayers. The check mark is drawn only during the Upload phase.
                bool uploaded = (isMe && _rrUpAllDone) || _rrUploadedPlayers.Contains(p);
                if (_rrPhase == RrPhase.Upload && uploaded)
                {
                    var check = new TextBlock
                    {
                        Text = "✓",
                        // Emerald, reserved for "set/ready" states
                        Foreground = RrBrush(0x44, 0xB7, 0x7F),
                        FontWeight = FontWeight.Bold,
                        FontSize = 14,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 10, 0)
                    };
                    Grid.SetColumn(check, 2);
                    grid.Children.Add(check);
                }

                row.Child = grid;
                RoulettePlayersStrip.Children.Add(row);
            }
        }

        private void BuildUploadFlow()
        {
            // The method adds to RoulettePhaseHost without clearing it. _rrUpCard is reset first
            // so that it is still null when the waiting card is shown instead.
            _rrUpCard = null;

            // Nothing to upload / all done / odd index → waiting card
            if (_rrMySounds.Count == 0 || _rrUpAllDone || _rrUpIndex >= _rrMySounds.Count)
            {
                // The flag is recalculated from the list and the index alone. For example, an
                // empty list or index 3 with 3 sounds makes it true.
                _rrUpAllDone = _rrMySounds.Count == 0 || _rrUpIndex >= _rrMySounds.Count;
                RoulettePhaseHost.Children.Add(BuildUploadWaiting());
                return;
            }

            string soundName = _rrMySounds[_rrUpIndex];

            var card = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 18, 0, 0)
            };

            // The header counts from one, so with three sounds, index 0 shows "SOUND 1 OF 3".
            card.Children.Add(new TextBlock
            {
                Text = $"SOUND {_rrUpIndex + 1} OF {_rrMySounds.Count}",
                Foreground = RrBrush(0x7E, 0x7E, 0x76),
                FontWeight = FontWeight.Bold,
                FontSize = 10.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6)
            });
            card.Children.Add(new TextBlock
            {
                Text = soundName,
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                FontSize = 30,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 16)
            });

            // Click-or-drop zone
            var drop = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 18, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Background = Brushes.Transparent
            };
            drop.Children.Add(RrDropGlyph(_rrUpDropped, 66));
            drop.Children.Add(new TextBlock
            {
                Text = _rrUpDropped ? (Path.GetFileName(_rrUpFile) ?? "Sound ready") : "Drag & drop your sound",
                Foreground = _rrUpDropped ? RrBrush(0x6C, 0xCF, 0x9E) : RrBrush(0xAA, 0xAA, 0xA2),
                FontWeight = FontWeight.SemiBold,
                FontSize = 17,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                Margin = new Thickness(0, 14, 0, 0),
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                MaxWidth = 320
            });
            drop.Children.Add(new TextBlock
            {
                Text = _rrUpUploading ? "Uploading your sound… please wait"
                     : _rrUpDropped ? "Press Next to lock it in"
                     : "Drop it anywhere in this tab · or click to browse · audio only",
                Foreground = RrBrush(0x9A, 0x9A, 0xA0),
                FontSize = 11.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 300,
                Margin = new Thickness(0, 6, 0, 0)
            });
            // A click anywhere in the zone opens the picker. BrowseForSoundAsync catches all of
            // its own exceptions.
            drop.PointerReleased += (_, _) => BrowseForSoundAsync();
            card.Children.Add(drop);

            // Inline error / audio-only notice
            if (!string.IsNullOrEmpty(_rrUpError))
            {
                card.Children.Add(new TextBlock
                {
                    Text = _rrUpError,
                    Foreground = RrBrush(0xE5, 0x4B, 0x4B),
                    FontSize = 11.5,
                    Margin = new Thickness(0, 10, 0, 0),
                    TextAlignment = Avalonia.Media.TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }

            // This selects the "Finish" label. With three sounds, that happens at index 2.
            bool last = _rrUpIndex == _rrMySounds.Count - 1;
            var next = new Button
            {
                Content = _rrUpUploading ? "Uploading…"
                        : last ? "Finish"
                        : "Next",
                Height = 36,
                MinWidth = 140,
                Margin = new Thickness(0, 16, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontWeight = FontWeight.Bold,
                FontSize = 12.5,
                IsEnabled = _rrUpDropped && !_rrUpUploading
            };
            next.Classes.Add("go");
            next.Click += (_, _) => RrUploadNext();
            card.Children.Add(next);

            // The active card is kept in a field so other members can reach it. The field stays
            // null while the waiting card is showing.
            _rrUpCard = card;
            RoulettePhaseHost.Children.Add(card);
        }

        private Control BuildUploadWaiting()
        {
            int total = _rrPlayers.Count;
            // Uses the same "uploaded" rule as the players strip. For example, with 4 players
            // where two names are in the set and the local player is done, the count is 3/4.
            int done = _rrPlayers.Count(p => (IsMe(p) && _rrUpAllDone) || _rrUploadedPlayers.Contains(p));

            var box = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 40, 0, 0)
            };
            box.Children.Add(new TextBlock
            {
                Text = "✓",
                // Emerald, reserved for "set/ready" states
                Foreground = RrBrush(0x44, 0xB7, 0x7F),
                FontWeight = FontWeight.Bold,
                FontSize = 34,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            });
            box.Children.Add(new TextBlock
            {
                Text = _rrMySounds.Count == 0 ? "No sounds for you this round" : "Your sounds are in",
                Foreground = RrBrush(0xEC, 0xEC, 0xE4),
                FontWeight = FontWeight.Bold,
                FontSize = 17,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            // Stored in a field so the status line can still be reached after the box has been
            // returned.
            _rrUploadWaitingText = new TextBlock
            {
                Text = UploadWaitingText(done, total),
                Foreground = _rrUploadGraceStarted ? RrBrush(0xFF, 0xE7, 0x65) : RrBrush(0x85, 0x85, 0x7B),
                FontSize = 12,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                MaxWidth = 320,
                Margin = new Thickness(0, 8, 0, 0)
            };
            box.Children.Add(_rrUploadWaitingText);
            return box;
        }

        private string UploadWaitingText(int done, int total)
        {
            // The grace countdown message takes priority over the progress count.
            if (_rrUploadGraceStarted)
            {
                return "Everyone's in - starting in " + RrFmt(_rrSecondsLeft);
            }
            // With only one player there is nobody to wait for, so the count is left out.
            if (total > 1)
            {
                return $"Waiting for the others to submit their sounds… ({done}/{total} done)";
            }
            return "Waiting for the round to continue…";
        }

        /// <summary>
        /// A file was dropped while a round is showing — feeds it to the
        /// upload step (or the render step). True when the drop was handled.
        /// </summary>
        internal bool TryHandleRouletteUploadDrop(string[] files)
        {
            // Returning false tells the caller the drop was not used here. That happens when no
            // round is active, the user is spectating, or the round view is hidden.
            if (!_rrActive || _rrIsSpectator || !RouletteRoundView.IsVisible || !IsEffectivelyVisible)
            {
                return false;
            }

            if (_rrPhase == RrPhase.Upload)
            {
                // Once every sound is in, the drop is still reported as handled, so it is consumed
                // but does nothing.
                if (_rrUpAllDone || _rrMySounds.Count == 0 || _rrUpIndex >= _rrMySounds.Count)
                {
                    return true;                 // my work is done — swallow drops
                }
                // Only the first dropped file is used. The confirmation sound plays even for an
                // empty drop, and SetUploadedSound can still reject the file afterwards and play
                // its own rejection sound.
                if (files != null && files.Length > 0)
                {
                    SetUploadedSound(files[0]);
                }
                PlayRouletteDropConfirm();
                return true;
            }

            if (_rrPhase == RrPhase.Render)
            {
                // In the Render phase the file goes to the beat step instead of the sound step.
                if (files != null && files.Length > 0)
                {
                    SetUploadedBeat(files[0]);
                }
                PlayRouletteDropConfirm();
                return true;
            }
            // Drops in any other phase are not handled.
            return false;
        }

        /// <summary>
        /// Opens an audio-only file picker — the fallback for clicking the
        /// drop zone.
        /// </summary>
        private async Task BrowseForSoundAsync()
        {
            try
            {
                // If no top level or storage provider is available, no picker opens.
                var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
                if (storage == null)
                {
                    return;
                }
                var files = await storage.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = "Choose your sound",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new Avalonia.Platform.Storage.FilePickerFileType("Audio files")
                        {
                            // This filter only narrows what the picker lists. SetUploadedSound
                            // still checks the file itself with RrIsAudioFile.
                            Patterns = new[] { "*.wav", "*.mp3", "*.flac", "*.ogg", "*.m4a" }
                        }
                    }
                });
                // A cancelled picker returns no files, and TryGetLocalPath can return null for an
                // item that is not local. In both cases nothing happens.
                string path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
                if (!string.IsNullOrEmpty(path))
                {
                    SetUploadedSound(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes a picked or dropped file as the current sound: rejects
        /// non-audio files, otherwise starts its upload right away.
        /// </summary>
        private void SetUploadedSound(string path)
        {
            // Blank paths are ignored without any message.
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            // Uploads only happen during the Upload phase.
            if (_rrPhase != RrPhase.Upload || _rrUpIndex >= _rrMySounds.Count)
            {
                return;
            }
            // On rejection, the error is set and the card is rebuilt. Any file accepted earlier,
            // along with its dropped state, is left as it was.
            if (!RrIsAudioFile(path))
            {
                _rrUpError = "Only audio files are accepted (WAV, MP3, FLAC, OGG, M4A…).";
                RouletteSfx.PlayOneShot("Downvoted.wav", 0.9);
                BuildRoulettePhaseUI();
                return;
            }

            // The guard above already excludes an index past the end, so the empty-name fallback
            // is only reached for a negative index.
            string soundName = (_rrUpIndex >= 0 && _rrUpIndex < _rrMySounds.Count)
                ? _rrMySounds[_rrUpIndex] : "";

            _rrUpError = null;
            _rrUpFile = path;
            _rrUpDropped = true;
            _rrUpUploading = true;
            // Each accepted file gets a new generation number. For example, if A is dropped (gen
            // 1) and then B is dropped (gen 2) before A's upload finishes, A's completion sees 2
            // instead of 1 and leaves the card alone.
            int gen = ++_rrUpUploadGen;

            RouletteSfx.PlayOneShot("sucessfuluploadsound.wav", 0.85);
            // The card is rebuilt before the upload starts, so "Uploading…" and the disabled
            // button appear straight away.
            BuildRoulettePhaseUI();

            // This is an async void call, so control comes back here at its first await and the
            // upload continues in the background.
            UploadAndShareSound(soundName, path, gen);
        }

        /// <summary>
        /// "Next" pressed — animates the card out, advances, then announces
        /// completion once the last sound has been locked in.
        /// </summary>
        private void RrUploadNext()
        {
            // This repeats the button's enable condition, so a click that arrives during an upload
            // has no effect.
            if (!_rrUpDropped || _rrUpUploading)
            {
                return;
            }
            AnimateUploadCardOut(() =>
            {
                // State is reset inside the completion callback, so the card only changes after
                // the card-out animation has finished.
                _rrUpIndex++;
                _rrUpDropped = false;
                _rrUpUploading = false;
                _rrUpFile = null;
                _rrUpError = null;
                // Moving past the last sound marks the local player as done, adds their name to
                // the set, and refreshes the strip so their check mark appears.
                if (_rrUpIndex >= _rrMySounds.Count)
                {
                    _rrUpAllDone = true;
                    string me = MeName;
                    if (!string.IsNullOrEmpty(me))
                    {
                        _rrUploadedPlayers.Add(me);
                    }
                    RouletteSfx.PlayOneShot("sucessfullupload.wav", 0.95);
                    if (!string.IsNullOrEmpty(_rrLobbyId))
                    {
                        // The "uploaded" notice is sent only when the player is in a lobby.
                        SendRoundMessage("uploaded", new { user = me });
                    }
                    BuildPlayersStrip();
                    MaybeStartUploadGrace();
                }
                // Rebuilding shows either the next sound's card or the waiting card, depending on
                // the new index.
                BuildRoulettePhaseUI();
                AnimateUploadCardIn();
            });
        }

        /// <summary>
        /// Uploads one sound to the backend and, on success, relays it to the
        /// whole lobby. <paramref name="gen"/> guards against a late
        /// completion landing after the player moved on.
        /// </summary>
        private async void UploadAndShareSound(string slot, string localPath, int gen)
        {
            bool ok = false;
            try
            {
                // The local file joins this player's own kit before the upload begins, and it
                // stays there whether or not the upload succeeds.
                AddKitSound(slot, localPath);                        // our own card lights up too
                var result = await ElteVo.Program.ChatFiles.UploadAsync(localPath);
                // The upload counts as a success only if there is a result, it has no error, and
                // it has a non-empty file id.
                if (result != null && string.IsNullOrEmpty(result.Error) && !string.IsNullOrEmpty(result.FileId))
                {
                    ok = true;
                    string uploader = ElteVo.Services.SignalRService.SignalRService.Instance.CurrentUserId ?? "";
                    // The uploader id, file id and file name are recorded under the slot. The
                    // lobby message carries the same owner, fileId and name values that
                    // DownloadKitSound takes as parameters.
                    _rrKitRefs[slot] = (uploader, result.FileId, Path.GetFileName(localPath));
                    if (!string.IsNullOrEmpty(_rrLobbyId))
                    {
                        SendRoundMessage("sound", new
                        {
                            slot,
                            owner = uploader,
                            fileId = result.FileId,
                            name = Path.GetFileName(localPath),
                            size = result.Size
                        });
                    }
                }
                else
                {
                    // On failure, ok stays false, and the UI callback below turns that into an
                    // error the player can see.
                    AppLogger.Trace("[Roulette] sound upload failed (" + slot + "): " + (result?.Error ?? "no result"));
                }
            }
            catch (Exception ex)
            {
                AppLogger.Trace("[Roulette] UploadAndShareSound failed: " + ex.Message);
            }

            // The UI update is posted to the UI thread and runs after both success and failure.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // A different generation means a newer file was accepted. A different phase means
                // the round has moved on. In either case the result is ignored.
                if (gen != _rrUpUploadGen || _rrPhase != RrPhase.Upload)
                {
                    return;                                          // player moved on already
                }
                _rrUpUploading = false;
                if (!ok)
                {
                    // Clearing the dropped state disables Next and asks for the file again. The
                    // kit entry added before the upload is kept.
                    _rrUpDropped = false;
                    _rrUpFile = null;
                    _rrUpError = "Upload failed - drop the sound again.";
                    RouletteSfx.PlayOneShot("Downvoted.wav", 0.9);
                }
                BuildRoulettePhaseUI();
            });
        }

        /// <summary>
        /// Plays a kit sound through the preview player.
        /// </summary>
        private void PlayKitPreview(string localPath)
        {
            try
            {
                // A missing path or file is skipped without a message. Any exception from the
                // player is only logged.
                if (string.IsNullOrEmpty(localPath) || !File.Exists(localPath))
                {
                    return;
                }
                _rrPreviewPlayer.Play(localPath, 0.9);
            }
            catch (Exception ex)
            {
                AppLogger.Trace("[Roulette] preview failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Pulls the original sound file from its uploader and adds it to the
        /// kit. If the download fails the sound simply stays absent.
        /// </summary>
        private async void DownloadKitSound(string slot, string ownerId, string fileId, string name)
        {
            try
            {
                // Without a file id and an owner there is nothing to download, so the sound is
                // simply left out of the kit.
                if (string.IsNullOrEmpty(fileId) || string.IsNullOrEmpty(ownerId))
                {
                    return;
                }
                string ext = Path.GetExtension(name);
                // Any extension that is not on the audio list, including a missing one, is
                // replaced with .wav.
                if (string.IsNullOrEmpty(ext) || !RrAudioExtensions.Contains(ext))
                {
                    ext = ".wav";
                }
                // Characters in the slot that are not letters or digits become underscores. For
                // example, "Kick 1" becomes "Kick_1".
                string safe = new string((slot ?? "sound").Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
                string kitDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(RrKitDir()));
                string dest = Path.GetFullPath(Path.Combine(kitDir, safe + "_" + fileId + ext));
                string destDir = Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(dest) ?? "");
                // The file id is put into the path as it is. The full path is normalised and its
                // folder compared with the kit folder, so an id containing separators or ".." that
                // would land the file elsewhere is skipped.
                if (!string.Equals(destDir, kitDir, StringComparison.OrdinalIgnoreCase))
                {
                    AppLogger.Trace("[Roulette] kit download skipped, invalid file id (" + slot + ")");
                    return;
                }
                // A file already in the kit folder is reused without downloading it again.
                if (!File.Exists(dest))
                {
                    if (!await ElteVo.Program.ChatFiles.DownloadAsync(ownerId, fileId, dest))
                    {
                        AppLogger.Trace("[Roulette] kit download failed (" + slot + ")");
                        return;
                    }
                }
                // A null slot is passed on as empty, so AddKitSound names the entry after the
                // file.
                AddKitSound(slot ?? "", dest);
            }
            catch (Exception ex)
            {
                AppLogger.Trace("[Roulette] DownloadKitSound failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds or replaces a kit entry on the UI thread and refreshes the
        /// produce view when it is showing.
        /// </summary>
        private void AddKitSound(string slot, string localPath)
        {
            // Calls from other threads are re-posted to the UI thread and return at once, so the
            // kit collections are only changed on the UI thread.
            if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() => AddKitSound(slot, localPath));
                return;
            }
            if (string.IsNullOrEmpty(slot))
            {
                // An empty slot falls back to the file name without its extension. For example,
                // "Kick_1_abc.wav" becomes "Kick_1_abc".
                slot = Path.GetFileNameWithoutExtension(localPath) ?? "Sound";
            }
            // Only new slots are added to the order list, so replacing an existing slot keeps its
            // position.
            if (!_rrKitFiles.ContainsKey(slot))
            {
                _rrKitOrder.Add(slot);
            }
            _rrKitFiles[slot] = localPath;
            // The phase UI is rebuilt only while the Produce view is showing.
            if (_rrActive && _rrPhase == RrPhase.Produce)
            {
                BuildRoulettePhaseUI();
            }
        }
    }
}
