namespace ElteVo.UI.Views.Tabs
{
    // The chat host. Kept apart because it needs ChatView (SetPartner, BackRequested), which comes
    // into the build with the chat pieces.
    public partial class FriendsView
    {
        private ChatView? _chat;

        partial void OpenChatCore(string username, string colorHex, string statusText)
        {
            if (_chat == null)
            {
                // One chat for every friend: it keeps each conversation's messages itself.
                _chat = new ChatView();
                _chat.BackRequested += ShowList;
                ChatHost.Content = _chat;
            }
            _chat.SetPartner(username, colorHex, statusText);
            ListPanel.IsVisible = false;
            ChatHost.IsVisible = true;
        }
    }
}
