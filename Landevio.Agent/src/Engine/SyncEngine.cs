/*
 * Runs one sync cycle. It reads the last_sync cursor from LocalCache, pulls each data set from the
 * IErpConnector, and stores the combined payload in the local queue. It then pushes queued
 * payloads through CloudClient before advancing the cursor. With no cursor the payload is marked
 * Full, and the connector calls receive null as their since value. Because the payload is queued
 * before sending, a payload that fails to push is kept and retried by later flushes.
 */
using Landevio.Agent.Config;
using Landevio.Shared.Interfaces;
using Landevio.Shared.Models;
using Microsoft.Extensions.Logging;

namespace Landevio.Agent.Engine;

public class SyncEngine
{
    private readonly IErpConnector _connector;
    private readonly LocalCache _cache;
    private readonly CloudClient _cloud;
    private readonly AgentConfig _config;
    private readonly ILogger<SyncEngine> _logger;

    public SyncEngine(
        IErpConnector connector,
        LocalCache cache,
        CloudClient cloud,
        AgentConfig config,
        ILogger<SyncEngine> logger)
    {
        _connector = connector;
        _cache = cache;
        _cloud = cloud;
        _config = config;
        _logger = logger;
    }

    /// <summary>Runs a full delta sync: fetch from ERP → enqueue → flush to cloud</summary>
    public async Task RunDeltaSyncAsync(CancellationToken ct)
    {
        _logger.LogInformation("Delta sync starting...");

        var lastSync = await _cache.GetLastSyncTimeAsync();
        // This is captured before any fetch, so records changed while fetching fall inside the
        // next cycle's window instead of after the stored cursor.
        var syncTime = DateTime.UtcNow;

        try
        {
            // A null cursor, from a first run or after ClearLastSyncTimeAsync, selects Full;
            // otherwise the type is Delta.
            var payload = new SyncPayload
            {
                TenantId = _config.TenantId,
                AgentVersion = AgentConfig.AgentVersion,
                SyncedAt = syncTime,
                Type = lastSync == null ? SyncType.Full : SyncType.Delta,
            };

            // Products
            _logger.LogInformation("Fetching products (since {LastSync})...", lastSync);
            payload.Products = await _connector.GetProductsAsync(lastSync);
            _logger.LogInformation("  -> {Count} products", payload.Products.Count);

            // Sales
            _logger.LogInformation("Fetching sales...");
            payload.Sales = await _connector.GetSalesAsync(lastSync);
            _logger.LogInformation("  -> {Count} sales", payload.Sales.Count);

            // Customers
            _logger.LogInformation("Fetching customers...");
            payload.Customers = await _connector.GetCustomersAsync(lastSync);
            _logger.LogInformation("  -> {Count} customers", payload.Customers.Count);

            // Daily cash
            _logger.LogInformation("Fetching daily cash...");
            // Daily cash ignores the cursor and is always today's local date.
            payload.DailyCash = await _connector.GetDailyCashAsync(DateTime.Today);

            // Staff performance
            _logger.LogInformation("Fetching staff performance...");
            // Without a cursor, staff performance covers the thirty days before today through
            // today.
            var perfFrom = lastSync ?? DateTime.Today.AddDays(-30);
            payload.StaffPerformance = await _connector.GetStaffPerformanceAsync(perfFrom, DateTime.Today);
            _logger.LogInformation("  -> {Count} staff records", payload.StaffPerformance.Count);

            // Expenses
            _logger.LogInformation("Fetching expenses...");
            // Only the cursor's date part is passed, so expenses from the start of the last sync's
            // day are fetched again. Null passes through when there is no cursor.
            payload.Expenses = await _connector.GetExpensesAsync(lastSync?.Date, DateTime.Today);
            _logger.LogInformation("  -> {Count} expenses", payload.Expenses.Count);

            // Returns
            _logger.LogInformation("Fetching returns...");
            payload.Returns = await _connector.GetReturnsAsync(lastSync);
            _logger.LogInformation("  -> {Count} returns", payload.Returns.Count);

            // Wholesaler transactions
            _logger.LogInformation("Fetching wholesaler transactions...");
            payload.WholesalerTransactions = await _connector.GetWholesalerTransactionsAsync(lastSync);
            _logger.LogInformation("  -> {Count} wholesaler transactions", payload.WholesalerTransactions.Count);

            // Unbarcoded stock
            _logger.LogInformation("Fetching unbarcoded stock...");
            // Unbarcoded stock takes no cursor and is fetched whole every cycle.
            payload.UnbarcodedStock = await _connector.GetUnbarcodedStockAsync();
            _logger.LogInformation("  -> {Count} unbarcoded items", payload.UnbarcodedStock.Count);

            // Enqueue for cloud delivery
            await _cache.EnqueuePayloadAsync(payload);
            // The flush reads at most 20 oldest unsent rows. If 20 or more older rows are waiting,
            // this new payload is not in this flush.
            _logger.LogInformation("Payload enqueued to local cache");

            // Flush to cloud (immediate attempt)
            await FlushToCloudAsync(ct);

            // Mark sync time
            await _cache.SetLastSyncTimeAsync(syncTime);
            _logger.LogInformation("Delta sync completed successfully at {Time}", syncTime);
        }
        catch (Exception ex)
        {
            // Swallowed so the caller's loop keeps running; lastSync is unchanged and the next
            // cycle fetches the same window again. The cloud is told of the failure.
            _logger.LogError(ex, "Delta sync failed");
            // ReportSyncErrorAsync swallows its own failures, so this call does not throw out of
            // the catch block.
            await _cloud.ReportSyncErrorAsync(ex.Message);
            // Don't throw — next cycle will retry
        }
    }

    /// <summary>Sends all pending payloads from local SQLite queue to cloud</summary>
    public async Task FlushToCloudAsync(CancellationToken ct)
    {
        // At most 20 payloads are sent per call, oldest first; the rest wait for the next flush.
        var pending = await _cache.GetUnsentPayloadsAsync(limit: 20);
        if (pending.Count == 0)
        {
            _logger.LogDebug("No unsent payloads in queue");
            return;
        }

        _logger.LogInformation("Flushing {Count} payloads to cloud...", pending.Count);

        foreach (var (id, payload) in pending)
        {
            // Cancellation is checked only between payloads. ct is not passed to CloudClient, so a
            // push already in progress runs to completion or timeout.
            if (ct.IsCancellationRequested) break;

            // PushSyncPayloadAsync returns false instead of throwing, so this catch mostly covers
            // exceptions from the cache calls.
            try
            {
                var success = await _cloud.PushSyncPayloadAsync(payload);
                if (success)
                {
                    await _cache.MarkAsSentAsync(id);
                    _logger.LogInformation("Payload {Id} sent successfully", id);
                }
                else
                {
                    // The row stays unsent and is retried on every later flush, with retry_count
                    // increased each time.
                    await _cache.MarkAsFailedAsync(id, "Cloud returned non-success status");
                    _logger.LogWarning("Payload {Id} failed to send", id);
                }
            }
            catch (Exception ex)
            {
                await _cache.MarkAsFailedAsync(id, ex.Message);
                _logger.LogWarning(ex, "Payload {Id} failed with exception", id);
            }
        }
    }

    /// <summary>Tests connection to local ERP database</summary>
    public async Task<ConnectionTestResult> TestErpConnectionAsync()
    {
        return await _connector.TestConnectionAsync();
    }
}
