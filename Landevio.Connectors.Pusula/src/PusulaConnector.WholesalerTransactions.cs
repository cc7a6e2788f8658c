/*
 * Reads wholesaler account movements from the ERP's SQL Server database and turns each row into a
 * UnifiedWholesalerTransaction. A single query joins movements to firms, keeps only firms of the
 * wholesaler type, and adds optional product and brand details. It can filter by day and returns
 * the newest movements first. Each row is then classified by its movement type code, and its
 * amounts are made non-negative.
 */
using Dapper;
using Landevio.Shared.Enums;
using Landevio.Shared.Interfaces;
using Landevio.Shared.Models;
using Microsoft.Data.SqlClient;

namespace Landevio.Connectors.Pusula;

public partial class PusulaConnector : IErpConnector
{
    public async Task<List<UnifiedWholesalerTransaction>> GetWholesalerTransactionsAsync(
        DateTime? changedSince = null)
    {
        // The date filter compares calendar days only, so every movement on the changedSince day
        // is included. The LEFT JOINs keep movements that have no stock item; those rows get a
        // null ProductExternalId and a Karat of '0'.
        const string sql = @"
SELECT
    CAST(c.Carinum AS NVARCHAR(50))                         AS ExternalId,
    c.CariTrh                                               AS TransactionDate,
    c.HrkTip,
    f.firmaTanimi                                           AS WholesalerName,
    f.firmaKodu                                             AS WholesalerCode,
    a.Stok_ID                                               AS ProductExternalId,
    ISNULL(a.model, '')                                    AS ProductName,
    ISNULL(a.barkod, '')                                   AS Barcode,
    CAST(ISNULL(c.Miktar, 0) AS DECIMAL(18,4))            AS WeightGram,
    ISNULL(LTRIM(RTRIM(CAST(a.ayar AS NVARCHAR(50)))), '0') AS Karat,
    ISNULL(marka.firmaTanimi, '')                           AS BrandName,
    CAST(c.Tutar AS DECIMAL(18,4))                         AS AmountTL,
    CAST(c.Tutar_Bil AS DECIMAL(18,4))                     AS AmountHAS,
    c.Dovcinsi                                              AS Currency,
    c.CariTrh                                               AS LastModified
FROM CarHrk c
INNER JOIN Firma f ON f.firmaKodu = c.Firkod
LEFT JOIN AAStok a ON a.Stok_ID = c.CStokID
LEFT JOIN Firma marka ON marka.firmaKodu = a.UreticiF
WHERE f.firmaTipi = 'TOPTANCI'
  AND (@changedSince IS NULL OR CAST(c.CariTrh AS DATE) >= @changedSince)
ORDER BY c.CariTrh DESC";

        // The connection is disposed when the method returns, after the ToList below has built the
        // list.
        await using var conn = Open();
        // Only the date part is sent, so 14:30 on a given day becomes midnight of that day,
        // matching the day-level comparison in the query.
        var rows = await conn.QueryAsync(sql, new { changedSince = changedSince?.Date });

        return rows.Select(r =>
        {
            // The code is compared as text, whatever its column type; a null code becomes empty
            // and falls through to Purchase.
            string hrkTip     = r.HrkTip?.ToString() ?? "";
            // This is true only when the stock join found a row, so a 355 movement without a
            // product counts as Purchase.
            bool hasProduct   = r.ProductExternalId != null;

            // 305/306/399/405/406/460/499/500 → Ödeme; 355 + ürün → İade; diğer tüm HrkTip → Alım
            string transType = (hrkTip == "305" || hrkTip == "306" || hrkTip == "399" ||
                                hrkTip == "405" || hrkTip == "406" || hrkTip == "460" ||
                                hrkTip == "499" || hrkTip == "500")
                ? "Payment"
                : (hrkTip == "355" && hasProduct)
                    ? "Return"
                    : "Purchase";

            // The amounts drop their sign, so a stored -1500 becomes 1500, and the direction is
            // carried only by TransactionType.
            return new UnifiedWholesalerTransaction
            {
                ExternalId        = r.ExternalId?.ToString() ?? "",
                TransactionDate   = (DateTime)r.TransactionDate,
                TransactionType   = transType,
                WholesalerName    = r.WholesalerName,
                WholesalerCode    = r.WholesalerCode?.ToString(),
                ProductExternalId = r.ProductExternalId?.ToString(),
                ProductName       = r.ProductName,
                Barcode           = NullIfEmpty((string)r.Barcode),
                WeightGram        = r.WeightGram,
                Karat             = ParseKarat((string)r.Karat),
                BrandName         = NullIfEmpty((string)r.BrandName),
                AmountTL          = Math.Abs((decimal)r.AmountTL),
                AmountHAS         = Math.Abs((decimal)r.AmountHAS),
                Currency          = r.Currency,
                LastModified      = r.LastModified
            };
        }).ToList();
    }
}
