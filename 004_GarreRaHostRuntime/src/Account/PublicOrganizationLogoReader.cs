/*
 * Looks up an organization's public record by sid and keeps a short-lived, size-bounded,
 * case-insensitive cache of the resulting logo, including misses. ReadAsync checks the sid and
 * returns the cached or in-flight task while it is unexpired. Otherwise it reserves a slot and
 * starts ReadAndCacheAsync in the background. That method shares a process-wide limit of two
 * concurrent requests and checks the response. Then, under the same lock, it decrements the
 * pending count and stamps the entry with its expiry before completing the task.
 */
using System.Text.Json;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.OfficialFleet;

namespace GarreRa.HostRuntime.Account;

internal sealed class PublicOrganizationLogoReader
{
    internal const int MaxCachedOrganizations = 256;
    internal const int MaxPendingReads = 16;
    /// <summary>
    /// Static, so the limit of two concurrent requests is shared by every reader instance, not held
    /// per instance.
    /// </summary>
    private static readonly SemaphoreSlim GlobalRequests = new(2, 2);
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<string, CancellationToken, Task<JsonDocument>> _read;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Number of background reads started but not yet finished, read and changed only under _gate.
    /// </summary>
    private int _pending;

    internal PublicOrganizationLogoReader(OAuthPkceClient client)
        : this((sid, token) => client.ReadPublicOrganizationAsync("get?sid=" + Uri.EscapeDataString(sid), token))
    {
    }

    internal PublicOrganizationLogoReader(
        Func<string, CancellationToken, Task<JsonDocument>> read,
        Func<DateTimeOffset>? now = null)
    {
        _read = read;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    internal Task<Logo?> ReadAsync(string sid)
    {
        sid = sid?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(sid) ||
            sid.Length > 128 ||
            sid.Any(char.IsControl))
        {
            return Task.FromResult<Logo?>(null);
        }

        lock (_gate)
        {
            var now = _now();
            // An in-flight entry carries DateTimeOffset.MaxValue, so concurrent callers for the
            // same sid share one task instead of starting a second read.
            if (_entries.TryGetValue(sid, out var entry) && entry.Expires > now) return entry.Pending;
            // Expired rows are purged before the capacity check so they don't count against the
            // 256-entry limit.
            foreach (var key in _entries
                .Where(row => row.Value.Expires <= now)
                .Select(row => row.Key)
                .ToArray())
                _entries.Remove(key);
            // When either limit is reached the caller gets null without any entry being stored, so
            // a later call can try again.
            if (_pending >= MaxPendingReads || _entries.Count >= MaxCachedOrganizations)
                return Task.FromResult<Logo?>(null);
            _pending++;
            var completion = new TaskCompletionSource<Logo?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The placeholder is stored under the lock before the read starts, and the final write
            // in ReadAndCacheAsync replaces it.
            _entries[sid] = new Entry(completion.Task, DateTimeOffset.MaxValue);
            // Not awaited; the failures listed in its catch become a null result rather than a
            // faulted task.
            _ = ReadAndCacheAsync(sid, completion);
            return completion.Task;
        }
    }

    private async Task ReadAndCacheAsync(
        string sid,
        TaskCompletionSource<Logo?> completion)
    {
        Logo? logo = null;
        try
        {
            // The 12-second deadline covers both waiting for a global slot and the read itself.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            await GlobalRequests.WaitAsync(deadline.Token).ConfigureAwait(false);
            try
            {
                using var document = await _read(sid, deadline.Token).ConfigureAwait(false);
                var root = document.RootElement;
                var id = OfficialFleetPublicId.Read(root.GetProperty("id"));
                var responseSid = root.GetProperty("sid").GetString();
                var image = root.GetProperty("image").GetString();
                // Sid comparison ignores case and surrounding spaces in the response, so "abc"
                // matches "ABC ". The image must be an absolute https URL of 1 to 2048 characters
                // with a host and no user info.
                if (id > 0 &&
                    string.Equals(sid, responseSid?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    image is not null &&
                    image.Length is > 0 and <= 2048 &&
                    Uri.TryCreate(image, UriKind.Absolute, out var uri) &&
                    uri.Scheme == Uri.UriSchemeHttps &&
                    uri.UserInfo.Length == 0 &&
                    uri.Host.Length != 0)
                {
                    logo = new Logo(id, responseSid, image);
                }
            }
            finally
            {
                // Only reached once WaitAsync has succeeded, so a cancelled wait never releases a
                // slot it did not take.
                GlobalRequests.Release();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or
                                       InvalidOperationException or KeyNotFoundException or
                                       OperationCanceledException or TimeoutException or
                                       AccountBridgeHostException)
        {
            // Bounded cache the absence too.
        }
        finally
        {
            lock (_gate)
            {
                _pending--;
                // Misses are kept 5 minutes and hits 24 hours. The entry is rewritten before
                // TrySetResult, so a caller woken by the result already sees the final expiry.
                _entries[sid] = new Entry(
                    completion.Task,
                    _now().Add(logo is null ? TimeSpan.FromMinutes(5) : TimeSpan.FromHours(24)));
            }
            completion.TrySetResult(logo);
        }
    }

    internal sealed record Logo(
        long Id,
        string Sid,
        string Image);

    private sealed record Entry(
        Task<Logo?> Pending,
        DateTimeOffset Expires);
}
