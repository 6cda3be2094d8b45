namespace ElteVo.UI.Views.Tabs;

/// <summary>
/// One person in a slot of the Session tab: display name, avatar colour ("#RRGGBB"), account
/// name, whether it is the local user, user id, and whether that person hosts the session.
/// </summary>
internal sealed record Participant(
    string Name,
    string ColorHex,
    string Username,
    bool IsCurrentUser,
    string UserId,
    bool IsHost);
