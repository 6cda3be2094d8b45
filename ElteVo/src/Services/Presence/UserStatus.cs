using  ArmDot.Client ;

namespace ElteVo.Services.Presence;

/// <summary>
/// Represents a user's presence status in the ElteVo application.
/// </summary>
[HideStrings]
public enum UserStatus
{
    /// <summary>
    /// User is online and available.
    /// </summary>
    Online,
    
    /// <summary>
    /// User is offline and unavailable.
    /// </summary>
    Offline,
    
    /// <summary>
    /// User is online but do not want to be disturbed.
    /// </summary>
    DoNotDisturb
}
