namespace Landevio.Shared.Models;

/// <summary>
/// Balance of one loose (unbarcoded) material, such as scrap gold. Ayar is null when unknown.
/// </summary>
public class UnifiedUnbarcodedStock
{
    public string ExternalId { get; set; } = string.Empty;
    public string MaterialName { get; set; } = string.Empty;
    public string? MaterialCode { get; set; }
    public decimal BalanceGram { get; set; }
    public int? Ayar { get; set; }
    public string? Currency { get; set; }
    public DateTime LastModified { get; set; }
}
