using System;
using ElteVo.Managers;

namespace ElteVo;

/// <summary>Process-wide state shared by the core and the UI.</summary>
public static partial class Program
{
    public static CurrentUserData? CurrentUser { get; set; }

    public static FriendsManager? FriendsManager { get; set; }

    public static string hwid = "";

    public static string hwidComponents = "";

    /// <summary>Says whether the overlay runs as a free-floating app instead of docking beside the DAW.</summary>
    public static Func<bool>? IsIndependentAppProvider;

    public static class DurationFormatter
    {
        /// <summary>Milliseconds as "m:ss".</summary>
        public static string FormatMsAsMinSec(long ms)
        {
            var total = Math.Max(0, ms) / 1000;
            return $"{total / 60}:{total % 60:00}";
        }
    }
}
