using Landevio.Agent.Config;
using Landevio.Agent.Engine;
using Landevio.Shared.Enums;
using Landevio.Shared.Interfaces;
using Landevio.Shared.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace Landevio.Tests;

/// <summary>
/// The Pusula reads, through the connector that ConnectorFactory makes for ErpType "Pusula", against
/// the SQL Server stand-in and its sample database.
/// </summary>
[Collection("SqlServer")]
public class PusulaConnectorTests
{
    /// <summary>
    /// Day1 and Day2 are the two sale days of the sample database; the later tests pass times
    /// within Day2 as cursors.
    /// </summary>
    private static readonly DateTime Day1 = new(2026, 12, 10), Day2 = new(2026, 12, 11);

    private static AgentConfig Config(string database = "Pusula") =>
        new() { ErpType = "Pusula", ErpConnectionString = SqlServerFixture.ConnectionString(database) };

    private static IErpConnector Pusula(string database = "Pusula") => ConnectorFactory.Create(Config(database));

    [Fact]
    public async Task Connection_test_lists_modules_and_tells_a_foreign_or_closed_database()
    {
        var ok = await Pusula().TestConnectionAsync();
        Assert.True(ok.Success, ok.ErrorMessage);
        Assert.Equal("Pusula", ok.DatabaseName);
        Assert.Equal(6, ok.ProductCount);
        Assert.Equal("Pusula PerakendeSQL — Modüller: Personel, Altın Fiyatları, Döviz Kurları, Tamir, Satış Detay, Kasa Bakiye", ok.ErpVersion);

        var foreign = await Pusula("Muhasebe").TestConnectionAsync();
        Assert.False(foreign.Success);
        // A database lacking the core tables is refused, and the message lists the missing ones.
        Assert.StartsWith("Pusula tabloları bulunamadı: AAStok, CarHrk, Firma.", foreign.ErrorMessage);

        // FreePort gives a port nobody listens on, and Connect Timeout=2 keeps this failure to a
        // couple of seconds.
        var closed = await ConnectorFactory.Create(new AgentConfig
        {
            ErpType = "Pusula",
            ErpConnectionString = $"Server=127.0.0.1,{TestSupport.FreePort()};Database=Pusula;User Id=sa;Password=;Encrypt=False;Connect Timeout=2"
        }).TestConnectionAsync();
        Assert.False(closed.Success);
        Assert.NotNull(closed.ErrorMessage);
    }

    [Fact]
    public async Task Products_are_the_in_stock_items_with_mapped_categories()
    {
        var products = (await Pusula().GetProductsAsync()).ToDictionary(p => p.ExternalId);
        Assert.Equal(new[] { "1001", "1002", "1003", "1004", "1005", "1010" }, products.Keys);
        Assert.Equal(ProductCategory.Ring, products["1001"].Category);
        Assert.Equal(ProductCategory.Bracelet, products["1002"].Category);
        Assert.Equal(ProductCategory.Necklace, products["1003"].Category);
        Assert.Equal(ProductCategory.Pendant, products["1004"].Category);
        Assert.Equal(ProductCategory.GoldCoin, products["1005"].Category);
        Assert.Equal(ProductCategory.GoldBar, products["1010"].Category);
        Assert.Equal(ProductType.Special, products["1004"].ProductType);
        Assert.Equal(ProductType.Gold, products["1001"].ProductType);
        Assert.Equal(14, products["1003"].Karat);
        Assert.Equal(("Marka Gold", 5.25m, 3), (products["1001"].BrandName, products["1001"].WeightGram, products["1005"].StockQuantity));

        var changed = await Pusula().GetProductsAsync(new DateTime(2026, 12, 5));
        // With a since-date only the items changed after it come back, not the whole stock.
        Assert.Equal(new[] { "1002", "1010" }, changed.Select(p => p.ExternalId));
    }

