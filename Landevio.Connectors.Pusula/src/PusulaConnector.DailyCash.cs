/*
 * Builds a one-day cash summary from the Pusula SQL database, using its own connection and up to
 * four sequential queries. When the firmabak table exists, cash, POS and bank account balances
 * become balance transactions and account rows, and are summed into TL and gold closing totals.
 * Otherwise those fields keep whatever the register initializes them to. Sales, returns and
 * expenses for the day come from aggregate queries on CarHrk joined to Firma, filtered by movement
 * type and account type, and each defaults to zero when nothing matches.
 */
using Dapper;
using Landevio.Shared.Enums;
using Landevio.Shared.Interfaces;
using Landevio.Shared.Models;
using Microsoft.Data.SqlClient;

namespace Landevio.Connectors.Pusula;

public partial class PusulaConnector : IErpConnector
{
    
    public async Task<UnifiedCashRegister> GetDailyCashAsync(DateTime date)
{
    await using var conn = Open();
    await conn.OpenAsync();

    bool hasFirmaBak = await TableExistsAsync(conn, "firmabak");
    
    var cash = new UnifiedCashRegister
    {
        Date = date.Date,
        Transactions = new List<UnifiedCashTransaction>()
    };

    if (hasFirmaBak)
    {
        // Kasa/POS/Banka bakiyeleri
        var balances = await conn.QueryAsync(@"
SELECT
    f.firmaTanimi                               AS Name,
    f.firmaTipi                                 AS Type,
    CAST((b.borc - b.Alacak) AS DECIMAL(18,4)) AS Balance,
    b.Dovcinsi                                  AS Currency
FROM firmabak b
INNER JOIN firma f ON f.firmakodu = b.firmakodu
WHERE f.firmaTipi IN ('KASA','POS','BANKALAR')
ORDER BY f.firmaTipi, f.firmaTanimi");

        decimal closingTL = 0m;
        decimal closingGold = 0m;

        foreach (var b in balances)
        {
            // The balance is debit minus credit, so borc 1500 and Alacak 400 give 1100.
            decimal balance  = (decimal)b.Balance;
            string  currency = (string)b.Currency;

            // TransactionDate keeps the caller's time of day, while cash.Date is truncated to
            // midnight.
            cash.Transactions.Add(new UnifiedCashTransaction
            {
                ExternalId      = $"BAL_{b.Name}",
                TransactionDate = date,
                Type            = TransactionType.Balance,
                Description     = $"{b.Type}: {b.Name}",
                Amount          = balance,
                Currency        = currency
            });

            cash.AccountBreakdown.Add(new UnifiedCashAccount
            {
                AccountName = (string)b.Name,
                AccountType = (string)b.Type,
                Balance     = balance,
                Currency    = currency
            });

            // Matching is exact and case-sensitive. A row in any other currency, such as USD,
            // still appears in the transactions and breakdown but is added to neither closing
            // total.
            if (currency == "TL." || currency == "TL" || currency == "TR")
                closingTL += balance;
            else if (currency == "HAS" || currency == "GR")
                closingGold += balance;
        }

        cash.ClosingBalanceTL = closingTL;
        cash.ClosingGoldGram  = closingGold;
    }

    // Satış: HrkTip=355, Firma tipi MUSTERI
    var sales = await conn.QueryFirstOrDefaultAsync(@"
SELECT
    COUNT(DISTINCT c.CSatnum)                       AS SaleCount,
    CAST(ISNULL(SUM(c.Tutar_Bil), 0) AS DECIMAL(18,4)) AS TotalHAS,
    CAST(ISNULL(SUM(c.Tutar),     0) AS DECIMAL(18,4)) AS TotalTL,
    CAST(ISNULL(SUM(c.Miktar),    0) AS DECIMAL(18,4)) AS TotalGram
FROM CarHrk c
INNER JOIN Firma f ON f.firmaKodu = c.Firkod
WHERE c.HrkTip = 355
  AND f.firmaTipi = 'MUSTERI'
  AND CAST(c.CariTrh AS DATE) = @date",
        new { date = date.Date });

    // ISNULL and COUNT already yield zero when no movements match, and the null-coalescing covers
    // a missing row. The day filter compares the date part of CariTrh, so time of day is ignored.
    cash.TotalSalesTL    = sales?.TotalTL    ?? 0;
    cash.TotalSalesHAS   = sales?.TotalHAS   ?? 0;
    cash.DailySaleCount  = (int)(sales?.SaleCount ?? 0);
    cash.DailySaleGram   = sales?.TotalGram  ?? 0;

    // İade: HrkTip=498, Firma tipi MUSTERI
    var returns = await conn.QueryFirstOrDefaultAsync(@"
SELECT
    CAST(ISNULL(SUM(c.Tutar_Bil), 0) AS DECIMAL(18,4)) AS TotalHAS,
    CAST(ISNULL(SUM(c.Tutar),     0) AS DECIMAL(18,4)) AS TotalTL
FROM CarHrk c
INNER JOIN Firma f ON f.firmaKodu = c.Firkod
WHERE c.HrkTip = 498
  AND f.firmaTipi = 'MUSTERI'
  AND CAST(c.CariTrh AS DATE) = @date",
        new { date = date.Date });

    cash.TotalReturnsTL  = returns?.TotalTL  ?? 0;
    cash.TotalReturnsHAS = returns?.TotalHAS ?? 0;

    // Gider: Firma tipi GIDER
    var expenses = await conn.QueryFirstOrDefaultAsync(@"
SELECT
    CAST(ISNULL(SUM(ABS(c.Tutar_Bil)), 0) AS DECIMAL(18,4)) AS TotalHAS,
    CAST(ISNULL(SUM(ABS(c.Tutar)),     0) AS DECIMAL(18,4)) AS TotalTL
FROM CarHrk c
INNER JOIN Firma f ON f.firmaKodu = c.Firkod
WHERE f.firmaTipi = 'GIDER'
  AND c.HrkTip IN ('303','500')
  AND CAST(c.CariTrh AS DATE) = @date",
        new { date = date.Date });

    // ABS in the query makes the sign irrelevant, so movements of -200 and 300 give an expense
    // total of 500.
    cash.TotalExpensesTL  = expenses?.TotalTL  ?? 0;
    cash.TotalExpensesHAS = expenses?.TotalHAS ?? 0;

    return cash;
}
}
