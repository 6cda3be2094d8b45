namespace ElteVo.UI.Views.Tabs
{
    // The chat host. Kept apart because it needs ChatView (SetPartner, BackRequested), which comes
    // into the build with the chat pieces.
    public partial class FriendsView
    {
        private ChatView? _chat;

        // Made with the tab, not on the first open: the chat listens for messages (notifications
        // while hidden) and session invites (the invite card's Join) from sign-in on.
        private void EnsureChat()
        {
            if (_chat != null) return;
            // One chat for every friend: it keeps each conversation's messages itself.
            _chat = new ChatView();
            _chat.BackRequested += ShowList;
            ChatHost.Content = _chat;
        }

        partial void OpenChatCore(string username, string colorHex, string statusText)
        {
            EnsureChat();
            _chat!.SetPartner(username, colorHex, statusText);
            ListPanel.IsVisible = false;
            ChatHost.IsVisible = true;
        }
    }
}
