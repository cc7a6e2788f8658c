/*
 * Reads non-zero gold balances from the Bakiye table joined to Malzeme and maps each row to
 * UnifiedUnbarcodedStock, shaping the SQL to whichever column spellings the connected database
 * has. The schema is probed first through INFORMATION_SCHEMA, and a missing table, balance column
 * or join key yields an empty list instead of an error. The helpers below turn karat text, blank
 * strings, currency codes and group names into plain values and enums.
 */
using System.Data;
using Dapper;
using Landevio.Shared.Enums;
using Landevio.Shared.Interfaces;
using Landevio.Shared.Models;
using Microsoft.Data.SqlClient;

namespace Landevio.Connectors.Pusula;

public partial class PusulaConnector : IErpConnector
{
    public async Task<List<UnifiedUnbarcodedStock>> GetUnbarcodedStockAsync()
    {
        await using var conn = Open();
        await conn.OpenAsync();

        // Both tables are checked before any column lookup, so the join is never built against a
        // schema that lacks either one.
        bool hasBakiye = await TableExistsAsync(conn, "Bakiye");
        bool hasMalzeme = await TableExistsAsync(conn, "Malzeme");

        if (!hasBakiye || !hasMalzeme)
            return new();

        // ── Detect Bakiye columns --------------------------------------------
        var bakiyeCols = (await conn.QueryAsync<string>(
            "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='Bakiye'")
        ).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Both sets ignore case, so in each pair of alternatives below the first spelling wins
        // whenever either exists; a column stored as "ayar" still yields "m.Ayar".
        var malzemeCols = (await conn.QueryAsync<string>(
            "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='Malzeme'")
        ).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The balance is computed as borc minus Alacak, so both columns must exist.
        if (!bakiyeCols.Contains("borc") || !bakiyeCols.Contains("Alacak"))
            return new();

        // Native PK, else the material code (below)
        var pkCol = bakiyeCols.Contains("BakiyeID") ? "b.BakiyeID" :
                    bakiyeCols.Contains("ID")       ? "b.ID" : null;
        // MaterialCode join key
        var bakiyeMaterialCode = bakiyeCols.Contains("MalzemeKodu") ? "b.MalzemeKodu" :
                                 bakiyeCols.Contains("mlzkodu")     ? "b.mlzkodu" : null;
        // Name
        var malzemeName = malzemeCols.Contains("MalzemeAdi") ? "m.MalzemeAdi" :
                          malzemeCols.Contains("mlzAdi")     ? "m.mlzAdi" : "'Bilinmeyen'";
        // Join key on Malzeme side
        var malzemeMaterialCode = malzemeCols.Contains("MalzemeKodu") ? "m.MalzemeKodu" :
                                  malzemeCols.Contains("mlzkodu")     ? "m.mlzkodu" : null;
        // Karat
        var karatExpr = malzemeCols.Contains("Ayar") ? "m.Ayar" :
                        malzemeCols.Contains("ayar") ? "m.ayar" : "NULL";
        // Currency (Bakiye.Dovcinsi — optional, defaults to HAS)
        var currencyExpr = bakiyeCols.Contains("Dovcinsi") ? "b.Dovcinsi" :
                           bakiyeCols.Contains("dovcinsi") ? "b.dovcinsi" : "'HAS'";

        // With no material code on either side there is no join key. A missing primary key is
        // allowed, and ExternalId then falls back to the material code.
        if (bakiyeMaterialCode == null || malzemeMaterialCode == null)
            return new();

        // Each interpolated fragment is one of the literal alternatives chosen above. For borc
        // 12.5 and Alacak 2.5, BalanceGram is 10.0000, and rows whose balance is exactly zero are
        // left out. LastModified is the time of the query, not of the row.
        var sql = $@"
SELECT
    CAST({pkCol ?? bakiyeMaterialCode} AS NVARCHAR(50)) AS ExternalId,
    ISNULL({malzemeName}, 'Bilinmeyen')                  AS MaterialName,
    {bakiyeMaterialCode}                                        AS MaterialCode,
    CAST((b.borc - b.Alacak) AS DECIMAL(18,4))            AS BalanceGram,
    {karatExpr}                                               AS Ayar,
    {currencyExpr}                                           AS Currency,
    GETDATE()                                               AS LastModified
FROM Bakiye b
INNER JOIN Malzeme m ON {malzemeMaterialCode} = {bakiyeMaterialCode}
WHERE (b.borc - b.Alacak) <> 0
ORDER BY MaterialName";

        // A query or mapping failure reaches the caller, so it is not mistaken for having no stock.
        var rows = await conn.QueryAsync(sql);
        // ISNULL in the query keeps MaterialName from being null. Ayar becomes null whenever the
        // column's value is not an int, so a decimal or text karat column maps to null.
        return rows.Select(r => new UnifiedUnbarcodedStock
        {
            ExternalId   = r.ExternalId?.ToString() ?? "",
            MaterialName = (string)r.MaterialName,
            MaterialCode = r.MaterialCode?.ToString(),
            BalanceGram  = (decimal)r.BalanceGram,
            Ayar         = r.Ayar as int?,
            Currency     = r.Currency?.ToString(),
            LastModified = (DateTime)r.LastModified
        }).ToList();
    }

