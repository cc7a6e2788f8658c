namespace Landevio.Shared.Models;

/// <summary>
/// One cash, POS or bank account's balance, in its own Currency.
/// </summary>
public class UnifiedCashAccount
{
    public string AccountName { get; set; } = string.Empty;
    public string AccountType { get; set; } = string.Empty;
    public decimal Balance { get; set; }
    public string Currency { get; set; } = string.Empty;
}
