/*
 * Reads gold prices and exchange rates from the ERP's SQL Server database and maps them into one
 * result. It first checks which of the two source tables exist and queries only those. It returns
 * null when neither table is present.
 */
using Dapper;
using Landevio.Shared.Interfaces;
using Landevio.Shared.Models;
using Microsoft.Data.SqlClient;

namespace Landevio.Connectors.Pusula;

public partial class PusulaConnector : IErpConnector
{
    public async Task<UnifiedGoldRates> GetGoldRatesAsync()
    {
        await using SqlConnection conn = Open();
        // The connection must be open before the table checks and queries below use it.
        await conn.OpenAsync();
        // altın fiyatları ve döviz kurları ayrı tablolardan geliyor - varlığını kontrol et
        bool hasAltinFiyatlari = await TableExistsAsync(conn, "AltinFiyatlari");
        // A missing table gives an empty list, so one source can be absent without failing the
        // call.
        bool hasDovizD = await TableExistsAsync(conn, "DovizD");
        // hiçbirinde tablo yoksa veri çekmeye gerek yok - erken çık
        if (!hasAltinFiyatlari && !hasDovizD) return null;

        // Dapper's dynamic rows expose the AS aliases as property names, and the mapping below
        // reads them by those names.
        IEnumerable<dynamic> rates = hasAltinFiyatlari
            ? await conn.QueryAsync<dynamic>("""
                SELECT
                    aFiyat_Tip      AS Name,
                    aFiyat_Fiyat    AS SellPrice,
                    aFiyat_Alis     AS BuyPrice,
                    aFiyat_DovCinsi AS Currency
                FROM AltinFiyatlari
                ORDER BY AFiyat_Sira
                """)
            : Enumerable.Empty<dynamic>();

        // Only rows with the newest Tarih are kept, and TOP 10 caps them by currency name. For
        // example, fifteen currencies on the latest date yield the first ten alphabetically.
        IEnumerable<dynamic> forex = hasDovizD
            ? await conn.QueryAsync<dynamic>("""
                SELECT TOP 10
                    D_Dovcinsi  AS Currency,
                    Kur         AS SellRate,
                    AlisKur     AS BuyRate,
                    Tarih       AS RateDate
                FROM DovizD
                WHERE Tarih = (SELECT MAX(Tarih) FROM DovizD)
                ORDER BY D_Dovcinsi
                """)
            : Enumerable.Empty<dynamic>();

        // A NULL price or date makes its cast to decimal or DateTime throw. RetrievedAt is the
        // local clock time.
        return new UnifiedGoldRates
        {
            RetrievedAt = DateTime.Now,
            GoldPrices = [.. rates.Select(r => new GoldPrice
            {
                Name = (string)r.Name,
                BuyPrice = (decimal)r.BuyPrice,
                SellPrice = (decimal)r.SellPrice,
                Currency = (string)r.Currency
            })],
            ForexRates = [.. forex.Select(r => new ForexRate
            {
                Currency = (string)r.Currency,
                SellRate = (decimal)r.SellRate,
                BuyRate = (decimal)r.BuyRate,
                RateDate = (DateTime)r.RateDate
            })]
        };
    }
}