    // ─── Helpers ─────────────────────────────────────────────────────────

    private static int ParseKarat(string? ayar)
    {
        // Blank input and text that still fails to parse both give 0, because TryParse leaves v at
        // 0. For example, "22 K" becomes "22" and returns 22, while "22 ayar" returns 0.
        if (string.IsNullOrWhiteSpace(ayar)) return 0;
        int.TryParse(ayar.Replace("K","").Replace("k","").Replace(" ","").Trim(), out int v);
        return v;
    }

    private static string? NullIfEmpty(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Matching runs on the upper-cased code, so "usd" maps to Foreign. A null code or an unlisted
    /// one such as "TL" falls through to Cash.
    /// </summary>
    private static PaymentType ParsePaymentType(string? currency) =>
        currency?.ToUpperInvariant() switch
        {
            "KK" or "KREDIKARTI" => PaymentType.CreditCard,
            "GR" or "HAS"        => PaymentType.GoldExchange,
            "USD" or "EUR"       => PaymentType.Foreign,
            "EFT" or "HAVALE"    => PaymentType.BankTransfer,
            _                    => PaymentType.Cash
        };

    private static ProductCategory MapCategory(string? grupAdi)
    {
        // Null, empty or whitespace-only names map to Other.
        if (string.IsNullOrWhiteSpace(grupAdi)) return ProductCategory.Other;
        // Checks run in order and the first substring match wins. "YUZUK SETI" is a Ring and never
        // a Set. Invariant upper-casing turns "bilezik" into "BILEZIK", so the dotted-İ spellings
        // match only when they are typed that way.
        var g = grupAdi.ToUpperInvariant().Trim();
        if (g.Contains("YUZ") || g.Contains("YÜZ"))               return ProductCategory.Ring;
        if (g.Contains("BILEZIK") || g.Contains("BİLEZİK"))       return ProductCategory.Bracelet;
        if (g.Contains("KELEPCE") || g.Contains("KELEPÇE"))        return ProductCategory.Bangle;
        if (g.Contains("HALHAL"))                                  return ProductCategory.Anklet;
        if (g.Contains("KUP") || g.Contains("KÜP"))               return ProductCategory.Earring;
        if (g.Contains("KOLYE UC") || g.Contains("KOLYE UÇ"))      return ProductCategory.Pendant;
        if (g.Contains("ZINCIR") || g.Contains("ZİNCİR"))          return ProductCategory.Chain;
        // Must stay after the KOLYE UC check, because "KOLYE UC" also contains "KOL" and would
        // otherwise map to Necklace.
        if (g.Contains("KOL"))                                     return ProductCategory.Necklace;
        if (g.Contains("SET") || g.Contains("TAKIM"))              return ProductCategory.Set;
        // These are plain substring tests, so any group name that merely contains "TAM" or "YARIM"
        // is classed as a coin.
        if (g.Contains("CEYREK") || g.Contains("ÇEYREK") ||
            g.Contains("YARIM") || g.Contains("TAM") ||
            g.Contains("CUMHURIYET") || g.Contains("RESAT"))       return ProductCategory.GoldCoin;
        if (g.Contains("GRAM") || g.Contains("KULCE") || g.Contains("KÜLÇE")) return ProductCategory.GoldBar;
        if (g.Contains("SAAT"))                                    return ProductCategory.Watch;
        return ProductCategory.Other;
    }
}
