/*
 * Creates the connector, local cache, cloud client and sync engine once, then runs fixed stages in
 * order: a licence loop, a cloud health check and an ERP test whose outcomes are only logged, an
 * update check that stops the host when it returns true, and the sync loop. The licence loop
 * retries only when validation throws; a false answer stops the host. The cache and cloud client
 * are disposed when ExecuteAsync returns.
 */
using Landevio.Agent.Config;
using Landevio.Agent.Engine;
using Microsoft.Extensions.Options;

namespace Landevio.Agent.Service;

/// <summary>
/// The agent's loop: licence first, then the start-up checks, then one sync every
/// SyncIntervalSeconds, with a full sync and an outbox clean-up once a night at FullSyncHour.
/// </summary>
public class Worker : BackgroundService
{
    private readonly AgentConfig _config;
    private readonly ILoggerFactory _loggers;
    private readonly ILogger<Worker> _logger;
    private readonly IHostApplicationLifetime _lifetime;

    public Worker(IOptions<AgentConfig> config, ILoggerFactory loggers, IHostApplicationLifetime lifetime)
    {
        _config = config.Value;
        _loggers = loggers;
        _logger = loggers.CreateLogger<Worker>();
        _lifetime = lifetime;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var connector = ConnectorFactory.Create(_config);
        using var cache = new LocalCache(Path.Combine(AppContext.BaseDirectory, "data"));
        using var cloud = new CloudClient(_config);
        var engine = new SyncEngine(connector, cache, cloud, _config, _loggers.CreateLogger<SyncEngine>());
        var interval = TimeSpan.FromSeconds(_config.SyncIntervalSeconds);
        _logger.LogInformation("Landevio Agent v{Version} starting (ERP: {Erp})", AgentConfig.AgentVersion, connector.ErpName);

        // Nothing syncs until the cloud accepts the key; only an unreachable server is asked again.
        while (true)
        {
            try
            {
                if (await cloud.ValidateLicenseAsync(_config.LicenseKey))
                    break;
                _logger.LogError("License key refused by the cloud. Agent stopping.");
                _lifetime.StopApplication();
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("License server unreachable ({Error}); retrying in {Seconds} s", ex.Message, _config.SyncIntervalSeconds);
            }
            // Task.Delay with ct throws on shutdown, so a stop while waiting for the licence
            // server ends ExecuteAsync. The wait reuses the sync interval.
            await Task.Delay(interval, ct);
        }
        _logger.LogInformation("License accepted");

        _logger.LogInformation("Cloud health check: {Healthy}", await cloud.HealthCheckAsync() ? "OK" : "unreachable");
        var erp = await engine.TestErpConnectionAsync();
        if (erp.Success)
            _logger.LogInformation("ERP connection OK: {Db}, {Count} products, {Version}", erp.DatabaseName, erp.ProductCount, erp.ErpVersion);
        else
            _logger.LogError("ERP connection failed: {Error}", erp.ErrorMessage);

        if (await AutoUpdater.CheckAndApplyAsync(cloud, _logger))
        {
            _lifetime.StopApplication();
            return;
        }

        // Holds the date the nightly step last ran, so it fires once per day although the hour
        // test stays true for a whole hour. With FullSyncHour 3 and a 300 s interval, the 03:00
        // pass clears and cleans, and the passes from 03:05 to 03:55 skip it.
        DateTime? lastNightly = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (DateTime.Now.Hour == _config.FullSyncHour && lastNightly != DateTime.Today)
                {
                    lastNightly = DateTime.Today;
                    _logger.LogInformation("Nightly full sync");
                    // This runs before RunDeltaSyncAsync in the same pass, so that pass starts
                    // with no stored last sync time.
                    await cache.ClearLastSyncTimeAsync();
                    await cache.CleanupSentAsync();
                }
                await engine.RunDeltaSyncAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // The filter lets exceptions raised by cancellation at shutdown leave the loop
                // unlogged. Any other failure is logged and reported, and the loop goes on after
                // the usual delay.
                _logger.LogError(ex, "Sync cycle failed");
                await cloud.ReportSyncErrorAsync(ex.Message);
            }
            await Task.Delay(interval, ct);
        }
    }
}
