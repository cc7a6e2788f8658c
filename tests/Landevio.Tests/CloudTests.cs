/*
 * Drives the agent's sync engine, cloud client, updater and whole program against the local cloud
 * that ProgramRun.Cloud starts, then checks the JSON files that cloud writes under its folder's
 * received directory. Agent builds one Mock-ERP agent per test with a fresh tenant and its own
 * cache folder, and Received reads the saved files back by kind. Two tests start the cloud only
 * after the agent has acted, to check queuing and health checks while nothing listens. One test
 * never starts it at all, to check licence retries.
 */
using System.IO.Compression;
using System.Text.Json;
using Landevio.Agent.Config;
using Landevio.Agent.Engine;
using Landevio.Shared.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace Landevio.Tests;

/// <summary>The agent's cloud jobs, against the cloud stand-in started on a free port.</summary>
public class CloudTests
{
    /// <summary>
    /// Each call gets a tenant of shop- plus six hex characters of a new Guid, so every test's
    /// pushes carry their own tenant. The engine is built from the same config, cache and cloud
    /// client that are returned, so tests can inspect or change them afterwards.
    /// </summary>
    private static (AgentConfig Config, LocalCache Cache, CloudClient Cloud, SyncEngine Engine, string Data) Agent(int port)
    {
        var config = new AgentConfig { ErpType = "Mock", TenantId = "shop-" + Guid.NewGuid().ToString("N")[..6], CloudApiUrl = $"http://127.0.0.1:{port}" };
        var data = TestSupport.TempDir();
        var cache = new LocalCache(data);
        var cloud = new CloudClient(config);
        return (config, cache, cloud, new SyncEngine(ConnectorFactory.Create(config), cache, cloud, config, NullLogger<SyncEngine>.Instance), data);
    }

