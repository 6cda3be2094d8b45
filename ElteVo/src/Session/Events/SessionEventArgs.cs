using System;

namespace ElteVo.Session.Events;

// The event data the session delegates in SessionEvents.cs carry. Nothing raises these yet.
public class InviteAcceptedEventArgs : EventArgs { }
public class InviteDeclinedEventArgs : EventArgs { }
public class InviteReceivedEventArgs : EventArgs { }
public class MemberJoinedEventArgs : EventArgs { }
public class MemberLeftEventArgs : EventArgs { }
public class SessionCreatedEventArgs : EventArgs { }
public class SessionEndedEventArgs : EventArgs { }
public class SessionJoinedEventArgs : EventArgs { }
public class SessionLeftEventArgs : EventArgs { }
