/*
 * Keeps one device identifier claimed on a relay origin for each Run that Start creates. A
 * background MonitorAsync loop repeatedly posts to the claim endpoint through CheckRunAsync and
 * wakes early when the network returns or realtime availability changes. Claim results set flags
 * on the shared Run under its StateGate. The DeviceHandler built by CreateHandler reads those
 * flags before it lets write requests to the origin's /api/ paths through, and stamps them with
 * the device header. A replacement ends the run and invokes the caller's Replaced callback; it can
 * be signalled by the claim response, a session.replaced event or a 409 body. Stop, Pause,
 * ReleaseAsync and Dispose retire or halt the run, and one semaphore serializes claim requests.
 */
using GarreRa.HostRuntime.Support;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarreRa.HostRuntime.Sessions;

/// <summary>Owns one already-created daemon device identifier for the current process only.</summary>
internal sealed class RelayDeviceSession : IDisposable
{
    /// <summary>
    /// Remaining picks among these: 60 seconds while realtime is available, 15 seconds otherwise,
    /// and 30 minutes once the run is in compatibility mode.
    /// </summary>
    private static readonly TimeSpan ConnectedInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan FallbackInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan CompatibilityInterval = TimeSpan.FromMinutes(30);
    private readonly TimeProvider _time;
    private readonly HttpClient _http;
    private readonly Uri _origin;
    /// <summary>
    /// Awaited by CheckRunAsync, so at most one claim request from this session is in flight at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Run? _run;
    /// <summary>
    /// Every started monitor loop is folded in with Task.WhenAll, so StopCompletion finishes only
    /// after all of them have exited.
    /// </summary>
    private Task _completion = Task.CompletedTask;
    private bool _disposed;
    internal Task StopCompletion => Volatile.Read(ref _completion);
    internal string DeviceId { get; }

    /// <summary>
    /// State for one Start call; code tells whether a run is still current by comparing its
    /// reference with _run. A caller-supplied replacementGate becomes StateGate, so Replaced runs
    /// under the caller's lock.
    /// </summary>
    private sealed class Run
    {
        internal readonly object StateGate;
        /// <summary>
        /// Hex SHA-256 of the first bearer this run checked; a bearer with a different hash fails
        /// every later check until a 426 response clears this field.
        /// </summary>
        internal volatile string? CredentialVersion;
        internal readonly string Mode;
        internal readonly Func<string> Bearer;
        internal readonly Action Replaced;
        internal readonly CancellationTokenSource Lifetime;
        internal readonly CancellationTokenSource MonitorStop;
        internal volatile bool Claimed, Unsupported, Ended, Unauthorized, Paused, Verified, RealtimeAvailable;
        internal long LastCheck;
        internal bool HasChecked;
        internal int ImmediateCheck;
        /// <summary>
        /// Holds at most one pending wake-up; extra releases are absorbed by the catch in Wake.
        /// </summary>
        internal readonly SemaphoreSlim Wake;
        /// <summary>
        /// Highest epoch accepted from a claim; later claims may not go below it and replacement
        /// events must exceed it.
        /// </summary>
        internal long Epoch;
        public Run(string mode, Func<string> bearer, Action replaced, object? replacementGate)
        {
            StateGate = replacementGate ?? new();
            Mode = mode;
            Bearer = bearer;
            Replaced = replaced;
            Lifetime = new();
            MonitorStop = new();
            Wake = new(0, 1);
        }
    }

