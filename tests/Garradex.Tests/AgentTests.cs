/*
 * Runs the renewal worker against the local API server, which refuses every offline key. Also
 * steps the renewal schedule through set times.
 */
using System.Text.Json;
using Xunit;

namespace Garradex.Tests;

public class AgentTests {
    [Fact]
    public async Task WorkerRecordsTheRefusedRenewalAndItsHeartbeat() {
        Setup.Fresh();
        var api = new ApiClient(new DeviceStore());
        await Setup.SignIn(api);
        var directory = Path.Combine(Setup.Root, "worker");
        var status = Path.Combine(directory, "license-renewal-status.json");
        // Started without awaiting since it never ends. The loop then waits up to 10 s, 100 polls
        // of 100 ms, for the first status file.
        _ = new LicenseRenewalWorker(directory, () => api.Catalog()).RunForever();
        for (var i = 0; i < 100 && !File.Exists(status); i++) await Task.Delay(100);

        using var recorded = JsonDocument.Parse(File.ReadAllBytes(status));
        Assert.True(recorded.RootElement.GetProperty("last_attempt").TryGetDateTimeOffset(out _));
        Assert.Equal("Offline key registration failed.", JsonFields.S(recorded.RootElement, "error"));
        Assert.True(LicenseWorkerHealth.Responding(directory, DateTimeOffset.UtcNow));
        // 91 seconds on, the same heartbeat counts as stale, and a folder with no status never
        // counts as responding.
        Assert.False(LicenseWorkerHealth.Responding(directory, DateTimeOffset.UtcNow.AddSeconds(91)));
        Assert.False(LicenseWorkerHealth.Responding(Setup.Downloads, DateTimeOffset.UtcNow));
    }

    [Fact]
    public void ScheduleRetriesFailuresSoonerAndHonoursEachRefreshRequestOnce() {
        var schedule = new LicenseRenewalSchedule();
        var start = DateTimeOffset.UnixEpoch;
        Assert.True(schedule.BeginIfDue(start, null));
        // A failure at the epoch makes the next try due 60 s later, not at 59. A success then
        // waits six hours.
        schedule.Finished(false, start);
        Assert.False(schedule.BeginIfDue(start.AddSeconds(59), null));
        var retry = start.AddSeconds(60);
        Assert.True(schedule.BeginIfDue(retry, null));
        schedule.Finished(true, retry);
        Assert.False(schedule.BeginIfDue(retry.AddHours(6).AddSeconds(-1), null));

        // A refresh request made at retry+10 s still waits until 60 s after the last run and is
        // then honoured once. After that run, the next one is due six hours on.
        var request = retry.AddSeconds(10);
        Assert.False(schedule.BeginIfDue(retry.AddSeconds(59), request));
        Assert.True(schedule.BeginIfDue(retry.AddSeconds(60), request));
        schedule.Finished(true, retry.AddSeconds(60));
        Assert.False(schedule.BeginIfDue(retry.AddSeconds(120), request));
        Assert.True(schedule.BeginIfDue(retry.AddSeconds(60).AddHours(6), null));
    }
}