    [Fact]
    public async Task Sales_join_lines_keep_unbarcoded_apart_and_net_returns()
    {
        var sales = await Pusula().GetSalesAsync();
        // Sales come newest first. The unbarcoded line becomes its own sale with a "UB_" id
        // instead of joining its receipt.
        Assert.Equal(new[] { "5003", "5002", "UB_5004_5", "5001" }, sales.Select(s => s.ExternalId));

        var twoLines = sales.Single(s => s.ExternalId == "5001");
        Assert.Equal(2, twoLines.Items.Count);
        // The HAS total is TL over the 3000 TL HAS price: 21600 / 3000 = 7.2.
        Assert.Equal((21600m, 7.2m, 1.1m), (twoLines.TotalAmountTL, twoLines.TotalAmountHAS, twoLines.ProfitHAS));
        Assert.Equal(("Mehmet Kaya", PaymentType.Cash), (twoLines.StaffName, twoLines.PaymentType));

        var card = sales.Single(s => s.ExternalId == "5002");
        Assert.Equal(PaymentType.CreditCard, card.PaymentType);
        Assert.Equal(3.08m, card.Items[0].CostHAS); // 250 USD at 37.00 TL, in HAS at 3000 TL

        var loose = sales.Single(s => s.ExternalId == "UB_5004_5").Items.Single();
        Assert.True(loose.IsUnbarcoded);
        Assert.Equal(("HURDA", "22 Ayar Hurda", 22, 4.5m), (loose.UnbarcodedCategory, loose.ProductName, loose.Karat, loose.CostHAS));
        Assert.Equal(PaymentType.GoldExchange, sales.Single(s => s.ExternalId == "UB_5004_5").PaymentType);

        var refund = sales.Single(s => s.ExternalId == "5003");
        Assert.True(refund.IsCancelled);
        // A return is netted as negatives: 30000 TL at 3000 TL per HAS gives -10 HAS, with
        // quantity -1.
        Assert.Equal((-30000m, -10m, -1, -0.5m), (refund.TotalAmountTL, refund.TotalAmountHAS, refund.Items[0].Quantity, refund.ProfitHAS));

        // A cursor taken during the day still reads that whole day.
        Assert.Equal(new[] { "5003", "5002", "UB_5004_5" }, (await Pusula().GetSalesAsync(Day2.AddHours(15))).Select(s => s.ExternalId));
    }

    [Fact]
    public async Task Customers_carry_purchase_and_profit_totals()
    {
        var customers = await Pusula().GetCustomersAsync();
        Assert.Equal(new[] { "Ahmet Yılmaz", "Ayşe Demir", "Kuyumcu Ali", "Mehmet Kaya" }, customers.Select(c => c.FullName));
        var ahmet = customers[0];
        Assert.Equal((21600m, 7.2m, 1.7m, 2), (ahmet.TotalPurchasesTL, ahmet.TotalPurchasesHAS, ahmet.TotalProfitHAS, ahmet.TotalTransactions));
        Assert.Equal(Day1.AddHours(11), ahmet.LastPurchaseDate);
        Assert.Null(customers[1].Phone);
        Assert.Equal((0m, 0, (DateTime?)null), (customers[2].TotalPurchasesTL, customers[2].TotalTransactions, customers[2].LastPurchaseDate));
    }

    [Fact]
    public async Task Daily_cash_sums_balances_and_the_days_movements()
    {
        // A cursor inside Day2 still reports Day2 as a whole, so Date is the day's midnight.
        var cash = await Pusula().GetDailyCashAsync(Day2.AddHours(15));
        Assert.Equal(Day2, cash.Date);
        Assert.Equal((200000m, 20.5m), (cash.ClosingBalanceTL, cash.ClosingGoldGram));
        Assert.Equal(5, cash.AccountBreakdown.Count);
        Assert.All(cash.Transactions, t => Assert.Equal(TransactionType.Balance, t.Type));
        // Only sales are counted here; the return is kept apart in TotalReturnsTL and
        // TotalReturnsHAS.
        Assert.Equal((29000m, 9.6m, 2, 5m), (cash.TotalSalesTL, cash.TotalSalesHAS, cash.DailySaleCount, cash.DailySaleGram));
        Assert.Equal((30000m, 10m), (cash.TotalReturnsTL, cash.TotalReturnsHAS));
        // Expenses are converted at the HAS price: 2500 / 3000 = 0.8333.
        Assert.Equal((2500m, 0.8333m), (cash.TotalExpensesTL, cash.TotalExpensesHAS));
    }

    [Fact]
    public async Task Staff_performance_is_per_staff_or_a_shop_total_without_HanTez()
    {
        var staff = await Pusula().GetStaffPerformanceAsync(Day1, Day2);
        // The trailing space in "Zeynep " is expected, because the name comes back untrimmed.
        Assert.Equal(new[] { ("Zeynep ", 2, 9.6m), ("Mehmet Kaya", 2, 7.2m) }, staff.Select(s => (s.StaffName, s.SaleCount, s.TotalRevenueHAS)));

        // The database without HanTez yields one shop-wide row instead of per-staff rows.
        var total = Assert.Single(await Pusula("PusulaNoStaff").GetStaffPerformanceAsync(Day1, Day2));
        // The average is per sale: 16.8 HAS / 3 = 5.6, and 50600 TL = 21600 + 29000.
        Assert.Equal(("Tüm Personel", 3, 50600m, 16.8m, 5.6m), (total.StaffName, total.SaleCount, total.TotalRevenueTL, total.TotalRevenueHAS, total.AverageSaleHAS));
    }

