using ElteVo.Services.Voice;
using Xunit;

namespace ElteVo.Tests.Voice;

/// <summary>Sets Program.CurrentUser, so it runs with the other tests that do.</summary>
[Collection(Session.SignedInCollection.Name)]
public class VoiceEffectsLockTests
{
    [Fact]
    public void A_free_user_cannot_pick_a_voice_effect_and_losing_pro_turns_it_off()
    {
        var saved = ElteVo.Program.CurrentUser;
        try
        {
            var vm = new VoiceManager();
            var changes = new List<string>();
            vm.VoiceEffectChanged += changes.Add;

            ElteVo.Program.CurrentUser = new ElteVo.CurrentUserData { Id = "u1", Username = "free", SubscriptionTier = 0 };
            Assert.False(VoiceManager.VoiceEffectsUnlocked);
            vm.VoiceEffectId = "robot";
            Assert.Equal("none", vm.VoiceEffectId);
            Assert.Empty(changes);

            ElteVo.Program.CurrentUser = new ElteVo.CurrentUserData { Id = "u1", Username = "pro", SubscriptionTier = 1 };
            vm.VoiceEffectId = "robot";
            vm.VoiceEffectId = "no-such-effect";
            Assert.Equal("robot", vm.VoiceEffectId);
            Assert.Equal(new[] { "robot" }, changes);

            // An expired subscription locks the stored pick again.
            ElteVo.Program.CurrentUser = new ElteVo.CurrentUserData
            {
                Id = "u1", Username = "lapsed", SubscriptionTier = 1, SubscriptionExpiresAt = DateTime.UtcNow.AddDays(-1),
            };
            Assert.Equal("none", vm.VoiceEffectId);
        }
        finally
        {
            ElteVo.Program.CurrentUser = saved;
        }
    }
}
