/*
 * Reads unsold stock rows from AAStok, joined with their group and maker, and turns each into a
 * UnifiedProduct. An optional changedSince cutoff limits results to rows whose latest timestamp is
 * at or after it. Category and karat conversion are passed to the MapCategory and ParseKarat
 * helpers.
 */
using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;
using Landevio.Shared.Enums;
using Landevio.Shared.Interfaces;
using Landevio.Shared.Models;

namespace Landevio.Connectors.Pusula;

public partial class PusulaConnector : IErpConnector
{
    // ------------------------------------------------------------------
    // GetProductsAsync
    // changedSince: son sync'ten sonra değişen ürünler
    // AAStok'ta Stok_ID = ExternalId
    // Grup JOIN'i ile grup_Adi → CategoryCustom
    // Karat: ayar alanı trim edilir
    // Ağırlık: miktar
    // IsInStock: satilanAdet = 0 -> stokta
    // ------------------------------------------------------------------
    public async Task<List<UnifiedProduct>> GetProductsAsync(DateTime? changedSince = null)
    {
        await using var conn = Open();

        // The INNER JOIN drops stock rows whose group code has no Grup match. The LEFT JOIN keeps
        // rows without a maker, giving an empty BrandName. LastModified falls back from UpdateDate
        // to CreateDate to olustarihi. The WHERE clause uses the same expression, so the filter
        // and the reported value agree: with UpdateDate null, the row is judged by CreateDate. A
        // null changedSince returns every unsold row.
        const string sql = @"
SELECT
    a.Stok_ID                                               AS ExternalId,
    ISNULL(a.barkod, '')                                    AS Barcode,
    ISNULL(a.model, '')                                     AS Model,
    g.grup_Adi                                              AS GroupName,
    a.grupKodu                                              AS GroupCode,
    ISNULL(LTRIM(RTRIM(CAST(a.ayar AS NVARCHAR(50)))), '')  AS Ayar,
    CAST(a.miktar    AS DECIMAL(18,4))                      AS WeightGram,
    CAST(ISNULL(a.girisIscilik, 0) AS DECIMAL(18,4))        AS LaborPerGram,
    CAST(ISNULL(a.toplamIsc,    0) AS DECIMAL(18,4))        AS LaborTotal,
    CAST(a.maliyet               AS DECIMAL(18,4))          AS CostPrice,
    ISNULL(a.girisIscPBr, 'HAS')                            AS CostCurrency,
    CAST(ISNULL(a.sFiyati, 0)    AS DECIMAL(18,4))          AS SalePrice,
    CAST(a.adet AS INT)                                     AS StockQty,
    a.ozelUrun,
    a.satilanAdet,
    ISNULL(f.firmaTanimi, '')                               AS BrandName,
    a.olustarihi                                            AS CreatedAt,
    ISNULL(a.UpdateDate, ISNULL(a.CreateDate, a.olustarihi)) AS LastModified
FROM AAStok a
INNER JOIN Grup g ON g.grup_Kodu = a.grupKodu
LEFT  JOIN Firma f ON f.firmaKodu = a.UreticiF
WHERE a.satilanAdet = 0
  AND (@changedSince IS NULL
       OR ISNULL(a.UpdateDate, ISNULL(a.CreateDate, a.olustarihi)) >= @changedSince)
ORDER BY a.Stok_ID";

        // The anonymous property name must match @changedSince. The rows are dynamic, so the casts
        // below are checked only at runtime.
        var rows = await conn.QueryAsync(sql, new { changedSince });

        // IsInStock is fixed to true because the query only returns rows with satilanAdet = 0. Any
        // non-zero ozelUrun gives Special, otherwise Gold. A null LastModified becomes the local
        // DateTime.Now.
        return rows.Select(r => new UnifiedProduct
        {
            ExternalId       = r.ExternalId.ToString(),
            Barcode          = (string)r.Barcode,
            Name             = (string)r.Model,
            Category         = MapCategory((string)r.GroupName),
            CategoryCustom   = (string)r.GroupName,
            Karat            = ParseKarat((string)r.Ayar),
            WeightGram       = (decimal)r.WeightGram,
            LaborCostPerGram = (decimal)r.LaborPerGram,
            LaborCostTotal   = (decimal)r.LaborTotal,
            CostPrice        = (decimal)r.CostPrice,
            CostCurrency     = (string)r.CostCurrency,
            SalePrice        = (decimal)r.SalePrice,
            IsInStock        = true,
            StockQuantity    = (int)r.StockQty,
            ProductType      = (int)r.ozelUrun != 0 ? ProductType.Special : ProductType.Gold,
            BrandName        = (string)r.BrandName,
            CreatedAt        = r.CreatedAt as DateTime?,
            LastModified     = r.LastModified ?? DateTime.Now
        }).ToList();
    }
}