    [Fact]
    public async Task Gold_rates_buy_below_sell_and_forex_of_the_latest_day()
    {
        var rates = await Pusula().GetGoldRatesAsync();
        Assert.Equal(new[] { "HAS", "22 Ayar", "Çeyrek" }, rates.GoldPrices.Select(g => g.Name));
        Assert.All(rates.GoldPrices, g => Assert.True(g.BuyPrice < g.SellPrice, g.Name));
        Assert.Equal((2950m, 3000m), (rates.GoldPrices[0].BuyPrice, rates.GoldPrices[0].SellPrice));
        // Forex rates come ordered by currency code and only from the latest rate day.
        Assert.Equal(new[] { ("EUR", 39.7m, 39.9m), ("USD", 36.8m, 37m) }, rates.ForexRates.Select(f => (f.Currency, f.BuyRate, f.SellRate)));
        Assert.All(rates.ForexRates, f => Assert.Equal(Day2, f.RateDate));
    }

    [Fact]
    public async Task Expenses_are_the_GIDER_3xx_and_4xx_rows_in_the_range()
    {
        var all = await Pusula().GetExpensesAsync();
        Assert.Equal(new[] { ("Elektrik", 1500m, (string?)null), ("Kira", 20000m, "Aralık kirası") }, all.Select(e => (e.Category, e.AmountTL, e.Description)));
        // An end date equal to the start date still covers that whole day.
        Assert.Equal(new[] { "7" }, (await Pusula().GetExpensesAsync(Day1, Day1)).Select(e => e.ExternalId));
    }

    [Fact]
    public async Task Returns_hold_customer_and_supplier_returns()
    {
        var returns = await Pusula().GetReturnsAsync();
        Assert.Equal(new[] { ("SupplierReturn", "Altın Toptan A.Ş.", (string?)null), ("CustomerReturn", "Ahmet Yılmaz", "Mehmet Kaya") },
            returns.Select(r => (r.ReturnType, r.CounterpartyName!, r.StaffName)));
        Assert.Equal((10m, 30000m, 22), (returns[1].AmountHAS, returns[1].AmountTL, returns[1].Karat));
        // Both returns fall on Day2, so a mid-day cursor still returns them.
        Assert.Equal(2, (await Pusula().GetReturnsAsync(Day2.AddHours(15))).Count);
    }

    [Fact]
    public async Task Wholesaler_movements_are_classed_as_payment_return_or_purchase()
    {
        var moves = await Pusula().GetWholesalerTransactionsAsync();
        // The payment is converted at the HAS price: 50000 / 3000 = 16.6667.
        Assert.Equal(new[] { ("Return", 9.5m), ("Purchase", 14m), ("Payment", 16.6667m) }, moves.Select(m => (m.TransactionType, m.AmountHAS)));
        Assert.Equal(50000m, moves[2].AmountTL);
        Assert.Equal(new[] { "12" }, (await Pusula().GetWholesalerTransactionsAsync(Day2.AddHours(18))).Select(m => m.ExternalId));
    }

    [Fact]
    public async Task Unbarcoded_stock_drops_zero_balances()
    {
        var stock = await Pusula().GetUnbarcodedStockAsync();
        // Balances of zero are left out, and each row keeps its own currency, HAS or GR.
        Assert.Equal(new[] { ("22 Ayar Hurda", 100m, (int?)22, "HAS"), ("24 Ayar Külçe Parça", 17.25m, 24, "GR") },
            stock.Select(s => (s.MaterialName, s.BalanceGram, s.Ayar, s.Currency!)));
        // Without a BakiyeID or ID column the material code identifies the balance.
        Assert.Equal(new[] { "101", "103" }, (await Pusula("PusulaNoStaff").GetUnbarcodedStockAsync()).Select(s => s.ExternalId));
    }

    [Fact]
    public async Task A_Pusula_cycle_queues_a_payload_with_every_table()
    {
        var config = Config();
        // The cloud URL points at a closed port, so the upload fails and the payload stays queued.
        config.CloudApiUrl = $"http://127.0.0.1:{TestSupport.FreePort()}";
        using var cache = new LocalCache(TestSupport.TempDir());
        using var cloud = new CloudClient(config);
        await new SyncEngine(ConnectorFactory.Create(config), cache, cloud, config, NullLogger<SyncEngine>.Instance).RunDeltaSyncAsync(CancellationToken.None);

        var payload = Assert.Single(await cache.GetUnsentPayloadsAsync()).Payload;
        // With no cursor stored yet, the first cycle is a full sync.
        Assert.Equal(SyncType.Full, payload.Type);
        Assert.Equal((6, 4, 4), (payload.Products.Count, payload.Sales.Count, payload.Customers.Count));
        Assert.Equal(200000m, payload.DailyCash!.ClosingBalanceTL);
        Assert.NotNull(payload.StaffPerformance);
        Assert.Equal((2, 2, 3, 2), (payload.Expenses!.Count, payload.Returns!.Count, payload.WholesalerTransactions!.Count, payload.UnbarcodedStock!.Count));
    }
}
