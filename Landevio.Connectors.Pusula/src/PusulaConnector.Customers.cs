/*
 * Reads customer records from the Pusula database and maps each one to a UnifiedCustomer. A single
 * query joins each firm row to two per-firm aggregates over CarHrk. The rows come back through
 * Dapper as dynamic objects and are converted field by field. The list keeps the query's ordering
 * by firmaTanimi.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using Landevio.Shared.Interfaces;
using Landevio.Shared.Models;
using Microsoft.Data.SqlClient;

namespace Landevio.Connectors.Pusula;

public partial class PusulaConnector : IErpConnector
{
    public async Task<List<UnifiedCustomer>> GetCustomersAsync(DateTime? changedSince = null)
    {
        // The connection comes from Open() and is disposed asynchronously when the method returns.
        await using var conn = Open();
        // Only firms of type MUSTERI, ESNAF or PERSONEL with a non-empty firmaTanimi are returned.
        // The '355' totals are restricted to MUSTERI firms, so ESNAF and PERSONEL rows get 0 for
        // those totals and a null LastPurchaseDate. The '404' profit sum has no type filter. For
        // example, two '355' rows with Tutar 100 and 50 give TotalTL 150 and TxCount 2.
        string sql = @"
SELECT
    f.firmaKodu                                         AS ExternalId,
    f.firmaTanimi                                       AS FullName,
    f.firmaTipi                                         AS FirmType,
    ISNULL(f.Tel1,   '')                                AS Phone,
    ISNULL(f.Mobil,  '')                                AS Mobile,
    ISNULL(f.mail,   '')                                AS Email,
    ISNULL(f.adres,  '')                                AS Address,
    ISNULL(f.sehir,  '')                                AS City,
    f.Kayit_Tarihi                                      AS CreatedAt,
    ISNULL(stats.TotalHAS, 0)                           AS TotalPurchasesHAS,
    ISNULL(stats.TotalTL, 0)                            AS TotalPurchasesTL,
    ISNULL(stats.TxCount, 0)                            AS TotalTransactions,
    ISNULL(stats.TotalGram, 0)                          AS TotalWeightGram,
    stats.LastDate                                      AS LastPurchaseDate,
    ISNULL(profit.TotalProfitHAS, 0)                    AS TotalProfitHAS
FROM Firma f
LEFT JOIN (
    SELECT
        c.Firkod,
        CAST(SUM(c.Tutar_Bil) AS DECIMAL(18,4)) AS TotalHAS,
        CAST(SUM(c.Tutar)     AS DECIMAL(18,4)) AS TotalTL,
        COUNT(*)                                  AS TxCount,
        CAST(SUM(c.Miktar)    AS DECIMAL(18,4)) AS TotalGram,
        MAX(c.CariTrh)                           AS LastDate
    FROM CarHrk c
    INNER JOIN Firma ff ON ff.firmaKodu = c.Firkod
    WHERE c.HrkTip = '355' AND ff.firmaTipi = 'MUSTERI'
    GROUP BY c.Firkod
) stats ON stats.Firkod = f.firmaKodu
LEFT JOIN (
    SELECT
        c.Firkod,
        CAST(SUM(c.Tutar_Bil) AS DECIMAL(18,4)) AS TotalProfitHAS
    FROM CarHrk c
    WHERE c.HrkTip = '404'
    GROUP BY c.Firkod
) profit ON profit.Firkod = f.firmaKodu
WHERE f.firmaTipi IN ('MUSTERI','ESNAF','PERSONEL')
  AND f.firmaTanimi IS NOT NULL
  AND f.firmaTanimi <> ''
ORDER BY f.firmaTanimi";

        // No parameters are bound, so every run reads the full firm set.
        var rows = await conn.QueryAsync(sql);
        var result = new List<UnifiedCustomer>();

        foreach (var row in rows)
        {
            // The SQL already turns missing contact fields into empty strings and missing sums
            // into 0, so the string and decimal casts do not meet nulls. A firm with no
            // Kayit_Tarihi gets LastModified set to the current local time.
            result.Add(new UnifiedCustomer
            {
                ExternalId = row.ExternalId?.ToString() ?? "",
                FullName = (string)row.FullName,
                CustomerType = (string)row.FirmType,
                Phone = NullIfEmpty((string)row.Phone),
                Mobile = NullIfEmpty((string)row.Mobile),
                Email = NullIfEmpty((string)row.Email),
                Address = NullIfEmpty((string)row.Address),
                City = NullIfEmpty((string)row.City),
                CreatedAt = row.CreatedAt as DateTime?,
                LastModified = (row.CreatedAt as DateTime?) ?? DateTime.Now,
                TotalPurchasesTL = (decimal)row.TotalPurchasesTL,
                TotalPurchasesHAS = (decimal)row.TotalPurchasesHAS,
                TotalProfitHAS = (decimal)row.TotalProfitHAS,
                TotalWeightGram = (decimal)row.TotalWeightGram,
                TotalTransactions = (int)row.TotalTransactions,
                LastPurchaseDate = row.LastPurchaseDate as DateTime?,
            });
        }

        // The list is empty when no firm matches.
        return result;
    }
}
