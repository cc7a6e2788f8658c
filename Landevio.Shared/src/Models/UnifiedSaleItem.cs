/*
 * One line in UnifiedSale.Items. IsSpecial and IsUnbarcoded flag the line's kind, and
 * UnbarcodedCategory is nullable.
 */
namespace Landevio.Shared.Models;

public class UnifiedSaleItem
{
    public string ProductExternalId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string? BrandName { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Defaults to 1, so a line built without setting it counts as a single piece.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public decimal TotalPrice { get; set; }
    /// <summary>
    /// TotalPrice and TotalPriceTL are separate fields, and each is set on its own.
    /// </summary>
    public decimal TotalPriceTL { get; set; }
    public decimal CostHAS { get; set; }
    public string? Barcode { get; set; }
    public bool IsSpecial { get; set; }
    public bool IsUnbarcoded { get; set; }
    public string? UnbarcodedCategory { get; set; }
    public decimal WeightGram { get; set; }
    public int Karat { get; set; }
    /// <summary>
    /// Null when no discount is set; DiscountTotal on the sale is a separate field.
    /// </summary>
    public decimal? DiscountAmount { get; set; }
    public decimal ProfitHAS { get; set; }
}
