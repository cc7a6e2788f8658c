namespace Landevio.Shared.Models;

/// <summary>
/// A customer with purchase totals. Contact fields are null when the source leaves them empty.
/// </summary>
public class UnifiedCustomer
{
    public string ExternalId { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? CustomerType { get; set; }
    public string? Phone { get; set; }
    public string? Mobile { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime LastModified { get; set; }
    public decimal TotalPurchasesTL { get; set; }
    public decimal TotalPurchasesHAS { get; set; }
    public decimal TotalProfitHAS { get; set; }
    public decimal TotalWeightGram { get; set; }
    public int TotalTransactions { get; set; }
    public DateTime? LastPurchaseDate { get; set; }
}
