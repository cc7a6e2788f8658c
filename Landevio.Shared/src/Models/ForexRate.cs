/*
 * Buy and sell rate for one currency as of RateDate; it is held in UnifiedGoldRates.ForexRates.
 */
namespace Landevio.Shared.Models;

public class ForexRate
{
    public string Currency { get; set; } = string.Empty;
    public decimal SellRate { get; set; }
    public decimal BuyRate { get; set; }
    public DateTime RateDate { get; set; }
}
