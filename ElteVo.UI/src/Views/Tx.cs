using Avalonia;
using Avalonia.Media;

namespace ElteVo.UI.Views;

/// <summary>
/// Forwards to <see cref="ElteVo.UI.Controls.Tx"/>, so views under ElteVo.UI.Views that name Tx
/// without a using of ElteVo.UI.Controls reach the same helpers.
/// </summary>
public static class Tx
{
    public static ITransform Scale(double s) => Controls.Tx.Scale(s);

    public static ITransform TranslateX(double px) => Controls.Tx.TranslateX(px);

    public static void SwipeIn(Visual c, int direction = 1) => Controls.Tx.SwipeIn(c, direction);
}
