/*
 * One register movement. Amount sits beside AmountTL and the nullable Currency, and GoldGram and
 * RelatedSaleId are null when they do not apply.
 */
using Landevio.Shared.Enums;

namespace Landevio.Shared.Models;

public class UnifiedCashTransaction
{
    public string ExternalId { get; set; } = string.Empty;
    public DateTime TransactionDate { get; set; }
    public TransactionType Type { get; set; }
    public decimal AmountTL { get; set; }
    public decimal Amount { get; set; }
    public string? Currency { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, unlike the decimal amounts above, which read as 0 when unset.
    /// </summary>
    public decimal? GoldGram { get; set; }
    public string? RelatedSaleId { get; set; }
    public string? StaffName { get; set; }
}
