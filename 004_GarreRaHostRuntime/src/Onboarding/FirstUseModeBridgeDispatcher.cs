/*
 * Answers first-use mode bridge requests by checking that each one still matches the live control
 * generation and mode observation. It then builds a response itself, reads offline hangar or
 * organization data, or hands the request to an account bridge dispatcher prepared by the mode
 * runtime. State is checked again after each await, because the mode can change while a bridge is
 * prepared, and a mismatch becomes a firstUse.context_changed error instead of a stale answer.
 * Read and offline requests run inside the runtime's Demand callback, while profile and
 * achievement requests use the offline account bridge directly.
 */
using GarreRa.HostRuntime.Account;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Onboarding;

public sealed class FirstUseModeBridgeDispatcher : IBridgeRequestDispatcher, IDisposable
{
    public const string Capability = "onboarding.mode.v1";
    public const string ReadRequest = "onboarding.mode.read";
    public const string OfflineRequest = "onboarding.mode.offline";
    public const string HangarRequest = "onboarding.mode.hangar";
    public const string ProfileRequest = "onboarding.mode.profile";
    public const string AchievementsRequest = "onboarding.mode.achievements";
    public const string FenlariaAchievementsRequest = "onboarding.mode.fenlariaAchievements";
    public const string OrganizationsCapability = "onboarding.mode.directory.v1";
    public const string OrganizationsRequest = "onboarding.mode.communities";
    public const string OrganizationMediaRequest = "onboarding.mode.communityMedia";
    private readonly FirstUseModeRuntime _mode;
    private readonly NativeAccountRuntimeBinding _native;
    /// <summary>
    /// Volatile because Dispose can run on another thread; once it is set, every later Current()
    /// check fails and in-flight requests end with firstUse.context_changed.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Lists the eight request names DispatchAsync serves; the two capability strings are not
    /// request names and return false here.
    /// </summary>
    public static bool Handles(string name) => name is ReadRequest or OfflineRequest or ProfileRequest
        or HangarRequest or AchievementsRequest or FenlariaAchievementsRequest or OrganizationsRequest or OrganizationMediaRequest;

    internal FirstUseModeBridgeDispatcher(FirstUseModeRuntime mode, NativeAccountRuntimeBinding native)
    {
        _mode = mode;
        _native = native;
    }

    /// <summary>
    /// Subscriptions are ignored, so no events are ever raised and every result comes back in the
    /// batch from DispatchAsync.
    /// </summary>
    public event Action<BridgeEnvelope>? EventReady { add { } remove { } }

