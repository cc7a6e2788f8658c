/*
 * Gold price and forex rate lists from GetGoldRatesAsync; both lists start empty.
 */
namespace Landevio.Shared.Models;

public class UnifiedGoldRates
{
    public DateTime RetrievedAt { get; set; }
    public List<GoldPrice> GoldPrices { get; set; } = new();
    public List<ForexRate> ForexRates { get; set; } = new();
}
