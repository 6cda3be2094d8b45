/*
 * Builds and runs a modal dialog where the user types a bug report and submits it. Show opens the
 * modal through SettingsModal, fills its body with a heading, a multi-line text box and
 * Cancel/Send buttons, and wires their handlers. A static flag shared by Show and those handlers
 * stops a second dialog from opening while one is up. Sending disables the controls and awaits
 * BugReportService.SubmitAsync. It then either closes the dialog with a success notice or restores
 * the controls and shows an error.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ArmDot.Client;
using ElteVo.Services;
using ElteVo.Utils;
using ElteVo.UI.Diagnostics;

namespace ElteVo.UI.Controls
{
    [ObfuscateControlFlow]
    [HideStrings]
    internal static class BugReportPopup
    {
        /// <summary>
        /// Guards against opening a second report dialog; it is cleared by Cancel, a backdrop click
        /// and a successful send.
        /// </summary>
        private static bool _open;

        public static void Show()
        {
            if (_open)
                return;

            var modal = SettingsModal.Open(440, () => { _open = false; return true; });
            // A null result means no dialog was opened, so the flag stays false and a later call
            // can try again.
            if (modal == null)
                return;

            // Set only once a modal really exists.
            _open = true;
            var body = modal.Value.Body;
            Action close = modal.Value.Close;

            body.Children.Add(SettingsModal.Heading("Send a bug report"));
            body.Children.Add(SettingsModal.SubText(
                "Tell us what went wrong. Your session logs are attached automatically. No need to copy anything."));

            var input = new TextBox
            {
                MinHeight = 130,
                MaxHeight = 220,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                Padding = new Thickness(8),
                Background = new SolidColorBrush(SettingsModal.Field),
                Foreground = new SolidColorBrush(SettingsModal.Title),
                BorderBrush = new SolidColorBrush(SettingsModal.Hairline),
                BorderThickness = new Thickness(1),
                CaretBrush = new SolidColorBrush(SettingsModal.Title)
            };
            body.Children.Add(input);

            var buttons = SettingsModal.ButtonRow();
            var cancel = SettingsModal.ActionButton("Cancel", false, 96);
            cancel.Click += (_, __) => { _open = false; close(); };
            buttons.Children.Add(cancel);

            var send = SettingsModal.ActionButton("Send report", true, 120);
            buttons.Children.Add(send);
            body.Children.Add(buttons);

            send.Click += async (_, __) =>
            {
                // A null text becomes empty, and whitespace-only input such as "  \n " trims to
                // length 0, so nothing is sent and the box just regains focus.
                var text = (input.Text ?? string.Empty).Trim();
                if (text.Length == 0)
                {
                    try { input.Focus(); } catch { }
                    return;
                }

                send.IsEnabled = false;
                input.IsEnabled = false;
                // The original label is kept so the failure path can put it back.
                var sendOld = send.Content;
                send.Content = "Sending…";

                bool ok = false;
                // An exception is logged and leaves ok false, so it takes the same failure path as
                // a false result.
                try { ok = await BugReportService.SubmitAsync(text); }
                catch (Exception ex) { UiLog.Add("[BugReport] send error: " + ex.Message); }

                if (ok)
                {
                    // Cleared before closing so a later Show can open a fresh dialog.
                    _open = false;
                    close();
                    try
                    {
                        NotificationManager.Success("Bug report sent",
                            "Thanks. Your report and logs were sent to the team.");
                    }
                    catch { }
                    return;
                }

                // On failure the controls come back with the typed text kept, so the user can
                // retry.
                send.IsEnabled = true;
                input.IsEnabled = true;
                send.Content = sendOld;
                try
                {
                    NotificationManager.Error("Couldn't send report",
                        "We couldn't reach the server. Check your connection and try again.");
                }
                catch { }
            };

            // Focus is posted at Loaded priority so it runs after the newly added controls are
            // loaded, and any focus error is ignored.
            Dispatcher.UIThread.Post(() =>
            {
                try { input.Focus(); } catch { }
            }, DispatcherPriority.Loaded);
        }
    }
}
