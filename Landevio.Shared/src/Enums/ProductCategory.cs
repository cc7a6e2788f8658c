/*
 * Product categories with explicit integer values, so adding a member does not renumber the
 * existing ones.
 */
namespace Landevio.Shared.Enums;

public enum ProductCategory
{
    Ring = 0,
    Necklace = 1,
    Bracelet = 2,
    Earring = 3,
    Pendant = 4,
    Chain = 5,
    Bangle = 6,
    Anklet = 7,
    Set = 8,
    GoldCoin = 9,
    GoldBar = 10,
    Watch = 11,
    Other = 12
}
