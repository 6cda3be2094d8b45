using ElteVo.Services.SignalRService;
using Xunit;

namespace ElteVo.Tests.Chat;

public class SentMessageCacheTests
{
    [Fact]
    public void The_undecryptable_marker_marks_unknown_ids_only_and_never_passes_for_text()
    {
        var sent = Guid.NewGuid().ToString("N");
        var lost = Guid.NewGuid().ToString("N");
        SentMessageCache.Remember(sent, "my own words");

        SentMessageCache.RememberUndecryptable(sent);
        SentMessageCache.RememberUndecryptable(lost);

        Assert.Equal("my own words", SentMessageCache.TryGet(sent));
        Assert.True(SentMessageCache.IsUndecryptableMarker(SentMessageCache.TryGet(lost)));
        Assert.False(SentMessageCache.IsUndecryptableMarker("my own words"));
        Assert.False(SentMessageCache.IsUndecryptableMarker(SentMessageCache.TryGet(Guid.NewGuid().ToString("N"))));
    }
}
