using System.Text.Json;
using GarreRa.HostRuntime.Auth;

namespace GarreRa.HostRuntime.LegacyRelay;

/// <summary>
/// The move of the linked older account to the platform account, as the relay runs it: its
/// friends and communities (each run moves what is new and merges what moved before), and its
/// profile, imported by the choices the player previewed and confirmed.
/// </summary>
internal sealed partial class LegacyRelayClient
{
    private static readonly JsonSerializerOptions ViewJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The move of the linked older account, or null when none is linked.
    /// </summary>
    internal Task<LegacyRelayMigration?> ReadMigrationAsync(FenlariaOAuthSession session, CancellationToken token) =>
        MigrationAsync(session, HttpMethod.Get, "api/legacy/v1/migration", token);

    /// <summary>
    /// Runs the move again: what the older account gained since is moved, what moved before merged.
    /// </summary>
    internal Task<LegacyRelayMigration?> RetryMigrationAsync(FenlariaOAuthSession session, CancellationToken token) =>
        MigrationAsync(session, HttpMethod.Post, "api/legacy/v1/migration/retry", token);

    /// <summary>
    /// Marks the result of the last run as seen.
    /// </summary>
    internal Task<LegacyRelayMigration?> AcknowledgeMigrationAsync(FenlariaOAuthSession session, CancellationToken token) =>
        MigrationAsync(session, HttpMethod.Post, "api/legacy/v1/migration/acknowledge", token);

    private async Task<LegacyRelayMigration?> MigrationAsync(FenlariaOAuthSession session, HttpMethod method, string route, CancellationToken token)
    {
        try
        {
            using var document = await SendAsync(session, method, route, method == HttpMethod.Post ? new { } : null, token).ConfigureAwait(false);
            var root = document.RootElement;
            return new(root.GetProperty("state").GetString()!, root.GetProperty("friends").GetInt32(),
                root.GetProperty("communities").GetInt32(), root.GetProperty("merged").GetInt32(), root.GetProperty("resultPending").GetBoolean());
        }
        catch (RelayRefusal refusal) when (refusal.Reason == "legacy.not_linked")
        {
            return null;
        }
    }

    /// <summary>
    /// Previews importing the linked older account's profile by <paramref name="selection"/>.
    /// </summary>
    internal Task<LegacyProfileMigrationView> PreviewProfileMigrationAsync(FenlariaOAuthSession session, LegacyProfileImportSelection selection,
        CancellationToken token) =>
        ProfileMigrationAsync(session, HttpMethod.Post, "api/legacy/v1/profile-migration/preview", selection, token);

    /// <summary>
    /// Confirms the preview <paramref name="previewId"/>; the relay completes the import.
    /// </summary>
    internal Task<LegacyProfileMigrationView> ConfirmProfileMigrationAsync(FenlariaOAuthSession session, string previewId, CancellationToken token) =>
        ProfileMigrationAsync(session, HttpMethod.Post, "api/legacy/v1/profile-migration/confirm", new { previewId }, token);

    /// <summary>
    /// The last preview or completed import, or state "none".
    /// </summary>
    internal Task<LegacyProfileMigrationView> ReadProfileMigrationAsync(FenlariaOAuthSession session, CancellationToken token) =>
        ProfileMigrationAsync(session, HttpMethod.Get, "api/legacy/v1/profile-migration", null, token);

    /// <summary>
    /// A refusal of the relay is the profile import's own error, as the relay names it.
    /// </summary>
    private async Task<LegacyProfileMigrationView> ProfileMigrationAsync(FenlariaOAuthSession session, HttpMethod method, string route, object? body,
        CancellationToken token)
    {
        try
        {
            using var document = await SendAsync(session, method, route, body, token).ConfigureAwait(false);
            return document.Deserialize<LegacyProfileMigrationView>(ViewJson) ?? throw new JsonException("No profile import view.");
        }
        catch (RelayRefusal refusal)
        {
            throw new Account.AccountBridgeHostException(refusal.Reason is { Length: > 0 } reason ? reason : "account.legacy_unavailable");
        }
    }
}

/// <summary>
/// One state of the move: "running", "completed" or "failed", what moved, what merged with what had
/// moved before, and whether its result was not yet seen.
/// </summary>
internal sealed record LegacyRelayMigration(string State, int Friends, int Communities, int Merged, bool ResultPending);
