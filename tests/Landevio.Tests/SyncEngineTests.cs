using Landevio.Agent.Config;
using Landevio.Agent.Engine;
using Landevio.Shared.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace Landevio.Tests;

/// <summary>
/// These tests use the mock connector and need no SQL Server.
/// </summary>
public class SyncEngineTests
{
    [Fact]
    public async Task Mock_cycles_queue_Full_then_Delta_and_keep_them_while_the_cloud_is_down()
    {
        var dir = TestSupport.TempDir();
        // The closed-port cloud URL makes every flush fail, so all payloads stay queued.
        var config = new AgentConfig { ErpType = "mock", TenantId = "shop-1", CloudApiUrl = $"http://127.0.0.1:{TestSupport.FreePort()}" };
        using var cache = new LocalCache(dir);
        using var cloud = new CloudClient(config);
        var engine = new SyncEngine(ConnectorFactory.Create(config), cache, cloud, config, NullLogger<SyncEngine>.Instance);

        await engine.RunDeltaSyncAsync(CancellationToken.None);
        Assert.NotNull(await cache.GetLastSyncTimeAsync());
        await engine.RunDeltaSyncAsync(CancellationToken.None);

        // The nightly full sync clears the cursor before its cycle.
        await cache.ClearLastSyncTimeAsync();
        await engine.RunDeltaSyncAsync(CancellationToken.None);

        var queued = await cache.GetUnsentPayloadsAsync();
        Assert.Equal(3, queued.Count);
        // Clearing the cursor turns the third cycle into a full sync again.
        Assert.Equal(SyncType.Full, queued[2].Payload.Type);
        var full = queued[0].Payload;
        Assert.Equal(SyncType.Full, full.Type);
        Assert.Equal("shop-1", full.TenantId);
        Assert.Equal(3, full.Products.Count);
        Assert.Equal(3, full.Sales.Count);
        Assert.Equal(2, full.Customers.Count);
        Assert.Equal(43_000m, full.DailyCash!.TotalSalesTL);
        Assert.Equal(2, full.StaffPerformance.Count);
        Assert.Equal(2, full.Expenses!.Count);
        Assert.Single(full.Returns!);
        Assert.Single(full.WholesalerTransactions!);
        Assert.Equal(2, full.UnbarcodedStock!.Count);
        Assert.Equal(SyncType.Delta, queued[1].Payload.Type);

        // Each flush tried every payload still queued.
        var rows = TestSupport.Query(dir, "SELECT retry_count, last_error FROM sync_queue ORDER BY id");
        // Payloads are kept in queue order, and the oldest has been tried in all three flushes: 3,
        // 2, 1.
        Assert.Equal(new long[] { 3, 2, 1 }, rows.Select(r => (long)r[0]!));
        Assert.All(rows, r => Assert.Equal("Cloud returned non-success status", r[1]));
    }

    [Fact]
    public async Task Mock_reads_filter_by_date_and_answer_every_table()
    {
        var mock = ConnectorFactory.Create(new AgentConfig { ErpType = "Mock" });
        var test = await mock.TestConnectionAsync();
        Assert.True(test.Success);
        Assert.Equal(3, test.ProductCount);
        Assert.Equal(new[] { "S001", "S002" }, (await mock.GetSalesAsync(DateTime.Today)).Select(s => s.ExternalId));
        // No mock product changed today, so a since-date of today returns none.
        Assert.Empty(await mock.GetProductsAsync(DateTime.Today));
        var rates = await mock.GetGoldRatesAsync();
        Assert.All(rates.GoldPrices, g => Assert.True(g.BuyPrice < g.SellPrice));
        Assert.Equal(2, rates.ForexRates.Count);
    }
}
