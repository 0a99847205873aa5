using System.Text.Json;

namespace Garradex;

public sealed class LicenseRenewalSchedule {
    private DateTimeOffset? observedRequest;
    /// <summary>
    /// MinValue makes the first poll always due.
    /// </summary>
    public DateTimeOffset NextAttempt { get; private set; } = DateTimeOffset.MinValue;
    private DateTimeOffset lastAttempt = DateTimeOffset.MinValue;

    public bool BeginIfDue(DateTimeOffset now, DateTimeOffset? request) {
        // A request is identified by the refresh file's last write time, so one already honoured
        // is not honoured again until the file is rewritten.
        bool explicitRequest = request is not null && request != observedRequest;
        // Proceeds when the schedule is due, or on a new request at least 60 seconds after the
        // previous attempt started.
        if (now < NextAttempt && (!explicitRequest || now - lastAttempt < TimeSpan.FromSeconds(60)))
            return false;
        lastAttempt = now;
        observedRequest = request;
        return true;
    }

    /// <summary>
    /// Success waits 21600 s (6 h) before the next attempt, and failure retries after 60 s.
    /// </summary>
    public void Finished(bool success, DateTimeOffset now) =>
        NextAttempt = now.AddSeconds(success ? 21600 : 60);
}

public static class LicenseWorkerHealth {
    public static bool Responding(string directory, DateTimeOffset now) {
        try {
            var recorded = JsonSerializer.Deserialize<DateTimeOffset>(
                File.ReadAllBytes(Path.Combine(directory, "license-worker-heartbeat.json")));
            var age = now - recorded;
            // Heartbeats are written about every 15 s, so 90 s allows for slow polls, and -5 s
            // tolerates slight clock skew.
            return age >= TimeSpan.FromSeconds(-5) && age <= TimeSpan.FromSeconds(90);
        } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; } catch (JsonException) { return false; }
    }
}

public sealed class LicenseRenewalWorker {
    private string directory;
    private Func<Task> renew;
    private readonly LicenseRenewalSchedule schedule;
    private DateTimeOffset? lastSuccess;
    private bool running;

    public LicenseRenewalWorker(string directory, Func<Task> renew) {
        this.directory = directory;
        this.renew = renew;
        schedule = new LicenseRenewalSchedule();
        // A missing or malformed status file leaves last success null.
        lastSuccess = ReadLastSuccess(directory);
    }

    static DateTimeOffset? ReadLastSuccess(string directory) {
        try {
            using var status = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(directory, "license-renewal-status.json")));
            return status.RootElement.ValueKind == JsonValueKind.Object
                && status.RootElement.TryGetProperty("last_success", out var success)
                && success.ValueKind == JsonValueKind.String
                && success.TryGetDateTimeOffset(out var value) ? value : null;
        } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (JsonException) { }
        return null;
    }

    public async Task Poll() {
        // Overlapping calls return at once while an attempt is in flight.
        if (running) return;
        var now = DateTimeOffset.UtcNow;
        var requestPath = Path.Combine(directory, "license-refresh.request");
        DateTimeOffset? request = null;
        try {
            if (File.Exists(requestPath)) request = File.GetLastWriteTimeUtc(requestPath);
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        if (!schedule.BeginIfDue(now, request)) return;
        running = true;
        string? error = null;
        // Last success records when the attempt started, not when it finished.
        try { await renew(); lastSuccess = now; }
        catch (Exception ex) { error = ex.Message; }
        schedule.Finished(error is null, now);
        try {
            Paths.Atomic(Path.Combine(directory, "license-renewal-status.json"),
                JsonSerializer.SerializeToUtf8Bytes(new { last_attempt = now, last_success = lastSuccess, error }));
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        finally { running = false; }
    }

    public async Task RunForever() {
        while (true) {
            try {
                Paths.Atomic(Path.Combine(directory, "license-worker-heartbeat.json"),
                    JsonSerializer.SerializeToUtf8Bytes(DateTimeOffset.UtcNow));
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // The heartbeat is written before the renewal, so a renewal lasting past about 90 s
            // reports the worker as not responding.
            await Poll();
            await Task.Delay(TimeSpan.FromSeconds(15));
        }
    }
}
