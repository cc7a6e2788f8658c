/*
 * One return record from IErpConnector.GetReturnsAsync, carried in SyncPayload.Returns. ReturnType
 * and CounterpartyType are plain strings, so their values depend on the connector.
 */
namespace Landevio.Shared.Models;

public class UnifiedReturn
{
    public string      ExternalId         { get; set; } = string.Empty;
    public string      ReturnType         { get; set; } = string.Empty;
    public DateTime    ReturnDate         { get; set; }
    public string?     CounterpartyName   { get; set; }
    public string?     CounterpartyType   { get; set; }
    /// <summary>
    /// The product link is optional: ProductExternalId, ProductName and Barcode are all nullable.
    /// </summary>
    public string?     ProductExternalId  { get; set; }
    public string?     ProductName        { get; set; }
    public string?     Barcode            { get; set; }
    /// <summary>
    /// WeightGram and Karat are value types, so a return without product data reads 0 for both.
    /// </summary>
    public decimal     WeightGram         { get; set; }
    public int         Karat              { get; set; }
    public decimal     AmountTL           { get; set; }
    public decimal     AmountHAS          { get; set; }
    public string?     StaffName          { get; set; }
    public DateTime    LastModified       { get; set; }
}
