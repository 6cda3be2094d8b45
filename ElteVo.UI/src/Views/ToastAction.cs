/*
 * Describes one button in a toast: its label, colors chosen by IsPrimary, and a command that runs
 * the click action. Unless closesToast is false, the command then closes the ToastItem linked
 * through Attach.
 */
using System;
using System.Windows.Input;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;

namespace ElteVo.UI.Views
{
    /// <summary>
    /// One slot in a toast's action row.
    /// </summary>
    [ArmDot.Client.HideStrings]
    public sealed class ToastAction
    {
        public string Label { get; }
        public ICommand Invoke { get; }

        /// <summary>Solid accent-tinted fill instead of the default gray.</summary>
        public bool IsPrimary { get; }
        private readonly IBrush _accent;

        /// <summary>
        /// Non-primary brushes are built anew on each read, while primary ones reuse the single
        /// accent brush.
        /// </summary>
        public IBrush Background => IsPrimary ? _accent : New("#181818");
        public IBrush BorderBrush => IsPrimary ? _accent : New("#212121");
        public IBrush Foreground => IsPrimary ? New("#111111") : New("#D2D2C8");

        private ToastItem _item;

        public ToastAction(string label, Action onClick, bool closesToast = true,
                           bool isPrimary = false, IBrush accent = null)
        {
            Label = label;
            IsPrimary = isPrimary;
            _accent = accent ?? New("#FFE765");
            Invoke = new RelayCommand(() =>
            {
                onClick();
                // Until Attach is called _item is null, so the action still runs but nothing is
                // closed.
                if (closesToast) _item?.Close();
            });
        }

        internal void Attach(ToastItem item) => _item = item;

        private static IBrush New(string hex) => new SolidColorBrush(Color.Parse(hex));
    }
}
