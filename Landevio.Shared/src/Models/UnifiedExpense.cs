/*
 * One expense row from IErpConnector.GetExpensesAsync, with TL and HAS amounts. Category is a free
 * string, not an enum.
 */
namespace Landevio.Shared.Models;

public class UnifiedExpense
{
    public string  ExternalId    { get; set; } = string.Empty;
    public string  Category      { get; set; } = string.Empty;
    public DateTime ExpenseDate  { get; set; }
    public string? Description   { get; set; }
    public decimal AmountTL      { get; set; }
    public decimal AmountHAS     { get; set; }
    public string? Currency      { get; set; }
    /// <summary>
    /// Non-nullable, so it is DateTime.MinValue when unset.
    /// </summary>
    public DateTime LastModified { get; set; }
}
