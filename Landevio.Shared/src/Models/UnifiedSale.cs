/*
 * One sale header with its item lines, as returned by GetSalesAsync. Totals and profit are kept in
 * both TL and HAS, and each UnifiedSaleItem carries its own ProfitHAS.
 */
using Landevio.Shared.Enums;

namespace Landevio.Shared.Models;

public class UnifiedSale
{
    public string ExternalId { get; set; } = string.Empty;
    public DateTime SaleDate { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    /// <summary>
    /// The customer fields are all nullable, so a sale may have no customer.
    /// </summary>
    public string? CustomerId { get; set; }
    public string StaffName { get; set; } = string.Empty;
    public decimal SubTotal { get; set; }
    /// <summary>
    /// Nullable, unlike SubTotal and TotalAmountTL, which read 0 when unset.
    /// </summary>
    public decimal? DiscountTotal { get; set; }
    public decimal TotalAmountTL { get; set; }
    public decimal TotalAmountHAS { get; set; }
    public PaymentType PaymentType { get; set; }
    public decimal? GoldGramExchange { get; set; }
    public int? InstallmentCount { get; set; }
    public string? Notes { get; set; }
    public bool IsCancelled { get; set; }
    public decimal ProfitHAS { get; set; }
    public decimal ProfitTL { get; set; }
    public DateTime LastModified { get; set; }
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public List<UnifiedSaleItem> Items { get; set; } = new();
}
