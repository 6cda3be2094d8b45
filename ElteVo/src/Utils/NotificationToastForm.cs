using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ElteVo.Utils;

namespace ElteVo.UI;

/// <summary>One toast raised through <see cref="NotificationManager"/>: its text, kind, lifetime and buttons.</summary>
public sealed class NotificationToastForm
{
    public enum NotificationType { Info, Success, Warning, Error }

    public sealed class NotificationButton
    {
        public NotificationButton(string text, Action onClick) { Text = text; OnClick = onClick; }
        public string Text { get; }
        public Action OnClick { get; }
    }

    private int _closed;

    public NotificationToastForm(NotificationType type, string title, string? description,
        IEnumerable<NotificationButton>? buttons, int autoCloseSeconds)
    {
        Type = type;
        Title = title;
        Description = description;
        Buttons = buttons?.ToList() ?? new List<NotificationButton>();
        AutoCloseSeconds = autoCloseSeconds;
    }

    public string Title { get; }
    public string? Description { get; }
    public NotificationType Type { get; }
    public int AutoCloseSeconds { get; }
    public IReadOnlyList<NotificationButton> Buttons { get; }

    /// <summary>Runs the button with this text, then closes the toast.</summary>
    public void RaiseButtonClicked(string text)
    {
        try { Buttons.FirstOrDefault(b => b.Text == text)?.OnClick(); }
        finally { NotificationManager.Close(this); }
    }

    internal bool MarkClosed() => Interlocked.Exchange(ref _closed, 1) == 0;
}
