/*
 * Holds helper types for the games view: two field-only classes that group the controls and
 * transforms of one podium cell and one confetti piece, and a static roster that splits sound
 * names among players. Distribute deals them in order, so earlier players get the extras when the
 * count does not divide evenly.
 */
using System.Collections.Generic;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ElteVo.UI.Services;
using ElteVo.Services;
using ElteVo.Services;
using FendeNor;
using ArmDot.Client;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine;

namespace ElteVo.UI.Views.Tabs;

public partial class GamesView : UserControl, ITabOverlayPrewarm
{
    /// <summary>
    /// Only fields; nothing here fills them, so callers must set them before use.
    /// </summary>
    private sealed class RrPodiumCell
    {
        public Control Root;
        public StackPanel AnimTarget;
        public ScaleTransform Scale;
        public TranslateTransform Rise;
        public ScaleTransform PedScale;
        public Grid AvatarHost;
        public Control Crown;
        public TranslateTransform CrownRise;
        public RotateTransform CrownSpin;
        public ScaleTransform CrownScale;
        public string Name;
        public int Rank;
        public bool Empty;
    }
    private sealed class RrConfettiPiece
    {
        public Avalonia.Controls.Shapes.Rectangle R;
        public TranslateTransform Move;
        public RotateTransform Rot;
        public double X, Y, Vx, Vy, Vr;
    }

    // The 11 roulette sounds, dealt round-robin to each player's kit.
    private static class RouletteSoundRoster
    {
        public static readonly IReadOnlyList<string> Sounds = new[]
        {
            "Key", "Key 2", "Melody", "Hihat", "Open hat", "Snare",
            "Clap", "Kick", "808", "Perc", "FX",
        };

        /// <summary>
        /// Zero or negative players give an empty outer list; null sounds give empty boards.
        /// </summary>
        public static List<List<string>> Distribute(int playerCount, IReadOnlyList<string>? sounds)
        {
            var boards = new List<List<string>>();
            if (playerCount <= 0)
            {
                return boards;
            }
            for (int i = 0; i < playerCount; i++)
            {
                boards.Add(new List<string>());
            }
            if (sounds == null)
            {
                return boards;
            }
            for (int i = 0; i < sounds.Count; i++)
            {
                // Index modulo player count picks the board: with 3 players and the 11 sounds,
                // boards get 4, 4 and 3 names.
                boards[i % playerCount].Add(sounds[i]);
            }
            return boards;
        }
    }
}
