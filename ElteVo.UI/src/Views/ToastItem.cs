/*
 * Holds the bindable state of one toast shown by a ToastWindow: its text, icon, accent brush,
 * action list and a countdown fraction. The constructor attaches each action to the item and wires
 * Dismiss to ask the owner to remove it. Time advances only through Tick, which adds elapsed time
 * against the optional duration and raises change notification for DurationFraction. An item with
 * no duration never expires this way. Close and Dismiss both route removal through the owning
 * window.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Media;
using ArmDot.Client;

namespace ElteVo.UI.Views
{
    // ── ToastItem (ViewModel) ─────────────────────────────────────────────────
    [HideStrings]
    public sealed class ToastItem : INotifyPropertyChanged
    {
        private readonly ToastWindow  _owner;
        /// <summary>
        /// Null means the toast has no countdown; ShowsDuration and Tick both depend on this.
        /// </summary>
        private readonly TimeSpan?    _duration;
        private TimeSpan              _elapsed;

        public string                     Title        { get; }
        public string?                    Description  { get; }
        public string                     IconGlyph    { get; }
        public string?                    IconAsset    { get; }
        public IBrush                     Accent       { get; }
        public ObservableCollection<ToastAction> Actions { get; }

        public bool HasDescription => !string.IsNullOrEmpty(Description);
        public bool HasActions     => Actions.Count > 0;
        public bool HasIconAsset   => !string.IsNullOrEmpty(IconAsset);
        public bool ShowsDuration  => _duration is not null;

        private double _durationFraction = 1.0;
        public  double DurationFraction
        {
            get => _durationFraction;
            private set { _durationFraction = value; OnPropertyChanged(); }
        }

        public ICommand Dismiss { get; }

        internal ToastItem(
            ToastWindow owner,
            string title,
            string? description,
            string iconGlyph,
            string? iconAsset,
            IBrush? accent,
            TimeSpan? duration,
            ToastAction[] actions)
        {
            _owner    = owner;
            Title     = title;
            Description = description;
            IconGlyph = iconGlyph;
            IconAsset = iconAsset;
            // With no accent given, a fixed brush parsed from a hex colour is used, so Accent is
            // never null.
            Accent    = accent ?? new SolidColorBrush(Color.Parse("#C1C2C5"));
            _duration = duration;
            Actions   = new ObservableCollection<ToastAction>(actions);

            // Each action gets a back-reference to this item before it is shown.
            foreach (var a in Actions)
                a.Attach(this);

            Dismiss = new RelayCommand(() => _owner.Remove(this));
        }

        internal bool Tick(TimeSpan delta)
        {
            // Untimed toasts report not-expired on every tick and keep DurationFraction at 1.
            if (_duration is not { } dur) return false;
            _elapsed += delta;
            // The fraction falls linearly and is clamped at zero. For a 5 s duration, 2 s elapsed
            // gives 0.6, and 6 s gives -0.2, which becomes 0.
            DurationFraction = Math.Max(
                0,
                1.0 - (_elapsed.TotalMilliseconds / dur.TotalMilliseconds));
            // Signals expiry to the caller without removing the item itself.
            return _elapsed >= dur;
        }

        internal void Close() => _owner.Remove(this);

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
