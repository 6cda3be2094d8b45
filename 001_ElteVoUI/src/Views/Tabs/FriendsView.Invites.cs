namespace ElteVo.UI.Views.Tabs
{
    // The signed-in session's realtime bridge lives in CoreBootstrap, which comes into the build
    // with the shell.
    public partial class FriendsView
    {
        partial void WireInvitePrompt() => AttachInviteBridge(ElteVo.UI.Services.CoreBootstrap.RealtimeBridge);
    }
}
