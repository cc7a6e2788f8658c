/*
 * Carries one stock item's fields and has no logic, so its defaults are its only rules:
 * non-nullable strings start empty, numbers start at zero, and Category and ProductType start at
 * their enums' zero value.
 */
using Landevio.Shared.Enums;

namespace Landevio.Shared.Models;

/// <summary>
/// One stock item. CategoryCustom keeps the source's own group name beside the mapped Category.
/// </summary>
public class UnifiedProduct
{
    public string ExternalId { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public string Name { get; set; } = string.Empty;
    public ProductCategory Category { get; set; }
    public string? CategoryCustom { get; set; }
    public int Karat { get; set; }
    public decimal WeightGram { get; set; }
    public decimal LaborCostPerGram { get; set; }
    public decimal LaborCostTotal { get; set; }
    public decimal CostPrice { get; set; }
    public string? CostCurrency { get; set; }
    public decimal SalePrice { get; set; }
    public bool IsInStock { get; set; }
    public int StockQuantity { get; set; }
    public ProductType ProductType { get; set; }
    public string? BrandName { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime LastModified { get; set; }
}
