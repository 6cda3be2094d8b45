using System;
using FendeNor.Engine.Models;

namespace ElteVo;

/// <summary>The signed-in user: identity, access token and subscription fields from the backend.</summary>
public class CurrentUserData
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string Email { get; set; } = "";
    public string Token { get; set; } = "";
    public string? ProfilePic { get; set; }
    public int SubscriptionTier { get; set; }
    public DateTime? SubscriptionExpiresAt { get; set; }
    public DateTime? SubscriptionStartedAt { get; set; }
    public bool HasBetaBadge { get; set; }

    /// <summary>A paid tier that has no expiry or has not expired yet.</summary>
    public bool HasActiveProSubscription() =>
        SubscriptionTier > 0 && (SubscriptionExpiresAt == null || SubscriptionExpiresAt.Value.ToUniversalTime() > DateTime.UtcNow);

    public StreamingTier GetStreamingTier() => HasActiveProSubscription() ? StreamingTier.Pro : StreamingTier.Basic;
}
