/*
 * Reads customer and supplier return movements from the CarHrk ledger in a SQL Server database and
 * turns them into UnifiedReturn objects. GetReturnsAsync opens a connection and checks for two
 * optional tables. It builds the staff column and join fragments from that check, runs one Dapper
 * query, and maps each dynamic row, passing the barcode, staff and karat text through NullIfEmpty
 * and ParseKarat.
 */
using Dapper;
using Landevio.Shared.Models;
using Microsoft.Data.SqlClient;

namespace Landevio.Connectors.Pusula;

public partial class PusulaConnector
{
    /// <summary>
    /// With changedSince left null, the SQL condition is true for every row, so all matching
    /// returns are read, newest first.
    /// </summary>
    public async Task<List<UnifiedReturn>> GetReturnsAsync(DateTime? changedSince = null)
    {
        // The await using disposes the connection when the method returns, after the rows have
        // been mapped.
        await using var conn = Open();
        // The connection must be open before TableExistsAsync runs its checks on it.
        await conn.OpenAsync();

        // HanTez + SatisD2 tablolarının varlığını kontrol et
        bool hasHanTez = await TableExistsAsync(conn, "HanTez");
        bool hasSatisD2 = await TableExistsAsync(conn, "SatisD2");

        // The staff name needs both tables, because HanTez is reached only through SatisD2.
        // Otherwise the column is an empty literal. With ht_Ad 'A' and ht_Soyad NULL the result is
        // 'A '. With ht_Ad NULL the whole concatenation is NULL, so ISNULL gives ''.
        string staffCol = hasHanTez && hasSatisD2
            ? "ISNULL(ht.ht_Ad + ' ' + ISNULL(ht.ht_Soyad,''), '')"
            : "''";

        // An empty fragment simply drops out of the interpolated SQL.
        string joinClause = hasSatisD2
            ? "LEFT JOIN SatisD2 s2 ON s2.SatisD2_Link = c.CSatnum"
            : "";

        // This join uses the s2 alias, so it is emitted only together with the SatisD2 join.
        string joinHanTez = hasHanTez && hasSatisD2
            ? "LEFT JOIN HanTez ht ON ht.ht_ID = s2.SatisD2_Hantez"
            : "";

        // The CASE and the WHERE clause list the same two movement-code and firm-type pairs, so
        // ReturnType is never NULL; change both together. ABS makes both amounts non-negative.
        var sql = $"""
            SELECT
                CAST(c.Carinum AS NVARCHAR(50))                         AS ExternalId,
                c.CariTrh                                               AS ReturnDate,
                CASE
                    WHEN c.HrkTip = '498' AND f.firmaTipi = 'MUSTERI'  THEN 'CustomerReturn'
                    WHEN c.HrkTip = '355' AND f.firmaTipi = 'TOPTANCI' THEN 'SupplierReturn'
                END                                                     AS ReturnType,
                f.firmaTanimi                                           AS CounterpartyName,
                f.firmaTipi                                             AS CounterpartyType,
                a.Stok_ID                                               AS ProductExternalId,
                ISNULL(a.model, '')                                    AS ProductName,
                ISNULL(a.barkod, '')                                   AS Barcode,
                CAST(ISNULL(c.Miktar, 0) AS DECIMAL(18,4))            AS WeightGram,
                ISNULL(LTRIM(RTRIM(CAST(a.ayar AS NVARCHAR(50)))), '0') AS Karat,
                CAST(ABS(c.Tutar) AS DECIMAL(18,4))                    AS AmountTL,
                CAST(ABS(c.Tutar_Bil) AS DECIMAL(18,4))                AS AmountHAS,
                {staffCol}                                           AS StaffName,
                c.CariTrh                                               AS LastModified
            FROM CarHrk c
            INNER JOIN Firma f ON f.firmaKodu = c.Firkod
            LEFT JOIN AAStok a ON a.Stok_ID = c.CStokID
            {joinClause}
            {joinHanTez}
            WHERE (
                (c.HrkTip = '498' AND f.firmaTipi = 'MUSTERI')
                OR
                (c.HrkTip = '355' AND f.firmaTipi = 'TOPTANCI')
            )
              AND (@changedSince IS NULL OR CAST(c.CariTrh AS DATE) >= @changedSince)
            ORDER BY c.CariTrh DESC
            """;

        // The rows are dynamic, so the mapping below depends on the SQL column aliases. The
        // changedSince filter compares only the date part, so the whole day of the argument is read.
        var rows = await conn.QueryAsync(sql, new { changedSince = changedSince?.Date });

        // The (string) casts give the helpers a fixed argument type instead of a dynamic one.
        // ProductExternalId is null when no AAStok row matches.
        return rows.Select(r => new UnifiedReturn
        {
            ExternalId        = r.ExternalId?.ToString() ?? "",
            ReturnDate        = r.ReturnDate,
            ReturnType        = r.ReturnType,
            CounterpartyName  = r.CounterpartyName,
            CounterpartyType  = r.CounterpartyType,
            ProductExternalId = r.ProductExternalId?.ToString(),
            ProductName       = r.ProductName,
            Barcode           = NullIfEmpty((string)r.Barcode),
            WeightGram        = r.WeightGram,
            Karat             = ParseKarat((string)r.Karat),
            AmountTL          = r.AmountTL,
            AmountHAS         = r.AmountHAS,
            StaffName         = NullIfEmpty((string)r.StaffName),
            LastModified      = r.LastModified
        }).ToList();
    }
}
