using GarreRa.HostRuntime.Account;
using GarreRa.NativeBridge;
using System.Text.Json;

namespace GarreRa.HostRuntime.Onboarding;

/// <summary>
/// Surfaces the online review value through two visibly named request
/// families on the authenticated WebView bridge.
/// </summary>
/// <remarks>
/// v1 keeps its exact frozen five-family contract for older installed
/// browser frontends. v2 adds only an idempotent resume family so a
/// newly built browser frontend can recover the relevant review after
/// a lost polling acknowledgement. It uses a distinct prefix and never
/// changes or weakens the v1 request matcher.
/// </remarks>
public sealed class FirstUseOnlineReviewBridgeDispatcher :
    IBridgeRequestDispatcher
{
    /// <summary>Frozen v1 capability retained for installed browser clients.</summary>
    public const string Capability = "onboarding.onlineReview.v1";
    /// <summary>Additive retained-review capability.</summary>
    public const string RetainedCapability = "onboarding.onlineReview.v2";
    /// <summary>
    /// Advertised as a capability only; no request name in Handles or DispatchAsync carries this
    /// prefix, so reauthorization is reached through the v2 family.
    /// </summary>
    public const string ReauthorizationCapability =
        "onboarding.onlineReauthorization.v1";
    /// <summary>
    /// Not referenced by the matcher, which spells each v2 name out in full so that no name sharing
    /// this prefix is accepted by accident.
    /// </summary>
    private const string V2Prefix = "onboarding.onlineReview.v2.";
    public const string ReadRequest = "onboarding.onlineReview.read";
    public const string BeginRequest = "onboarding.onlineReview.begin";
    public const string LoginRequest = "onboarding.onlineReview.login";
    public const string ReviewRequest = "onboarding.onlineReview.review";
    public const string ConfirmRequest = "onboarding.onlineReview.confirm";
    public const string CancelRequest = "onboarding.onlineReview.cancel";
    /// <summary>
    /// Game identity names carry no v1 or v2 marker and are matched separately before the review
    /// families.
    /// </summary>
    public const string GameIdentityCapability = "onboarding.onlineReview.gameIdentity.v1";
    public const string GameIdentityRequestCode = "onboarding.onlineReview.gameIdentity.requestCode";
    public const string GameIdentityVerify = "onboarding.onlineReview.gameIdentity.verify";
    public const string GameIdentityOpenProfile = "onboarding.onlineReview.gameIdentity.openRsiProfile";

    /// <summary>
    /// Every review call is delegated here; this class only routes names and checks session
    /// currency.
    /// </summary>
    private readonly FirstUseModeRuntime _mode;
    /// <summary>
    /// Read on each check rather than captured once, so a session replaced mid-await is seen after
    /// the await returns.
    /// </summary>
    private readonly Func<long> _generation;
    /// <summary>
    /// Volatile because Dispose may run on another thread while a dispatch is awaiting; the
    /// currency check reads the flag after resuming.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>Advertised exactly in this order by the runtime catalog.</summary>
    public static IReadOnlyList<string> AdvertisedCapabilities { get; } =
    [
        Capability, RetainedCapability, ReauthorizationCapability,
        GameIdentityCapability
    ];

    /// <summary>
    /// True only for exactly the six v1 names, the eight v2 names, and
    /// the three game identity names.
    /// </summary>
    public static bool Handles(string name) =>
        name is
        ReadRequest or BeginRequest or LoginRequest or ReviewRequest
        or ConfirmRequest or CancelRequest
        or "onboarding.onlineReview.v2.read"
        or "onboarding.onlineReview.v2.begin"
        or "onboarding.onlineReview.v2.login"
        or "onboarding.onlineReview.v2.resume"
        or "onboarding.onlineReview.v2.review"
        or "onboarding.onlineReview.v2.cancel"
        or "onboarding.onlineReview.v2.reauthorize"
        or "onboarding.onlineReview.v2.confirm" ||
        IsGameIdentityRequest(name);

    internal FirstUseOnlineReviewBridgeDispatcher(
        FirstUseModeRuntime mode,
        Func<long> generation)
    {
        _mode = mode;
        _generation = generation;
    }
    /// <summary>No unsolicited events; completion travels as a response.</summary>
    public event Action<BridgeEnvelope>? EventReady
    {
        // Adding a handler is accepted and dropped, so subscribers never receive anything from
        // this dispatcher.
        add { }
        remove { }
    }

    /// <inheritdoc />
    public async ValueTask<BridgeDispatchBatch> DispatchAsync(
        BridgeEnvelope request,
        CancellationToken token = default)
    {
        // Null from any mode call means the context changed while it ran, and is reported as
        // context_changed below.
        FirstUseModeObservation? observation;
        // Browser-originated names use an explicit product allow-list.
        // The shared retired handler's acceptance import is unavailable
        // here: accepting a future value source is a distinct authority,
        // not a side effect of the fixed confirm transition.
        if (IsGameIdentityRequest(request.Name))
        {
            // Game identity requests get payload and revision checks that the review families
            // skip, so they are routed before any review name is tested.
            return await DispatchGameIdentityAsync(
                request,
                () => !_disposed &&
                    request.SessionGeneration == _generation(),
                token).ConfigureAwait(false);
        }
        // Each branch passes a fresh currency check so the mode can abandon its work once this
        // session is stale or the dispatcher is disposed.
        if (request.Name is ReadRequest or "onboarding.onlineReview.v2.read")
            observation = await _mode.OnlineReadAsync(
                () => !_disposed &&
                    request.SessionGeneration == _generation(),
                token).ConfigureAwait(false);
        else if (request.Name is BeginRequest
            or "onboarding.onlineReview.v2.begin")
            observation = await _mode.OnlineBeginAsync(
                () => !_disposed &&
                    request.SessionGeneration == _generation(),
                token).ConfigureAwait(false);
        else if (request.Name is LoginRequest
            or "onboarding.onlineReview.v2.login")
            observation = await _mode.OnlineLoginAsync(
                () => !_disposed &&
                    request.SessionGeneration == _generation(),
                token).ConfigureAwait(false);
        else if (request.Name is "onboarding.onlineReview.v2.resume")
            observation = await _mode.OnlineResumeAsync(
                () => !_disposed &&
                    request.SessionGeneration == _generation(),
                token).ConfigureAwait(false);
        else if (request.Name is ReviewRequest
            or "onboarding.onlineReview.v2.review")
            observation = await _mode.OnlineReviewAsync(
                () => !_disposed &&
                    request.SessionGeneration == _generation(),
                token).ConfigureAwait(false);
        else if (request.Name is CancelRequest
            or "onboarding.onlineReview.v2.cancel")
            observation = await _mode.OnlineCancelAsync(
                () => !_disposed &&
                    request.SessionGeneration == _generation(),
                token).ConfigureAwait(false);
        else if (request.Name is
            "onboarding.onlineReview.v2.reauthorize")
            observation = await _mode.OnlineReauthorizeAsync(
                () => !_disposed &&
                    request.SessionGeneration == _generation(),
                token).ConfigureAwait(false);
        else if (request.Name is ConfirmRequest
            or "onboarding.onlineReview.v2.confirm")
            observation = await _mode.OnlineConfirmAsync(
                () => !_disposed &&
                    request.SessionGeneration == _generation(),
                token).ConfigureAwait(false);
        else
            return Error(request, "firstUse.invalid_request");
        // Checked once after the single branch that ran; a name that matched no branch has already
        // returned invalid_request.
        if (observation is null)
            return Error(request, "firstUse.context_changed");
        return new BridgeDispatchBatch(
            BridgeEnvelope.Response(request, observation), []);
    }

    /// <summary>
    /// The account context is cleared so an error never echoes account data back to the browser;
    /// the message is the same fixed text for every code.
    /// </summary>
    private static BridgeDispatchBatch Error(
        BridgeEnvelope request,
        string code) =>
        new(BridgeEnvelope.ErrorResponse(
            request with { AccountContext = null },
            new BridgeError(
                code, "Online identity review could not be confirmed.")), []);

    public void Dispose()
    {
        _disposed = true;
    }
    private static bool IsGameIdentityRequest(string name) =>
        name is GameIdentityRequestCode or GameIdentityVerify or GameIdentityOpenProfile;

    private async Task<BridgeDispatchBatch> DispatchGameIdentityAsync(
        BridgeEnvelope request,
        Func<bool> current,
        CancellationToken token)
    {
        // Only a plain request with no account context and an object payload is accepted.
        if (request.MessageType != "request" ||
            request.AccountContext is not null ||
            request.Payload.ValueKind != JsonValueKind.Object)
            return Error(request, "firstUse.invalid_request");
        // Materialised once because the fields are counted, deduplicated and copied below.
        var fields = request.Payload.EnumerateObject().ToArray();
        // Exactly one numeric revision that fits in a long; for example "revision": 1.5 or a
        // string "3" is rejected.
        if (fields.Count(field => field.Name == "revision") != 1 ||
            request.Payload.GetProperty("revision").ValueKind != JsonValueKind.Number ||
            !request.Payload.GetProperty("revision").TryGetInt64(out var revision))
            return Error(request, "firstUse.invalid_request");
        // Anything reaching the default arm is the open-profile name, since IsGameIdentityRequest
        // admitted only three names.
        var operation = request.Name switch
        {
            GameIdentityRequestCode => "account.gameIdentity.requestCode",
            GameIdentityVerify => "account.gameIdentity.verify",
            _ => "account.gameIdentity.openRsiProfile"
        };
        // A browser may contribute only proof-specific member names from
        // the shared allow-list. The typed Account validator below owns
        // reserved names, exact value types, and the no-profile boundary;
        // this explicit copy keeps the top-level revision protocol field
        // outside that proof design instead of rejecting every object on
        // its presence in a separate envelope member.
        if (fields.Select(field => field.Name).Distinct(
            StringComparer.Ordinal).Count() != fields.Length)
            return Error(request, "firstUse.invalid_request");
        // Rebuilt without revision so the account validator sees only proof fields; the duplicate
        // check above keeps ToDictionary from throwing.
        var payload = JsonSerializer.SerializeToElement(
            fields.Where(field => field.Name != "revision")
                .ToDictionary(field => field.Name, field => field.Value));
        try
        {
            // Throws AccountBridgeHostException for names or value types it rejects, and that is
            // mapped to invalid_request.
            FenlariaAccountBridgeHost.ValidateGameIdentityPayload(operation, payload);
        }
        catch (AccountBridgeHostException)
        {
            return Error(request, "firstUse.invalid_request");
        }
        // Checked before the call so a stale revision causes no side effect; checked again
        // afterwards because the revision may move while it awaits.
        if (revision != _mode.Current.Revision)
            return Error(request, "firstUse.context_changed");
        var response = await _mode.FirstUseGameIdentityAsync(
            revision, operation, payload, current, token).ConfigureAwait(false);
        // Cancellation is raised as an exception here rather than being turned into an error
        // response.
        token.ThrowIfCancellationRequested();
        if (!current() || revision != _mode.Current.Revision)
            return Error(request, "firstUse.context_changed");
        return new BridgeDispatchBatch(
            BridgeEnvelope.Response(request, response), []);
    }
}
