using System.Net;
using System.Text.Json;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Onboarding;
using GarreRa.HostRuntime.Presence;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The own play time published to visitors of the signed-in account. This device records play
/// time in its local gameplay time store, per local profile; the account's share is the total of
/// the confirmed active profile whose handle is the account's verified game handle, while its
/// recording is allowed. Each sign-in and each change of the game identity submits that total to
/// the <see cref="VisitorGameplayTimePublisher"/>, which writes it to the platform at
/// app-api/personalProfile/gameplayTime. Stopping the session online, for offline or local mode,
/// cancels what is pending.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost : IVisitorGameplayTimeRemote
{
    private const string GameplayTimeRoute = "app-api/personalProfile/gameplayTime";
    private VisitorGameplayTimePublisher _gameplayTime = null!;
    private string _gameplayRoot = "";

    /// <summary>
    /// Creates the publisher with its receipts under <paramref name="root"/>, where the local
    /// gameplay time store keeps the recorded totals.
    /// </summary>
    private void StartGameplayTimePublication(string root)
    {
        _gameplayRoot = root;
        _gameplayTime = new(this, new VisitorGameplayTimeReceiptStore(root), () =>
        {
            lock (_gate) return (_context!, Generation);
        }, TimeProvider.System);
        AccountChanged += PublishGameplayTime;
        GameIdentityChanged += PublishGameplayTime;
    }

    private void PublishGameplayTime(long generation)
    {
        BridgeAccountContext? context;
        string? handle;
        lock (_gate)
        {
            context = _context;
            handle = _account?.Session is { GameIdentityVerified: true } session ? session.GameIdentityHandle : null;
        }
        if (context is not null && handle is not null && RecordedGameplayTime(handle) is { } value)
            _gameplayTime.Submit(context, generation, value);
    }

    /// <summary>
    /// The recorded total of the confirmed active local profile of <paramref name="handle"/>, with
    /// the store's revision; null when there is none or its recording is not allowed.
    /// </summary>
    private VisitorGameplayTime? RecordedGameplayTime(string handle)
    {
        try
        {
            var snapshot = new LocalFirstUseStore(_gameplayRoot).Read();
            var source = snapshot.Sources.SingleOrDefault(s => s.SourceKey == snapshot.SelectedSourceKey);
            var profile = snapshot.Profiles.SingleOrDefault(p => p.Id == source?.ConfirmedProfileId);
            if (source is null || profile is null || source.NeedsFreshGameEvidence || snapshot.ActiveProfileId != profile.Id
                || !profile.Handle.Equals(handle.Trim(), StringComparison.OrdinalIgnoreCase))
                return null;
            var saved = new LocalGameplayTimeStore(_gameplayRoot).Read(profile.Id);
            return saved.Consent == GameplayRecordingConsent.Allowed && saved.Revision > 0
                ? new VisitorGameplayTime(saved.Seconds, saved.Revision) : null;
        }
        catch (LocalFirstUseException) { return null; }
    }

    /// <summary>
    /// Writes the play time for <paramref name="owner"/>. The platform refuses a negative value
    /// with gameplay_time.invalid and a source revision older than the one it holds with
    /// gameplay_time.stale_revision; a path it does not serve leaves the publication unavailable.
    /// A platform that cannot be reached throws, and the publisher retries later.
    /// </summary>
    public async Task<VisitorGameplayTimeResult> WriteAsync(BridgeAccountContext owner, long generation, VisitorGameplayTime value,
        CancellationToken token)
    {
        var session = RequireSession(owner);
        try
        {
            var (data, _) = await _client.SendResourceRequestAsync(session, (current, ct) => _client.SendAsync(current, HttpMethod.Post,
                GameplayTimeRoute, new { schemaVersion = 1, playTimeSeconds = value.Seconds, sourceRevision = value.SourceRevision }, ct),
                token, null).ConfigureAwait(false);
            return new(VisitorGameplayTimeOutcome.Ok, StoredRevision: data.GetProperty("sourceRevision") is
                { ValueKind: JsonValueKind.Number } stored ? stored.GetInt64() : null);
        }
        catch (FenlariaApiResultException refused)
        {
            return new(refused.Reason switch
            {
                "gameplay_time.invalid" => VisitorGameplayTimeOutcome.Invalid,
                "gameplay_time.stale_revision" => VisitorGameplayTimeOutcome.StaleRevision,
                _ => VisitorGameplayTimeOutcome.Unavailable,
            });
        }
        catch (FenlariaApiAuthenticationException) when (!token.IsCancellationRequested)
        {
            return new(VisitorGameplayTimeOutcome.AuthorizationRejected);
        }
        catch (HttpRequestException error) when (error.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NotImplemented)
        {
            return new(VisitorGameplayTimeOutcome.Unavailable);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException
            or FenlariaApiProtocolException)
        {
            return new(VisitorGameplayTimeOutcome.ProtocolError);
        }
    }
}