    /// <summary>
    /// Files are ordered by name and parsed whole. The tests read index 0 as the first payload
    /// sent, so they depend on the names sorting in sending order.
    /// </summary>
    private static List<JsonElement> Received(string folder, string kind) =>
        Directory.GetFiles(Path.Combine(folder, "received"), $"*-{kind}.json").Order()
            .Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement).ToList();

    [Fact]
    public async Task A_cycle_pushes_its_payload_and_the_next_one_sends_a_Delta()
    {
        var port = TestSupport.FreePort();
        var stub = TestSupport.TempDir();
        using var cloudRun = ProgramRun.Cloud(port, stub);
        var (config, cache, cloud, engine, _) = Agent(port);

        // The first cycle must push a Full payload and leave nothing queued. The second must then
        // push a Delta.
        await engine.RunDeltaSyncAsync(CancellationToken.None);
        Assert.Empty(await cache.GetUnsentPayloadsAsync());
        await engine.RunDeltaSyncAsync(CancellationToken.None);

        var pushed = Received(stub, "push");
        Assert.Equal(2, pushed.Count);
        Assert.Equal(config.TenantId, pushed[0].GetProperty("tenant").GetString());
        var full = pushed[0].GetProperty("body");
        Assert.Equal((int)SyncType.Full, full.GetProperty("Type").GetInt32());
        Assert.Equal(new[] { "P001", "P002", "P003" }, full.GetProperty("Products").EnumerateArray().Select(p => p.GetProperty("ExternalId").GetString()));
        Assert.Equal(2, full.GetProperty("UnbarcodedStock").GetArrayLength());
        Assert.Equal((int)SyncType.Delta, pushed[1].GetProperty("body").GetProperty("Type").GetInt32());
    }

    [Fact]
    public async Task Payloads_queued_while_the_cloud_is_down_are_delivered_oldest_first()
    {
        var port = TestSupport.FreePort();
        var stub = TestSupport.TempDir();
        // Nothing listens on the port yet, so both cycles' payloads must stay queued in the cache.
        var (_, cache, _, engine, _) = Agent(port);
        await engine.RunDeltaSyncAsync(CancellationToken.None);
        await engine.RunDeltaSyncAsync(CancellationToken.None);
        Assert.Equal(2, (await cache.GetUnsentPayloadsAsync()).Count);

        using var cloudRun = ProgramRun.Cloud(port, stub);
        // A single flush must deliver the whole backlog, and the received order shows the older
        // Full payload went before the Delta.
        await engine.FlushToCloudAsync(CancellationToken.None);

        Assert.Empty(await cache.GetUnsentPayloadsAsync());
        Assert.Equal(new[] { (int)SyncType.Full, (int)SyncType.Delta },
            Received(stub, "push").Select(p => p.GetProperty("body").GetProperty("Type").GetInt32()));
    }

    [Fact]
    public async Task Health_check_follows_the_cloud_and_a_failed_cycle_is_reported_to_it()
    {
        var port = TestSupport.FreePort();
        var stub = TestSupport.TempDir();
        var (config, cache, cloud, _, _) = Agent(port);
        Assert.False(await cloud.HealthCheckAsync());

        using var cloudRun = ProgramRun.Cloud(port, stub);
        Assert.True(await cloud.HealthCheckAsync());
        config.ErpType = "Pusula";
        // Pointing Pusula at a free port with a two-second connect timeout makes the cycle fail
        // quickly on a SQL Server connection error. That failure must reach the cloud as exactly
        // one error report carrying the agent's version.
        config.ErpConnectionString = $"Server=127.0.0.1,{TestSupport.FreePort()};Database=Pusula;User Id=sa;Password=;Encrypt=False;Connect Timeout=2";
        await new SyncEngine(ConnectorFactory.Create(config), cache, cloud, config, NullLogger<SyncEngine>.Instance).RunDeltaSyncAsync(CancellationToken.None);

        var report = Assert.Single(Received(stub, "error")).GetProperty("body");
        Assert.Contains("SQL Server", report.GetProperty("error").GetString());
        Assert.Equal(AgentConfig.AgentVersion, report.GetProperty("agentVersion").GetString());
    }

    [Fact]
    public void A_refused_licence_stops_the_agent_before_any_sync()
    {
        var port = TestSupport.FreePort();
        var stub = TestSupport.TempDir();
        using var cloudRun = ProgramRun.Cloud(port, stub);

        // The Agent__ prefixed environment variables set the program's Agent settings through the
        // usual .NET double-underscore mapping. Passing Output as the assertion message shows the
        // agent's log when a check fails.
        using var agent = new ProgramRun("Landevio.Agent", "Landevio.Agent.dll", "", new()
        {
            ["Agent__CloudApiUrl"] = $"http://127.0.0.1:{port}",
            ["Agent__ErpType"] = "Mock",
            ["Agent__LicenseKey"] = "any-key",
            ["Agent__SyncIntervalSeconds"] = "1",
        });

        Assert.True(agent.WaitForExit(TimeSpan.FromSeconds(30)), agent.Output);
        Assert.Contains("License key refused", agent.Output);
        Assert.DoesNotContain("sync starting", agent.Output);
        Assert.Empty(Directory.GetFiles(Path.Combine(stub, "received")));
    }

    [Fact]
    public void An_unreachable_licence_server_is_asked_again()
    {
        using var agent = new ProgramRun("Landevio.Agent", "Landevio.Agent.dll", "", new()
        {
            ["Agent__CloudApiUrl"] = $"http://127.0.0.1:{TestSupport.FreePort()}",
            ["Agent__ErpType"] = "Mock",
            ["Agent__SyncIntervalSeconds"] = "1",
        });

        // The agent must still be running after six seconds. It must also have logged "License
        // server unreachable" at least twice (Split gives more than two parts), so it keeps asking
        // instead of exiting or syncing.
        Assert.False(agent.WaitForExit(TimeSpan.FromSeconds(6)), agent.Output);
        Assert.True(agent.Output.Split("License server unreachable").Length > 2, agent.Output);
        Assert.DoesNotContain("sync starting", agent.Output);
    }

    [Fact]
    public async Task Self_update_applies_only_a_newer_well_formed_release()
    {
        var port = TestSupport.FreePort();
        var stub = TestSupport.TempDir();
        var releases = Directory.CreateDirectory(Path.Combine(stub, "releases")).FullName;
        using var cloudRun = ProgramRun.Cloud(port, stub);
        var (_, _, cloud, _, _) = Agent(port);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Puts stubs/bin under the repository root first on PATH, so any program looked up through
        // PATH is taken from there first. This change applies to the whole test process.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(ProgramRun.Root, "stubs", "bin") + Path.PathSeparator + path);

        // Empties the releases folder, then for a non-empty version adds one zip whose only entry,
        // Landevio.Agent.dll, holds the version text. The extracted file therefore shows which
        // release was applied.
        void Release(string version)
        {
            foreach (var f in Directory.GetFiles(releases)) File.Delete(f);
            if (version == "") return;
            using var zip = ZipFile.Open(Path.Combine(releases, $"LandevioAgent-{version}.zip"), ZipArchiveMode.Create);
            using var w = new StreamWriter(zip.CreateEntry("Landevio.Agent.dll").Open());
            w.Write(version);
        }

        Release("");
        Assert.False(await AutoUpdater.CheckAndApplyAsync(cloud, NullLogger.Instance));
        Release(AgentConfig.AgentVersion);
        Assert.False(await AutoUpdater.CheckAndApplyAsync(cloud, NullLogger.Instance));
        Release("9.x");
        Assert.False(await AutoUpdater.CheckAndApplyAsync(cloud, NullLogger.Instance));

        Release("9.0.0");
        Assert.True(await AutoUpdater.CheckAndApplyAsync(cloud, NullLogger.Instance));
        // Takes the most recently created LandevioAgent-Update directory in the temp folder, since
        // earlier runs can leave others behind.
        var extracted = Directory.GetDirectories(Path.GetTempPath(), "LandevioAgent-Update*").MaxBy(Directory.GetCreationTimeUtc)!;
        Assert.Equal("9.0.0", File.ReadAllText(Path.Combine(extracted, "LandevioAgent-Update", "Landevio.Agent.dll")));
    }
}
