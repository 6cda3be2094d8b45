/*
 * Three cosmetic kinds, with implicit underlying values 0, 1 and 2 in declaration order.
 */
using  ArmDot.Client ;

namespace ElteVo.Services.Cosmetics;

[HideStrings]
public enum CosmeticKind
{
    PfpFrame,
    PfpEffect,
    NameEffect
}
