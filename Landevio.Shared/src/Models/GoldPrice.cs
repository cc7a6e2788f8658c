namespace Landevio.Shared.Models;

/// <summary>
/// Buy and sell quote for one gold kind, in Currency.
/// </summary>
public class GoldPrice
{
    public string Name { get; set; } = string.Empty;
    public decimal BuyPrice { get; set; }
    public decimal SellPrice { get; set; }
    public string Currency { get; set; } = string.Empty;
}
