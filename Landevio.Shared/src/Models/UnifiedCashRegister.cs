/*
 * One day's register summary in TL, HAS and gold grams, as returned by
 * IErpConnector.GetDailyCashAsync and carried in SyncPayload.DailyCash.
 */
namespace Landevio.Shared.Models;

public class UnifiedCashRegister
{
    public DateTime Date { get; set; }
    public decimal OpeningBalanceTL { get; set; }
    public decimal ClosingBalanceTL { get; set; }
    public decimal TotalSalesTL { get; set; }
    public decimal TotalSalesHAS { get; set; }
    public decimal TotalReturnsTL { get; set; }
    public decimal TotalReturnsHAS { get; set; }
    public decimal TotalExpensesHAS { get; set; }
    public int DailySaleCount { get; set; }
    public decimal DailySaleGram { get; set; }
    public decimal TotalExpensesTL { get; set; }

    /// <summary>
    /// Gold movement is tracked in grams, apart from the TL and HAS figures above.
    /// </summary>
    public decimal OpeningGoldGram { get; set; }
    public decimal ClosingGoldGram { get; set; }
    public decimal GoldInGram     { get; set; }
    public decimal GoldOutGram    { get; set; }

    /// <summary>
    /// Both lists start empty, so readers need no null check unless a caller assigns null.
    /// </summary>
    public List<UnifiedCashTransaction> Transactions { get; set; } = new();
    public List<UnifiedCashAccount> AccountBreakdown { get; set; } = new();
}
