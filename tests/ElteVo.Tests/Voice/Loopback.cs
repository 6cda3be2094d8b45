using FendeNor.Engine.Network;

namespace ElteVo.Tests.Voice;

/// <summary>A host transport and a viewer transport connected on loopback; disposing closes both.</summary>
internal sealed class Loopback : IDisposable
{
    public required WebRtcTransport Host;
    public required WebRtcTransport ViewerLink;

    public static async Task<Loopback> ConnectAsync()
    {
        var link = new Loopback { Host = new WebRtcTransport(true, null), ViewerLink = new WebRtcTransport(false, null) };
        var up = new TaskCompletionSource();
        link.ViewerLink.Connected += () => up.TrySetResult();
        await link.Host.InitializeAsync();
        link.Host.AcceptAnswer(await link.ViewerLink.AcceptOfferAsync(await link.Host.CreateOfferAsync()));
        await up.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return link;
    }

    public void Dispose()
    {
        ViewerLink.Dispose();
        Host.Dispose();
    }
}
