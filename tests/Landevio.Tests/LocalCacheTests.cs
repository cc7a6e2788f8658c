/*
 * Exercises LocalCache in a fresh temporary folder: the payload queue's order, its sent, failed
 * and cleanup rules, and the last-sync cursor kept across reopening. The cleanup test reads and
 * backdates sync_queue rows directly through TestSupport.Query. It relies on the first three
 * payloads of an empty cache getting ids 1, 2 and 3.
 */
using Landevio.Agent.Engine;
using Landevio.Shared.Models;

namespace Landevio.Tests;

public class LocalCacheTests
{
    [Fact]
    public async Task Unsent_payloads_come_back_oldest_first_until_marked_sent()
    {
        var dir = TestSupport.TempDir();
        using var cache = new LocalCache(dir);
        foreach (var tenant in new[] { "a", "b", "c" })
            await cache.EnqueuePayloadAsync(new SyncPayload { TenantId = tenant });

        var unsent = await cache.GetUnsentPayloadsAsync(limit: 2);
        Assert.Equal(new[] { "a", "b" }, unsent.Select(p => p.Payload.TenantId));

        await cache.MarkAsSentAsync(unsent[0].Id);
        // Marking b failed leaves it unsent, so the next read returns it again ahead of c. Only a,
        // marked sent, drops out.
        await cache.MarkAsFailedAsync(unsent[1].Id, "boom");
        var next = await cache.GetUnsentPayloadsAsync();
        Assert.Equal(new[] { "b", "c" }, next.Select(p => p.Payload.TenantId));
    }

    [Fact]
    public async Task CleanupSent_deletes_only_sent_rows_older_than_keepDays()
    {
        var dir = TestSupport.TempDir();
        using var cache = new LocalCache(dir);
        for (var i = 0; i < 3; i++)
            await cache.EnqueuePayloadAsync(new SyncPayload { TenantId = $"t{i}" });
        await cache.MarkAsSentAsync(1);
        await cache.MarkAsSentAsync(2);
        // Row 1 counts as sent ten days ago, and row 3 is unsent but created thirty days ago. With
        // a seven-day window only row 1 is deleted: row 2 was sent just now and row 3 was never
        // sent.
        TestSupport.Query(dir, "UPDATE sync_queue SET sent_at = datetime('now', '-10 days') WHERE id = 1");
        TestSupport.Query(dir, "UPDATE sync_queue SET created_at = datetime('now', '-30 days') WHERE id = 3");

        await cache.CleanupSentAsync(keepDays: 7);

        var ids = TestSupport.Query(dir, "SELECT id FROM sync_queue ORDER BY id").Select(r => (long)r[0]!);
        Assert.Equal(new long[] { 2, 3 }, ids);
    }

    [Fact]
    public async Task Cursor_survives_reopening_and_can_be_cleared()
    {
        var dir = TestSupport.TempDir();
        var time = new DateTime(2026, 3, 5, 10, 15, 0, DateTimeKind.Utc);
        using (var cache = new LocalCache(dir))
        {
            Assert.Null(await cache.GetLastSyncTimeAsync());
            await cache.SetLastSyncTimeAsync(time);
        }
        using (var cache = new LocalCache(dir))
        {
            // The returned time is converted to UTC before comparing, so a value given back as
            // local time still matches.
            Assert.Equal(time, (await cache.GetLastSyncTimeAsync())!.Value.ToUniversalTime());
            await cache.ClearLastSyncTimeAsync();
            Assert.Null(await cache.GetLastSyncTimeAsync());
        }
    }
}
