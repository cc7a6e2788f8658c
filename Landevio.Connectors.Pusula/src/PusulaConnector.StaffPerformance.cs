/*
 * Builds per-period sales performance from the ERP database for customer sales (movement type 355
 * to 'MUSTERI' firms). It first checks whether both the SatisD2 and HanTez tables exist on the
 * open connection, and the result picks one of two queries. With either table absent, one summed
 * row labelled for all staff is returned. Otherwise sales are grouped by staff name and sorted by
 * HAS revenue.
 */
using Dapper;
using Landevio.Shared.Interfaces;
using Landevio.Shared.Models;
using Microsoft.Data.SqlClient;

namespace Landevio.Connectors.Pusula;

public partial class PusulaConnector : IErpConnector
{
    // ─── Staff Performance ────────────────────────────────────────
    /// <summary>
    /// SatisD2 + HanTez tabloları mevcut DEĞİLSE,
    /// staff bazlı satır YERİNE şube toplamı (tüm personel) döner.
    /// Tablolar mevcutsa staff bazında ayrıştırır.
    /// </summary>
    public async Task<List<UnifiedStaffPerformance>> GetStaffPerformanceAsync(
        DateTime from, DateTime to)
    {
        // The connection is opened explicitly before use because TableExistsAsync and both queries
        // run on it.
        await using var conn = Open();
        await conn.OpenAsync();

        var hasSatisD2 = await TableExistsAsync(conn, "SatisD2");
        var hasHanTez = await TableExistsAsync(conn, "HanTez");

        // Both tables are needed for the staff join, so missing either one drops to the
        // whole-branch total.
        if (!hasSatisD2 || !hasHanTez)
        {
            // Staff atama yok → şube toplamı (Tüm satışlar) tek satırda
            const string sql = """
                SELECT
                    COUNT(DISTINCT c.CSatnum)                AS SaleCount,
                    CAST(ISNULL(SUM(c.Tutar_Bil),0) AS DECIMAL(18,4)) AS TotalRevenueHAS,
                    CAST(ISNULL(SUM(c.Tutar),0)     AS DECIMAL(18,4)) AS TotalRevenueTL,
                    CAST(ISNULL(SUM(c.Miktar),0)    AS DECIMAL(18,4)) AS TotalGram
                FROM CarHrk c
                INNER JOIN Firma f ON f.firmaKodu = c.Firkod
                WHERE c.HrkTip = 355 AND f.firmaTipi = 'MUSTERI'
                  AND CAST(c.CariTrh AS DATE) >= @from AND CAST(c.CariTrh AS DATE) <= @to
                """;

            // Only the dates are passed and CariTrh is cast to DATE, so both ends are inclusive
            // whole days: with `to` at 10:00, a sale at 23:00 that day still counts.
            var rowAgg = await conn.QueryFirstOrDefaultAsync(sql,
                new { from = from.Date, to = to.Date });
            if (rowAgg is null) return [];

            return [new UnifiedStaffPerformance
            {
                // ISNULL turns the sums of an empty period into 0, so the decimal casts succeed
                // and a zero row is returned.
                StaffName = "Tüm Personel",
                SaleCount = (int)rowAgg.SaleCount,
                TotalRevenueTL = (decimal)rowAgg.TotalRevenueTL,
                TotalRevenueHAS = (decimal)rowAgg.TotalRevenueHAS,
                TotalWeightGram = (decimal)rowAgg.TotalGram,
                AverageSaleHAS = (int)rowAgg.SaleCount > 0
                    ? (decimal)rowAgg.TotalRevenueHAS / (int)rowAgg.SaleCount
                    : 0,
                PeriodStart = from,
                PeriodEnd = to,
            }];
        }

        // The LEFT JOINs keep sales without a staff link; their null name becomes 'BOS'. A missing
        // surname leaves a trailing space. Staff with identical names fall into one group.
        const string sqlFull = """
            SELECT
                ISNULL(ht.ht_Ad + ' ' + ISNULL(ht.ht_Soyad,''), 'BOS') AS StaffName,
                COUNT(*)                                                  AS SaleCount,
                CAST(SUM(c.Tutar_Bil) AS DECIMAL(18,4))                  AS TotalRevenueHAS,
                CAST(SUM(c.Tutar)     AS DECIMAL(18,4))                  AS TotalRevenueTL,
                CAST(SUM(c.Miktar)    AS DECIMAL(18,4))                  AS TotalGram,
                CAST(AVG(c.Tutar_Bil) AS DECIMAL(18,4))                  AS AvgSaleHAS
            FROM CarHrk c
            INNER JOIN Firma   f   ON f.firmaKodu  = c.Firkod
            LEFT  JOIN SatisD2 s2  ON s2.SatisD2_Link = c.CSatnum
            LEFT  JOIN HanTez  ht  ON ht.ht_ID     = s2.SatisD2_Hantez
            WHERE c.HrkTip = 355
              AND f.firmaTipi = 'MUSTERI'
              AND CAST(c.CariTrh AS DATE) >= @from
              AND CAST(c.CariTrh AS DATE) <= @to
            GROUP BY ht.ht_Ad, ht.ht_Soyad
            ORDER BY SUM(c.Tutar_Bil) DESC
            """;

        // COUNT(*) counts joined rows, whereas the fallback counts distinct CSatnum. An empty
        // period yields an empty list.
        var rows = await conn.QueryAsync(sqlFull, new { from = from.Date, to = to.Date });
        return rows.Select(r => new UnifiedStaffPerformance
        {
            StaffName = (string)r.StaffName,
            SaleCount = (int)r.SaleCount,
            TotalRevenueTL = (decimal)r.TotalRevenueTL,
            TotalRevenueHAS = (decimal)r.TotalRevenueHAS,
            TotalWeightGram = (decimal)r.TotalGram,
            AverageSaleHAS = (decimal)r.AvgSaleHAS,
            PeriodStart = from,
            PeriodEnd = to
        }).ToList();
    }
}
