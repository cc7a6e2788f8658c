/*
 * Reads sales from a SQL Server database with Dapper and turns them into UnifiedSale objects that
 * hold UnifiedSaleItem lines. GetSalesAsync first checks which optional tables exist. It then
 * builds join and column fragments that fall back to constants when a table is absent, and runs
 * one query: a branch over stock-linked rows plus, when Hareket and Malzeme both exist, a UNION
 * ALL branch for rows whose CStokID is 0. The rows are grouped into sales by key, signed negative
 * for HrkTip 498, and summed into each sale's totals.
 */
using Dapper;
using Landevio.Shared.Interfaces;
using Landevio.Shared.Models;
using Microsoft.Data.SqlClient;

namespace Landevio.Connectors.Pusula;

public partial class PusulaConnector : IErpConnector
{
    public async Task<List<UnifiedSale>> GetSalesAsync(DateTime? changedSince = null)
    {
        // The connection from Open is opened explicitly on the next line, and await using disposes
        // it when the method returns.
        await using var conn = Open();
        await conn.OpenAsync();

        // Each existence check is its own round trip, and the five results decide which fragments
        // below are spliced into the SQL.
        var hasSatisD  = await TableExistsAsync(conn, "SatisD");
        var hasSatisD2 = await TableExistsAsync(conn, "SatisD2");
        var hasHanTez  = await TableExistsAsync(conn, "HanTez");
        var hasHareket = await TableExistsAsync(conn, "Hareket");
        var hasMalzeme = await TableExistsAsync(conn, "Malzeme");

        // Staff needs both HanTez and SatisD2 because the HanTez join goes through the s2 alias.
        // If ht_Ad is NULL the concatenation is NULL, so the outer ISNULL gives 'BOS'.
        var staffCol  = (hasHanTez && hasSatisD2) ? "ISNULL(ht.ht_Ad + ' ' + ISNULL(ht.ht_Soyad,''), 'BOS')" : "'BOS'";
        var s2Join    = hasSatisD2 ? "LEFT JOIN SatisD2 s2 ON s2.SatisD2_Link = c.CSatnum" : "";
        var htJoin    = (hasHanTez && hasSatisD2) ? "LEFT JOIN HanTez ht ON ht.ht_ID = s2.SatisD2_Hantez" : "";
        // SatisD also joins through s2, so it needs SatisD2 too. Without them PaymentCurrency is a
        // NULL literal, which the mapping below turns into "TL".
        var sDJoin    = (hasSatisD && hasSatisD2) ? "LEFT JOIN SatisD sd ON sd.satisd_fisno = s2.satisd_fisno" : "";
        var paraBr    = (hasSatisD && hasSatisD2) ? "sd.satisD_ParaBr" : "NULL";

        // ── 1) Barkodlu satışlar ─────────────────────────────────────────────
        var barkodlu = $@"
SELECT
    c.CSatnum                                               AS SaleId,
    c.CariTrh                                               AS SaleDate,
    f.firmaTanimi                                           AS CustomerName,
    {staffCol}                                           AS StaffName,
    CAST(c.HrkTip AS NVARCHAR(10))                          AS HrkTip,
    a.model                                                 AS ProductName,
    ISNULL(a.barkod, '')                                    AS Barcode,
    CAST(a.Stok_ID AS NVARCHAR(50))                         AS ProductExternalId,
    CAST(ISNULL(a.adet, 1)     AS INT)                      AS Qty,
    CAST(ISNULL(NULLIF(c.Miktar, 0), ISNULL(a.miktar, 0)) AS DECIMAL(18,4)) AS Gram,
    ISNULL(LTRIM(RTRIM(CAST(a.ayar AS NVARCHAR(50)))), '0') AS Karat,
    CAST(c.Tutar_Bil           AS DECIMAL(18,4))            AS AmountHAS,
    CAST(c.Tutar               AS DECIMAL(18,4))            AS AmountTL,
    CAST(dbo.KurCevir(c.CariTrh, ISNULL(a.maliyet, 0), ISNULL(a.girisIscPBr,'HAS'), 'HAS', 2) AS DECIMAL(18,4)) AS CostHAS,
    ISNULL(a.ozelUrun, 0)                                   AS OzelUrun,
    ISNULL(marka.firmaTanimi, '')                           AS BrandName,
    {paraBr}                                         AS PaymentCurrency,
    c.Taksit                                                AS Taksit,
    CAST(0 AS BIT)                                          AS IsUnbarcoded,
    CAST(NULL AS NVARCHAR(20))                              AS UnbarcodedCategory
FROM CarHrk c
INNER JOIN Firma  f   ON f.firmaKodu  = c.Firkod
INNER JOIN AAStok a   ON a.Stok_ID    = c.CStokID
LEFT  JOIN Firma  marka ON marka.firmaKodu = a.UreticiF
{s2Join}
{htJoin}
{sDJoin}
WHERE c.HrkTip IN (355, 498)
  AND f.firmaTipi = 'MUSTERI'
  AND c.CStokID <> 0
  AND (@changedSince IS NULL OR CAST(c.CariTrh AS DATE) >= @changedSince)";

        // ── 2) Barkodsuz satışlar ────────────────────────────────────────────
        // Maliyet: Malzeme.Fiyat × Miktar, ParaBr'dan HAS'a dönüşüm.
        var barkodsuz = "";
        // When either table is missing, this branch stays an empty string and only stock-linked
        // sales are returned.
        if (hasHareket && hasMalzeme)
        {
            // UNION ALL pairs columns by position, so this list must keep the same order and
            // compatible types as the first branch. Karat is Milyem times 24, rounded: 0.585 gives
            // 14.04, which becomes 14. Gram comes straight from c.Miktar, with no fallback to a
            // stock weight.
            barkodsuz = $@"
UNION ALL
SELECT
    c.CSatnum                                               AS SaleId,
    c.CariTrh                                               AS SaleDate,
    f.firmaTanimi                                           AS CustomerName,
    {staffCol}                                           AS StaffName,
    CAST(c.HrkTip AS NVARCHAR(10))                          AS HrkTip,
    ISNULL(m.Mlzadi, 'Barkodsuz Ürün')                      AS ProductName,
    ''                                                      AS Barcode,
    CAST(c.Carinum AS NVARCHAR(50))                         AS ProductExternalId,
    1                                                       AS Qty,
    CAST(c.Miktar AS DECIMAL(18,4))                         AS Gram,
    CAST(CAST(ROUND(ISNULL(m.Milyem, 0) * 24, 0) AS INT) AS NVARCHAR(10)) AS Karat,
    CAST(c.Tutar_Bil           AS DECIMAL(18,4))            AS AmountHAS,
    CAST(c.Tutar               AS DECIMAL(18,4))            AS AmountTL,
    -- Maliyet: Malzeme.Fiyat × Miktar, ParaBr biriminde → KurCevir ile HAS'a çevir
    CAST(dbo.KurCevir(c.CariTrh, ISNULL(m.Fiyat, 0) * ISNULL(c.Miktar, 0), ISNULL(m.ParaBr,'HAS'), 'HAS', 2) AS DECIMAL(18,4)) AS CostHAS,
    0                                                       AS OzelUrun,
    ''                                                      AS BrandName,
    {paraBr}                                         AS PaymentCurrency,
    c.Taksit                                                AS Taksit,
    CAST(1 AS BIT)                                          AS IsUnbarcoded,
    CASE
      WHEN h.Grpkod = 7 THEN 'ALTIN'
      WHEN h.Grpkod = 8 THEN 'HURDA'
      ELSE 'DIGER'
    END                                                     AS UnbarcodedCategory
FROM CarHrk c
INNER JOIN Firma f ON f.firmaKodu = c.Firkod
LEFT  JOIN Hareket h ON h.Fisnum = c.Fisnum
LEFT  JOIN Malzeme m ON m.GrpID = h.Grpkod AND m.Mlzkod = h.Mlzkod
{s2Join}
{htJoin}
{sDJoin}
WHERE c.HrkTip IN (355, 498)
  AND f.firmaTipi = 'MUSTERI'
  AND c.CStokID = 0
  AND (@changedSince IS NULL OR CAST(c.CariTrh AS DATE) >= @changedSince)";
        }

        // The ORDER BY follows the union, so it sorts the combined rows by their output aliases.
        var sql = barkodlu + barkodsuz + "\nORDER BY SaleDate DESC, SaleId";
        // changedSince is compared by its date against the sale date cast to DATE, so any time part
        // of either is ignored. A null value returns every sale.
        var rows = await conn.QueryAsync(sql, new { changedSince = changedSince?.Date });

        // Rows from the first branch that share a CSatnum merge into one sale. Rows from the
        // second branch are keyed by "UB_" plus CSatnum plus Carinum, which keeps them apart from
        // a first-branch sale with the same number.
        var saleMap = new Dictionary<string, UnifiedSale>();

        foreach (var r in rows)
        {
            string saleId   = r.SaleId?.ToString() ?? "";
            // The HrkTip is compared as text, matching the NVARCHAR cast in both query branches.
            bool cancelled  = r.HrkTip?.ToString() == "498"; // 498 = iade/iptal
            int  sign       = cancelled ? -1 : 1;
            // A direct cast works here because both branches always produce a non-null BIT.
            bool isUnbarcoded = (bool)r.IsUnbarcoded;

            string key = isUnbarcoded
                ? $"UB_{saleId}_{r.ProductExternalId}"
                : saleId;

            // Date, customer, staff, payment type and the cancelled flag come from the first row
            // seen for a key. Later rows only add items and totals.
            if (!saleMap.TryGetValue(key, out var sale))
            {
                sale = new UnifiedSale
                {
                    ExternalId    = key,
                    SaleDate      = (DateTime)r.SaleDate,
                    CustomerName  = (string)r.CustomerName,
                    StaffName     = (string)r.StaffName,
                    PaymentType   = ParsePaymentType((string)(r.PaymentCurrency ?? "TL")),
                    IsCancelled   = cancelled,
                    LastModified  = (DateTime)r.SaleDate,
                    Items         = new()
                };
                saleMap[key] = sale;
            }

            // Cost is taken as read and is not multiplied by the sign; the profit is.
            decimal gram   = (decimal)r.Gram * sign;
            // A return row with AmountHAS 10 and AmountTL 4000 yields -10 and -4000.
            decimal amtHAS = (decimal)r.AmountHAS * sign;
            decimal amtTL  = (decimal)r.AmountTL * sign;
            decimal costHAS= (decimal)r.CostHAS;
            // Profit is the signed margin. For example, 10 HAS sold at a cost of 8 HAS gives 2,
            // and its return gives -2.
            decimal profit = amtHAS - costHAS * sign;

            // UnitPrice and TotalPrice both receive the signed line amount, with no division by
            // Quantity. Quantity is also signed, so a returned unit counts as -1.
            sale.Items.Add(new UnifiedSaleItem
            {
                ProductExternalId = r.ProductExternalId?.ToString() ?? "",
                ProductName       = r.ProductName?.ToString() ?? "",
                BrandName         = NullIfEmpty(r.BrandName?.ToString()),
                Barcode           = (string)r.Barcode,
                Quantity          = (int)r.Qty * sign,
                WeightGram        = gram,
                Karat             = ParseKarat((string)(r.Karat ?? "0")),
                UnitPrice         = amtHAS,
                TotalPrice        = amtHAS,
                TotalPriceTL      = amtTL,
                CostHAS           = costHAS,
                IsSpecial          = (int)r.OzelUrun != 0,
                IsUnbarcoded      = isUnbarcoded,
                UnbarcodedCategory= isUnbarcoded ? r.UnbarcodedCategory?.ToString() : null,
                ProfitHAS         = profit,
            });

            // Totals are sums of signed line values, so a key that mixes sale and return rows nets
            // out, whatever IsCancelled says.
            sale.TotalAmountHAS += amtHAS;
            sale.TotalAmountTL  += amtTL;
            sale.ProfitHAS      += profit;
        }

        // Returns one sale per distinct key, or an empty list when the query yields no rows.
        return saleMap.Values.ToList();
    }
}
