/*
 * Four product kinds with explicit integer values, starting at Gold = 0.
 */
namespace Landevio.Shared.Enums;

public enum ProductType
{
    Gold = 0,
    Special = 1,
    Unbarcoded = 2,
    Coin = 3
}
