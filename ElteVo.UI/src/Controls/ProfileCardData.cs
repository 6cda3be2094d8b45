using System.Collections.Generic;

namespace ElteVo.UI.Controls
{
    // ──────────────────────────────────────────────────────────────────────────
    // Public data model for the profile card
    // ──────────────────────────────────────────────────────────────────────────

    [ArmDot.Client.HideStrings]
    [ArmDot.Client.ObfuscateControlFlow]
    public sealed class ProfileCardData
    {
        /// <summary>
        /// Text fields start empty rather than null; only PfpBase64 and Bio may be null.
        /// </summary>
        public string Username = "";
        public string ColorHex = "#7289DA";
        public string? PfpBase64;

        /// <summary>True when this card is the logged-in user's own profile.</summary>
        public bool IsOwn;

        public string Rank = "";
        public string RankTier = "";
        public int    RankDivision;
        public int    Elo;

        public int  Level;
        public long Xp;
        public long LevelXpFloor;        // XP at start of current level
        /// <summary>
        /// Defaults to 1 so the span from LevelXpFloor is 1, not 0, on an unfilled card. For
        /// example, Xp 150 between floor 100 and ceil 200 sits halfway through the level.
        /// </summary>
        public long LevelXpCeil = 1;     // XP at start of next level
        public List<string> DisplayBadges = new();

        public string Badge = "";
        public string? Bio;
        public int  RouletteWins;
        public int  RoulettePlayed;

        /// <summary>Platform name → link URL pairs.</summary>
        public List<(string Platform, string Url)> Socials = new();
    }
}
