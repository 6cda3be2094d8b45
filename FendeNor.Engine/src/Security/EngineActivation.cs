using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Models;

namespace FendeNor.Engine.Security;

/// <summary>
/// Tells the engine who is hosting and on which plan before a stream starts. The tier comes from the
/// signed-in user's server-side subscription; the server still clamps every stream through its
/// capability token, so this only records what the engine should ask for.
/// </summary>
public static class EngineActivation
{
    private static readonly object Gate = new();

    public static string? ActiveUserId { get; private set; }
    public static StreamingTier ActiveTier { get; private set; } = StreamingTier.Basic;
    public static bool IsActivated => ActiveUserId != null;

    public static void ActivateForUser(string userId, StreamingTier tier)
    {
        if (string.IsNullOrWhiteSpace(userId)) throw new ArgumentException("User id is required.", nameof(userId));
        lock (Gate)
        {
            ActiveUserId = userId;
            ActiveTier = tier;
        }
        AppLogger.Info("EngineActivation", $"Engine activated for user {userId} (tier {tier}).");
    }
}