    /// <summary>
    /// Accepts only an absolute https origin, or http on loopback, with no user info, query or
    /// fragment, and a device ID of 1 to 128 ASCII letters, digits, '-' or '_'. The HttpClient
    /// disposes the handler only when it created it here, follows no redirects, sends no cookies
    /// and times out after two seconds.
    /// </summary>
    internal RelayDeviceSession(Uri origin, string deviceId, HttpMessageHandler? handler = null, TimeProvider? timeProvider = null)
    { if (!origin.IsAbsoluteUri || origin.UserInfo.Length > 0 || origin.Query.Length > 0 || origin.Fragment.Length > 0 || (origin.Scheme != "https" && (origin.Scheme != "http" || !origin.IsLoopback))) throw new ArgumentException("Trusted origin required."); if (deviceId.Length is < 1 or > 128 || !deviceId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) throw new ArgumentException("Invalid device ID."); _time = timeProvider ?? TimeProvider.System; NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged; DeviceId = deviceId; _origin = origin; _http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, handler is null) { Timeout = TimeSpan.FromSeconds(2) }; RelayClientVersion.Apply(_http); }
    /// <summary>
    /// _disposed is set first so Current rejects every run before Stop cancels it.
    /// </summary>
    public void Dispose() { _disposed = true; NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged; Stop(); _http.Dispose(); }

    /// <summary>
    /// Ignored after Dispose. Any previous run is stopped, and the new Run is published before its
    /// monitor starts, so Current(run) holds when MonitorAsync begins.
    /// </summary>
    internal void Start(string mode, Func<string> bearer, Action replaced, object? replacementGate = null)
    {
        if (_disposed) return;
        Stop();
        var run = new Run(mode, bearer, replaced, replacementGate);
        Volatile.Write(ref _run, run);
        _completion = Task.WhenAll(Volatile.Read(ref _completion), Task.Run(() => MonitorAsync(run)));
    }

    internal void SetRealtimeAvailable(bool available)
    {
        var run = Volatile.Read(ref _run);
        if (run is null) return;
        run.RealtimeAvailable = available;
        // Waking the monitor makes it recompute Remaining with the new interval rather than finish
        // the old delay.
        Wake(run);
    }

    private void NetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs args) { if (args.IsAvailable) NetworkRestored(); }
    /// <summary>
    /// Ignored for a paused or retired run. Clearing Verified makes DeviceHandler refuse writes
    /// until a claim succeeds again; compatibility-mode runs keep the flag because their writes
    /// don't check it.
    /// </summary>
    internal void NetworkRestored()
    {
        var run = Volatile.Read(ref _run);
        if (run is null || !Current(run) || run.Paused) return;
        if (!run.Unsupported) run.Verified = false;
        Interlocked.Exchange(ref run.ImmediateCheck, 1);
        Wake(run);
    }
    private static void Wake(Run run) { try { run.Wake.Release(); } catch (SemaphoreFullException) { } }
    /// <summary>
    /// Zero before the first recorded check; otherwise the interval minus the time since LastCheck,
    /// floored at zero. With realtime available, a check 45 s ago leaves 15 s, and one 70 s ago
    /// leaves zero.
    /// </summary>
    private TimeSpan Remaining(Run run) { if (!run.HasChecked) return TimeSpan.Zero; var interval = run.Unsupported ? CompatibilityInterval : run.RealtimeAvailable ? ConnectedInterval : FallbackInterval; var left = interval - _time.GetElapsedTime(Interlocked.Read(ref run.LastCheck)); return left > TimeSpan.Zero ? left : TimeSpan.Zero; }

    /// <summary>
    /// Cancels only MonitorStop, so the monitor loop exits while Lifetime, and any claim linked to
    /// it, stays alive. Paused also makes Replace, NetworkRestored and ObserveEvent ignore the run.
    /// </summary>
    internal void Pause()
    {
        var run = Volatile.Read(ref _run);
        if (run is null) return;
        lock (run.StateGate)
        {
            if (!Current(run)) return;
            run.Paused = true;
            run.MonitorStop.Cancel();
        }
    }

    /// <summary>
    /// Another thread may swap _run between the read and taking that run's lock, so the reference
    /// test inside the lock retries. Cancelling Lifetime aborts the monitor and any claim request
    /// linked to it.
    /// </summary>
    internal void Stop()
    {
        while (Volatile.Read(ref _run) is { } run)
        {
            lock (run.StateGate)
            {
                if (!ReferenceEquals(Volatile.Read(ref _run), run)) continue;
                Interlocked.Exchange(ref _run, null);
                run.Lifetime.Cancel();
            }
            return;
        }
    }

    private bool Current(Run run) => !_disposed && ReferenceEquals(Volatile.Read(ref _run), run) && !run.Ended;
    /// <summary>
    /// Ended makes Current false, so a second replacement signal returns early and Replaced runs at
    /// most once, inside StateGate.
    /// </summary>
    private void Replace(Run run)
    {
        lock (run.StateGate)
        {
            if (!Current(run) || run.Paused) return;
            run.Ended = true;
            run.Lifetime.Cancel();
            run.Replaced();
        }
    }

    /// <summary>
    /// Checks the current run straight away, with no due-time gate.
    /// </summary>
    internal Task<bool> CheckAsync(CancellationToken token = default) => CheckRunAsync(Volatile.Read(ref _run), token);
    /// <summary>
    /// Returns true on a successful claim, on a 426 switch, when skipped as not yet due, and for
    /// other non-success statuses outside compatibility mode. Returns false for a missing or
    /// changed bearer, a stale epoch, or a transport or parse failure.
    /// </summary>
    private async Task<bool> CheckRunAsync(Run? run, CancellationToken token, bool onlyWhenDue = false)
    {
        if (run is null) return false;
        if (onlyWhenDue && Remaining(run) > TimeSpan.Zero) return true;
        // The bearer must be non-blank; its hash pins CredentialVersion on first use, and a
        // different hash later fails without sending a request.
        if (Current(run) && run.Bearer() is string bearer && !string.IsNullOrWhiteSpace(bearer) && Version(bearer) is string version && (run.CredentialVersion is null || run.CredentialVersion == version)) run.CredentialVersion = version; else { run.Verified = false; return false; }
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Rechecked after waiting on _gate because the run or bearer may have changed while
            // queued.
            if (!Current(run) || run.Bearer() is not { Length: > 0 } currentBearer || Version(currentBearer) != run.CredentialVersion) { run.Verified = false; return false; }
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_origin, "/api/session/v1/claim"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", currentBearer);
            // Compatibility-mode runs advertise device protocol 1; other runs send an empty list.
            request.Content = JsonContent.Create(new { version = 1, deviceProtocols = run.Unsupported ? new[] { 1 } : Array.Empty<int>(), deviceId = DeviceId });
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(run.Lifetime.Token, token);
            using var response = await _http.SendAsync(request, linked.Token).ConfigureAwait(false);
            // A 426 pauses the run and stops its monitor. If the run and bearer are unchanged, it
            // then switches to compatibility mode: claim flags are cleared, CredentialVersion is
            // reset so a bearer can be pinned again, and LastCheck is stamped so Remaining uses
            // the 30-minute interval.
            if (response.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                Pause(); run.MonitorStop.Cancel(); await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                lock (run.StateGate) if (Volatile.Read(ref _run) is { } claimed && ReferenceEquals(claimed, run) && !run.Ended && bearer == run.Bearer() && version == run.CredentialVersion) { run.Unsupported = true; run.Claimed = false; run.Verified = false; run.RealtimeAvailable = false; run.Unauthorized = false; run.CredentialVersion = null; Interlocked.Exchange(ref run.LastCheck, _time.GetTimestamp()); run.HasChecked = true; }
                return true;
            }
            // A 401 or 403 for the same run and bearer marks Unauthorized, which makes
            // DeviceHandler throw the authentication exception instead of a generic one.
            if (!response.IsSuccessStatusCode) { lock (run.StateGate) if (!run.Unsupported && response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden && Volatile.Read(ref _run) is { } current && ReferenceEquals(current, run) && !run.Ended && bearer == run.Bearer() && version == run.CredentialVersion) { run.Unauthorized = true; run.Verified = false; } return !run.Unsupported; }
            var data = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: token).ConfigureAwait(false);
            // Once the run is unsupported, this stays true whatever the body says.
            var unsupported = run.Unsupported || data.TryGetProperty("compatibilityMode", out var mode) && mode.ValueKind == JsonValueKind.String && mode.GetString() == Constants.CompatibilityMode;
            // A missing or non-string action counts as owned; replaced ends the run through
            // Replace.
            if ((data.TryGetProperty("action", out var action) && action.ValueKind == JsonValueKind.String ? action.GetString() : "owned") == "replaced") { Replace(run); return unsupported; }
            lock (run.StateGate)
            {
                // Epochs may repeat but not go backwards: with Epoch 7, a claim returning 7 or 9
                // is accepted and 6 is rejected. A missing or non-integer epoch also fails.
                if (!Current(run) || bearer != run.Bearer() || version != run.CredentialVersion || !data.TryGetProperty("epoch", out var epoch) || !epoch.TryGetInt64(out var value) || value < run.Epoch) { run.Verified = false; return false; }
                run.Epoch = value; run.Claimed = true; run.Unsupported = unsupported; run.Unauthorized = false; run.Verified = true; Interlocked.Exchange(ref run.LastCheck, _time.GetTimestamp()); run.HasChecked = true; Interlocked.Exchange(ref run.ImmediateCheck, 0);
            }
            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException or System.IO.IOException or TaskCanceledException or OperationCanceledException or JsonException or ArgumentException) { lock (run.StateGate) if (Volatile.Read(ref _run) is { } current && ReferenceEquals(current, run)) { run.Claimed = false; run.RealtimeAvailable = false; run.Verified = false; run.Unauthorized = false; } return false; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Acts only on session.replaced events for a claimed, unpaused, normal-mode run whose epoch is
    /// exceeded. An event naming this DeviceId is ignored, and any other device ID replaces the
    /// run; with Epoch 5, epoch 6 for another device ends it, while epoch 5 does nothing.
    /// </summary>
    internal void ObserveEvent(string type, JsonElement data)
    {
        var run = Volatile.Read(ref _run);
        if (type != "session.replaced" || run is null || !Current(run) || run.Unsupported || run.Paused || !run.Claimed || data.ValueKind != JsonValueKind.Object || !data.TryGetProperty("deviceId", out var id) || id.ValueKind != JsonValueKind.String || !data.TryGetProperty("epoch", out var epoch) || !epoch.TryGetInt64(out var value) || value <= run.Epoch) return;
        var deviceId = id.GetString(); if (deviceId != DeviceId) Replace(run);
    }

    /// <summary>
    /// Each pass runs a due-gated check, then waits for Remaining (15 s if that is zero) or a Wake
    /// signal, whichever comes first. The loser is cancelled through the per-pass token and
    /// awaited. Its cancellation is swallowed unless the monitor itself was stopped, and in that
    /// case the outer catch ends the loop.
    /// </summary>
    private async Task MonitorAsync(Run run)
    {
        try
        {
            using var monitor = CancellationTokenSource.CreateLinkedTokenSource(run.Lifetime.Token, run.MonitorStop.Token);
            while (Current(run) && !run.Paused) { await CheckRunAsync(run, monitor.Token, true).ConfigureAwait(false); var delay = Remaining(run); if (delay <= TimeSpan.Zero) delay = FallbackInterval; using var waiting = CancellationTokenSource.CreateLinkedTokenSource(monitor.Token); var timer = Task.Delay(delay, _time, waiting.Token); var wake = run.Wake.WaitAsync(waiting.Token); await Task.WhenAny(timer, wake).ConfigureAwait(false); waiting.Cancel(); try { await Task.WhenAll(timer, wake).ConfigureAwait(false); } catch (OperationCanceledException) when (!monitor.IsCancellationRequested) { } }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Captures the bearer before Stop retires the run, then posts a release once. Ended or
    /// compatibility-mode runs, a missing run and a disposed session only stop. The response status
    /// is not inspected, and transport failures and cancellation are swallowed.
    /// </summary>
    internal async Task ReleaseAsync(CancellationToken token = default)
    {
        var run = Volatile.Read(ref _run);
        if (run is null || run.Ended || run.Unsupported || _disposed) { Stop(); return; }
        var bearer = run.Bearer();
        Stop();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_origin, "/api/session/v1/release"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            request.Content = JsonContent.Create(new { version = 1, deviceId = DeviceId });
            using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or OperationCanceledException) { }
    }

    /// <summary>
    /// Fingerprint stored in CredentialVersion: hex SHA-256 of the UTF-8 bearer, or null for blank
    /// input.
    /// </summary>
    private static string? Version(string bearer) => string.IsNullOrWhiteSpace(bearer) ? null : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(bearer)));
    /// <summary>
    /// By default the inner handler follows no redirects, sends no cookies and can decompress gzip,
    /// deflate and Brotli; requests through the wrapper are gated by this session's claim state.
    /// </summary>
    internal HttpMessageHandler CreateHandler(HttpMessageHandler? inner = null, bool decompress = false) => new DeviceHandler(this, inner ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = decompress ? DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli : DecompressionMethods.None });
    /// <summary>
    /// True only for a 409 whose JSON object body has code session.replaced; malformed JSON gives
    /// false.
    /// </summary>
    internal static async Task<bool> IsReplacedAsync(HttpResponseMessage response, CancellationToken token)
    {
        if (response.StatusCode != HttpStatusCode.Conflict) return false;
        try { using var body = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false)); return body.RootElement.ValueKind == JsonValueKind.Object && body.RootElement.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String && code.GetString() == "session.replaced"; }
        catch (JsonException) { return false; }
    }

    private sealed class DeviceHandler : DelegatingHandler
    {
        private RelayDeviceSession _owner;
        public DeviceHandler(RelayDeviceSession owner, HttpMessageHandler inner) : base(inner) { _owner = owner; }
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Requests to another scheme, host or port, or outside /api/, pass through untouched.
            var target = request.RequestUri; if (target is null || target.Scheme != _owner._origin.Scheme || target.Host != _owner._origin.Host || target.Port != _owner._origin.Port || !target.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal)) return await base.SendAsync(request, token).ConfigureAwait(false);
            // Methods other than GET, HEAD and OPTIONS count as writes; with no run, an authorized
            // write is refused.
            var write = request.Method != HttpMethod.Get && request.Method != HttpMethod.Head && request.Method != HttpMethod.Options; var run = Volatile.Read(ref _owner._run);
            if (write && run is not null)
            {
                // A write without a bearer passes through, and a bearer that differs from the
                // run's current one is refused as retired.
                var bearer = request.Headers.Authorization?.Parameter;
                if (string.IsNullOrWhiteSpace(bearer)) return await base.SendAsync(request, token).ConfigureAwait(false);
                if (bearer != run.Bearer()) throw new HttpRequestException("Retired relay credential.");
                var version = Version(bearer);
                // A new credential in normal mode first gets a due-gated check; unless that claim
                // ends up pinned to this bearer's hash, the write is refused below.
                if (_owner.Current(run) && !run.Unsupported && run.CredentialVersion != version) await _owner.CheckRunAsync(run, token, true).ConfigureAwait(false);
                // The write needs a current run that, outside compatibility mode, is claimed and
                // verified for this exact bearer hash. A run marked Unauthorized with the same
                // hash throws the authentication exception. Any existing device header is removed,
                // and the device ID is added only outside compatibility mode.
                lock (run.StateGate) { if (bearer != run.Bearer()) throw new HttpRequestException("Retired relay credential."); if (!_owner.Current(run) || (!run.Unsupported && (!run.Claimed || !run.Verified || run.CredentialVersion != version))) throw run.Unauthorized && run.CredentialVersion == version ? new Auth.FenlariaApiAuthenticationException("Relay authentication required.") : new HttpRequestException("Relay session unavailable."); if (!_owner.Current(run)) throw new HttpRequestException("Relay session ended."); request.Headers.Remove("X-GarreRa-Device"); if (!run.Unsupported) request.Headers.TryAddWithoutValidation("X-GarreRa-Device", _owner.DeviceId); }
            }
            else if (write && request.Headers.Authorization is not null) throw new HttpRequestException("Relay session ended.");
            var response = await base.SendAsync(request, token).ConfigureAwait(false);
            // A 409 session.replaced answer to a normal-mode write ends the run through Replace,
            // while the response is still returned to the caller.
            if (write && run is not null && !run.Unsupported && await IsReplacedAsync(response, token).ConfigureAwait(false)) _owner.Replace(run);
            return response;
        }
    }
}
