namespace ElteVo.Session.Events;

/// <summary>
/// Event handler for when an invite is accepted.
/// </summary>
public delegate void InviteAcceptedHandler(object sender, InviteAcceptedEventArgs e);

/// <summary>
/// Event handler for when an invite is declined.
/// </summary>
public delegate void InviteDeclinedHandler(object sender, InviteDeclinedEventArgs e);

/// <summary>
/// Event handler for when an invite is received.
/// </summary>
public delegate void InviteReceivedHandler(object sender, InviteReceivedEventArgs e);

/// <summary>
/// Event handler for when a member joins a session.
/// </summary>
public delegate void MemberJoinedHandler(object sender, MemberJoinedEventArgs e);

/// <summary>
/// Event handler for when a member leaves a session.
/// </summary>
public delegate void MemberLeftHandler(object sender, MemberLeftEventArgs e);

/// <summary>
/// Event handler for when a session is created.
/// </summary>
public delegate void SessionCreatedHandler(object sender, SessionCreatedEventArgs e);

/// <summary>
/// Event handler for when a session ends.
/// </summary>
public delegate void SessionEndedHandler(object sender, SessionEndedEventArgs e);

/// <summary>
/// Event handler for when a session is joined.
/// </summary>
public delegate void SessionJoinedHandler(object sender, SessionJoinedEventArgs e);

/// <summary>
/// Event handler for when a session is left.
/// </summary>
public delegate void SessionLeftHandler(object sender, SessionLeftEventArgs e);