    public async ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken token = default)
    {
        // A request is current only while the dispatcher is live and its session generation is
        // non-negative and equal to the runtime's control generation; generation 3 against control
        // generation 4 fails.
        bool Current() => !_disposed && request.SessionGeneration >= 0 && request.SessionGeneration == _mode.ControlGeneration;
        // Profile requests are rejected before any waiting unless the native binding allows
        // publishing the local read model and the payload has a numeric revision that fits in a
        // long and equals the current observation's revision.
        if (request.Name == ProfileRequest && (!Current() || !_native.CanPublishLocalReadModel
            || !request.Payload.TryGetProperty("revision", out var profileRevision)
            || profileRevision.ValueKind != System.Text.Json.JsonValueKind.Number
            || !profileRevision.TryGetInt64(out var profileRevisionValue)
            || profileRevisionValue != _mode.Current.Revision))
            return Error(request, "firstUse.context_changed");
        FirstUseModeObservation observed;
        if (request.Name == ReadRequest)
        {
            if (!Current()) return Error(request, "firstUse.context_changed");
            observed = _mode.Current;
        }
        else if (request.Name == HangarRequest)
        {
            // Parsing exceptions from a missing or wrongly typed hangar property become
            // firstUse.invalid_request.
            try { return ReadHangar(request, Current); }
            catch (Exception exception) when (exception is System.Text.Json.JsonException
                or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException)
            {
                return Error(request, "firstUse.invalid_request");
            }
        }
        else if (request.Name is OrganizationsRequest or OrganizationMediaRequest) return ReadOrganizations(request, Current);
        else
        {
            // Offline, profile and achievement requests wait for an action-ready observation,
            // which must still equal the current one after the wait.
            observed = await _mode.ActionReadyObservation(token).ConfigureAwait(false);
            if (!Current() || observed != _mode.Current)
                return Error(request, "firstUse.context_changed");
        }
        AccountBridgeHostDispatcher? dispatcher = null;
        // An account bridge exception keeps its own code, an InvalidOperationException or any
        // other exception uses its message as the code, and cancellation is rethrown to the
        // caller.
        try
        {
            if (request.Name is ProfileRequest or AchievementsRequest or FenlariaAchievementsRequest)
            {
                // Only an offline observation at the requested revision may serve these reads; the
                // offline model taken here is compared again once the bridge is ready.
                if (observed.State != "offline" || observed.Revision != request.Payload.GetProperty("revision").GetInt64()
                    || _mode.OfflineModel() is not { } original)
                {
                    return Error(request, "firstUse.context_changed");
                }
                dispatcher = await _mode.PrepareOfflineAccountBridge(token);
                if (dispatcher is null) return Error(request, "account.context_invalid");
                // Preparing the bridge awaits, so the generation, the observation and the offline
                // profile, achievement cache time and Fenlaria read time are all compared with the
                // earlier snapshot; any change means the bridge could answer for a different
                // state.
                if (!Current() || _mode.Current != observed
                    || _mode.OfflineModel()?.LocalProfile != original.LocalProfile
                    || _mode.OfflineModel()?.Achievements?.CachedAtUtc != original.Achievements?.CachedAtUtc
                    || _mode.OfflineModel()?.Fenlaria?.ReadAtUtc != original.Fenlaria?.ReadAtUtc)
                {
                    return Error(request, "firstUse.context_changed");
                }
                return await dispatcher.DispatchAsync(request, token);
            }
            // Read and offline requests go through Demand with a callback that receives the
            // attempt number; the callback requires that attempt to equal the request's session
            // generation and throws InvalidOperationException carrying an error code on any
            // mismatch.
            await _mode.Demand(request.Name == ReadRequest ? "onboarding.mode.read" : request.Name, async attempt =>
            {
                if (observed != _mode.Current || attempt != request.SessionGeneration) throw new InvalidOperationException("firstUse.context_changed");
                // Read requests need no account bridge; other requests get one bound to this
                // generation and attempt, and a null bridge is reported as
                // account.context_invalid.
                dispatcher = request.Name == ReadRequest ? null : await _mode.PrepareAccountBridge(token);
                if (dispatcher is not null) dispatcher.BindAttempt(request.SessionGeneration, attempt);
                if (request.Name != ReadRequest && dispatcher is null) throw new InvalidOperationException("account.context_invalid");
                // Checked again because PrepareAccountBridge awaits, and the observation or
                // attempt may have moved meanwhile.
                if (observed != _mode.Current || attempt != request.SessionGeneration) throw new InvalidOperationException("firstUse.context_changed");
            }, token, () => request.SessionGeneration);
            // A read answers with a view of the observation captured before Demand; the offline
            // request is forwarded to the bridge prepared inside the callback.
            return request.Name == ReadRequest
                ? new(BridgeEnvelope.Response(request, new FirstUseModeView(observed)), [])
                : await dispatcher!.DispatchAsync(request, token);
        }
        catch (AccountBridgeHostException exception) { return Error(request, exception.Code); }
        catch (OperationCanceledException) { throw; }
        catch (InvalidOperationException exception) { return Error(request, exception.Message); }
        catch (Exception exception) { return Error(request, exception.Message); }
    }

    /// <summary>
    /// Every failure echoes the request without its account context, with the given code, one fixed
    /// message and no follow-up events.
    /// </summary>
    private static BridgeDispatchBatch Error(BridgeEnvelope request, string code) => new(
        BridgeEnvelope.ErrorResponse(
            request with { AccountContext = null },
            new BridgeError(code, "Mode transition could not be confirmed.", true)),
        []);

    private BridgeDispatchBatch ReadHangar(BridgeEnvelope request, Func<bool> current)
    {
        var payload = request.Payload;
        var properties = payload.EnumerateObject().Select(p => p.Name).ToArray();
        // JsonElement enumeration yields repeated keys separately, so comparing the distinct count
        // with the total rejects duplicates; unknown keys, a schemaVersion other than 1 or a
        // revision outside the long range are rejected too, and a missing one throws for the
        // caller to map.
        if (properties.Distinct(StringComparer.Ordinal).Count() != properties.Length
            || properties.Any(p => p is not ("schemaVersion"
                or "revision" or "inventoryRevision" or "offset" or "former"))
            || payload.GetProperty("schemaVersion").GetInt32() != 1
            || !payload.GetProperty("revision").TryGetInt64(out var revision))
            return Error(request, "firstUse.invalid_request");
        // Offset and former are optional, defaulting to 0 and false.
        var offset = payload.TryGetProperty("offset", out var offsetValue) ? offsetValue.GetInt32() : 0;
        var former = payload.TryGetProperty("former", out var formerValue) && formerValue.GetBoolean();
        // Offsets run from 0 through 20000; -1 or 20001 is an invalid request.
        if (offset is < 0 or > 20000) return Error(request, "firstUse.invalid_request");
        var hangar = _mode.OfflineHangar(revision);
        if (hangar is null) return Error(request, "offlineAccount.unavailable");
        // When sent, inventoryRevision must equal the hangar's revision; 7 against a hangar at 8
        // gives hangar.revision_conflict.
        if (payload.TryGetProperty("inventoryRevision", out var expected)
            && expected.GetInt64() != hangar.Revision)
        {
            return Error(request, "hangar.revision_conflict");
        }
        // Checked after loading the hangar, so the view is built only if the request is still
        // current and the mode is offline at the same revision.
        if (!current() || _mode.Current is not { State: "offline" } observed
            || observed.Revision != revision) return Error(request, "firstUse.context_changed");
        return GarreRa.HostRuntime.Hangar.HangarReaderDispatcher.InventoryView(request, hangar, offset, former);
    }

    public void Dispose() => _disposed = true;

    private BridgeDispatchBatch ReadOrganizations(BridgeEnvelope request, Func<bool> current)
    {
        try
        {
            var media = request.Name == OrganizationMediaRequest;
            var properties = request.Payload.EnumerateObject().Select(property => property.Name).ToArray();
            // Media requests may also carry id and version; keys outside the list are refused, but
            // none is required here except schemaVersion and revision, which are read directly and
            // throw if missing.
            var expected = media
                ? new[] { "schemaVersion", "revision", "directoryVersion", "id", "offset", "version" }
                : new[] { "schemaVersion", "revision", "directoryVersion", "offset" };
            if (properties.Distinct(StringComparer.Ordinal).Count() != properties.Length
                || properties.Except(expected).Any()
                || request.Payload.GetProperty("schemaVersion").GetInt32() != 1)
            {
                return Error(request, "firstUse.invalid_request");
            }
            var revision = request.Payload.GetProperty("revision").GetInt64();
            var observed = _mode.Current;
            if (observed.State != "offline" || observed.Revision != revision)
                return Error(request, "firstUse.context_changed");
            // The loader gets a predicate that stays true only while the request is current and
            // the observation unchanged.
            var directory = _mode.OfflineOrganizations(revision, () => current() && _mode.Current == observed);
            if (directory is null) return Error(request, "offlineAccount.unavailable");
            var body = GarreRa.HostRuntime.Account.OfflineOrganizationProjection.Read(
                directory,
                request.Payload,
                media);
            // Projection can take time, so currency is checked once more before the body is
            // returned.
            return current() && _mode.Current == observed
                ? new(BridgeEnvelope.Response(request, body), [])
                : Error(request, "firstUse.context_changed");
        }
        catch (GarreRa.HostRuntime.Account.AccountBridgeHostException exception)
        {
            return Error(request, exception.Code);
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException
            or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException)
        {
            // Malformed payload values surface as these parsing exceptions.
            return Error(request, "firstUse.invalid_request");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            // File access and cryptographic failures, and argument exceptions, are reported as
            // offlineAccount.unavailable rather than as a bad request.
            return Error(request, "offlineAccount.unavailable");
        }
    }
}
