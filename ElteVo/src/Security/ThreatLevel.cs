/*
 * Severity scale from None to Critical, with underlying values 0 through 4 in declaration order.
 */
namespace ElteVo.Security
{
    public enum ThreatLevel
    {
        None,
        Low,
        Medium,
        High,
        Critical
    }
}
