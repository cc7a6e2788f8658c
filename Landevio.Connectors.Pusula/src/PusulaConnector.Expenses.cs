using Dapper;
using Microsoft.Data.SqlClient;
using Landevio.Shared.Models;

namespace Landevio.Connectors.Pusula;

/// <summary>PusulaConnector'ın Giderler bölümü.</summary>
public partial class PusulaConnector
{
    /// <summary>
    /// Giderler listesini Pusula CarHrk + Firma tablolarından birleşik formatta döndürür.
    /// Yalnızca firmaTipi = 'GIDER' olan firmaların HrkTip '3xx' ve '4xx' hareketleri alınır.
    /// Aciklama kolonu yoksa Description alanı null gelir.
    /// </summary>
    public async Task<List<UnifiedExpense>> GetExpensesAsync(DateTime? from = null, DateTime? to = null)
    {
        // The column check and the main query have to run on this one opened connection.
        await using var conn = Open();
        await conn.OpenAsync();

        // CarHrk'da Aciklama kolonu varsa 'ISNULL(c.Aciklama,'')' okunur; yoksa '' (empty string)
        // döner ve NullIfEmpty ile null'a çevrilir.
        var hasAciklamaCol = await conn.ExecuteScalarAsync<int>(@"
            SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS
            WHERE TABLE_NAME='CarHrk' AND COLUMN_NAME='Aciklama'") > 0;
        // Only this fixed expression is put into the SQL text. The dates still go in as
        // parameters.
        var aciklamaSelectExpr = hasAciklamaCol
            ? @"ISNULL(c.Aciklama, '')"
            : "''";

        // ABS drops the sign of Tutar and Tutar_Bil, so both 3xx and 4xx movements come back as
        // positive amounts. CariTrh fills both ExpenseDate and LastModified. Each range bound is
        // compared by calendar day and is inclusive, so a "to" of 5 March keeps rows stamped 5
        // March at 23:59.
        var sql = $@"
SELECT
    CAST(c.Carinum AS NVARCHAR(50))                     AS ExternalId,
    c.CariTrh                                           AS ExpenseDate,
    f.firmaTanimi                                       AS Category,
    {aciklamaSelectExpr}                                    AS Description,
    CAST(ABS(c.Tutar) AS DECIMAL(18,4))                AS AmountTL,
    CAST(ABS(c.Tutar_Bil) AS DECIMAL(18,4))            AS AmountHAS,
    c.Dovcinsi                                          AS Currency,
    c.CariTrh                                           AS LastModified
FROM CarHrk c
INNER JOIN Firma f ON f.firmaKodu = c.Firkod
-- FIXED 2026-04-07: Referans backend (FinanceController.cs:60-61) gider için
-- HrkTip LIKE '4%' (gelir) OR LIKE '3%' (gider) tüm hareketleri çekiyor.
-- Önceki ('303','500') filtresi giderlerin %95'ini eksiltiyordu.
WHERE f.firmaTipi = 'GIDER'
  AND (c.HrkTip LIKE '3%' OR c.HrkTip LIKE '4%')
  AND (@from IS NULL OR CAST(c.CariTrh AS DATE) >= @from)
  AND (@to IS NULL OR CAST(c.CariTrh AS DATE) <= @to)
ORDER BY c.CariTrh DESC";

        // Satırlar dinamik tip ile okunur, alanlara çevrilir.
        var rows = await conn.QueryAsync(sql, new { from = from?.Date, to = to?.Date });

        // Rows are read as dynamic, so a NULL in ExpenseDate, Category, AmountTL, AmountHAS or
        // LastModified makes its cast throw at runtime. ExternalId is the only field that falls
        // back to an empty string.
        return rows.Select(r => new UnifiedExpense
        {
            ExternalId   = r.ExternalId?.ToString() ?? "",
            ExpenseDate  = (DateTime)r.ExpenseDate,
            Category     = (string)r.Category,
            Description  = NullIfEmpty((string?)r.Description),
            AmountTL     = (decimal)r.AmountTL,
            AmountHAS    = (decimal)r.AmountHAS,
            Currency     = (string?)r.Currency,
            LastModified = (DateTime)r.LastModified
        }).ToList();
    }
}
