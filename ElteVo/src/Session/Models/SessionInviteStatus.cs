/*
 * Five invite states; Pending is listed first, so a default-initialized value reads as Pending.
 */
namespace ElteVo.Session.Models;

public enum SessionInviteStatus
{
    Pending,
    Accepted,
    Declined,
    Expired,
    Cancelled
}
