/*
 * One wholesaler movement from GetWholesalerTransactionsAsync, carried in
 * SyncPayload.WholesalerTransactions. Its TransactionType is a string property, not the
 * TransactionType enum used by UnifiedCashTransaction; this file does not import
 * Landevio.Shared.Enums.
 */
namespace Landevio.Shared.Models;

public class UnifiedWholesalerTransaction
{
    public string      ExternalId        { get; set; } = string.Empty;
    public string      TransactionType   { get; set; } = string.Empty;
    public DateTime    TransactionDate   { get; set; }
    public string      WholesalerName    { get; set; } = string.Empty;
    public string?     WholesalerCode    { get; set; }
    /// <summary>
    /// The product fields are nullable, so a row may have no product attached.
    /// </summary>
    public string?     ProductExternalId { get; set; }
    public string?     ProductName       { get; set; }
    public string?     Barcode           { get; set; }
    public decimal     WeightGram        { get; set; }
    /// <summary>
    /// Value types, so they read 0 when a row has no product.
    /// </summary>
    public int         Karat             { get; set; }
    public string?     BrandName         { get; set; }
    public decimal     AmountTL          { get; set; }
    public decimal     AmountHAS         { get; set; }
    /// <summary>
    /// Nullable and set apart from AmountTL and AmountHAS.
    /// </summary>
    public string?     Currency          { get; set; }
    public DateTime    LastModified      { get; set; }
}
