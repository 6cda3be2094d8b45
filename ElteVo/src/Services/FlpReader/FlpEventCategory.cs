/*
 * Four event categories, with implicit underlying values 0 through 3 in declaration order.
 */
namespace ElteVo.Services.FlpReader;

public enum FlpEventCategory
{
    Byte,
    Word,
    DWord,
    Variable
}
