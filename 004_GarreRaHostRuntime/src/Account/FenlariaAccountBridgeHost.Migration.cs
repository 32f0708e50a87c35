using System.Text.Json;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.LegacyRelay;
using GarreRa.HostRuntime.Profiles;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The move of the linked older account to the signed-in platform account: its friends and
/// communities, which the relay moves when the accounts are linked and again on retry, and its
/// profile, which the player previews by a selection and confirms; the relay completes that import
/// and this device applies it to the local personal profile of the account's storage owner through
/// its import journal.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost
{
    private readonly SelectedProfileImportCoordinator _imports;

    public async Task<object> ReadLegacyMigrationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        Fields(payload);
        return Migration(await RelayAsync(RequireSession(context), _legacy.ReadMigrationAsync, token).ConfigureAwait(false));
    }

    public async Task<object> RetryLegacyMigrationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        Fields(payload);
        return Migration(await RelayAsync(RequireSession(context), _legacy.RetryMigrationAsync, token).ConfigureAwait(false));
    }

    /// <summary>
    /// Marks the move's result as seen. The older account's migration credential has then done its
    /// work, so this device forgets it. With no older account linked, the three answer that no move
    /// is available.
    /// </summary>
    public async Task<object> AcknowledgeLegacyMigrationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        Fields(payload);
        var migration = await RelayAsync(RequireSession(context), _legacy.AcknowledgeMigrationAsync, token).ConfigureAwait(false);
        if (migration is not null) _legacyCredentials.Delete();
        return Migration(migration);
    }

    /// <summary>
    /// LocalData is "pending" while this device still keeps the older account's migration
    /// credential and "cleared" once it forgot it.
    /// </summary>
    private LegacyMigrationView Migration(LegacyRelayMigration? migration) => migration is null
        ? LegacyMigrationView.Unavailable
        : new(true, migration.State, migration.Friends, migration.Communities, migration.Merged, migration.State == "failed",
            _legacyCredentials.Load() is null ? "cleared" : "pending", migration.ResultPending);

    public Task<LegacyProfileMigrationView> PreviewProfileMigrationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var selection = ImportSelection(payload);
        return ImportAsync(context, async (session, import) =>
        {
            import.BeforePreview(selection);
            var remote = await RelayAsync(session, (active, ct) => _legacy.PreviewProfileMigrationAsync(active, selection, ct), token)
                .ConfigureAwait(false);
            return import.Stage(remote, selection);
        });
    }

    /// <summary>
    /// Records the player's consent in the journal, has the relay complete the import and applies
    /// it to the local profile.
    /// </summary>
    public Task<LegacyProfileMigrationView> ConfirmProfileMigrationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var previewId = Fields(payload, "previewId")["previewId"];
        return ImportAsync(context, async (session, import) =>
        {
            import.BeforeConfirm(previewId);
            var remote = await RelayAsync(session, (active, ct) => _legacy.ConfirmProfileMigrationAsync(active, previewId, ct), token)
                .ConfigureAwait(false);
            return import.Apply(remote);
        });
    }

    public Task<LegacyProfileMigrationView> ReadProfileMigrationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        Fields(payload);
        return ImportAsync(context, async (session, import) =>
            import.Status(await RelayAsync(session, _legacy.ReadProfileMigrationAsync, token).ConfigureAwait(false)));
    }

    /// <summary>
    /// Runs <paramref name="action"/> in the import journal of <paramref name="context"/> while that
    /// sign-in stays current; a refused local step is reported with its own code.
    /// </summary>
    private async Task<LegacyProfileMigrationView> ImportAsync(BridgeAccountContext context,
        Func<FenlariaOAuthSession, SelectedProfileImportCoordinator.Session, Task<LegacyProfileMigrationView>> action)
    {
        var generation = Generation;
        var session = RequireSession(context);
        try
        {
            return await _imports.RunAsync(StorageOwner(context), () => generation == Generation && CurrentContext == context,
                import => action(session, import)).ConfigureAwait(false);
        }
        catch (LocalProfileException refused)
        {
            throw new AccountBridgeHostException(refused.Code);
        }
    }

    /// <summary>
    /// The import selection of a preview: modules and replaceModules (arrays of module ids) and
    /// useLegacyCallSign are required; useLegacyAvatar, previousCompletedPreviewId and
    /// replaceAllDisplayContent are optional. Any other field, a repeated field or a selection the
    /// import rules refuse is profile_local.invalid_request.
    /// </summary>
    private static LegacyProfileImportSelection ImportSelection(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object) throw Invalid();
        string[]? modules = null, replace = null;
        bool? callSign = null, avatar = null, replaceAll = null;
        string? previous = null;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in payload.EnumerateObject())
        {
            if (!seen.Add(property.Name)) throw Invalid();
            var value = property.Value;
            switch (property.Name)
            {
                case "schemaVersion": break;
                case "modules": modules = Strings(value); break;
                case "replaceModules": replace = Strings(value); break;
                case "useLegacyCallSign": callSign = Flag(value); break;
                case "useLegacyAvatar": avatar = Flag(value); break;
                case "replaceAllDisplayContent": replaceAll = Flag(value); break;
                case "previousCompletedPreviewId":
                    previous = value.ValueKind == JsonValueKind.String ? value.GetString() : throw Invalid();
                    break;
                default: throw Invalid();
            }
        }
        if (modules is null || replace is null || callSign is null) throw Invalid();
        var selection = new LegacyProfileImportSelection(modules, replace, callSign.Value, avatar ?? false, previous, replaceAll ?? false);
        try { selection.Validate(); }
        catch (ArgumentException) { throw Invalid(); }
        return selection;

        static string[] Strings(JsonElement value) => value.ValueKind == JsonValueKind.Array
            && value.EnumerateArray().All(static item => item.ValueKind == JsonValueKind.String)
            ? [.. value.EnumerateArray().Select(static item => item.GetString()!)]
            : throw Invalid();
        static bool Flag(JsonElement value) => value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : throw Invalid();
        static AccountBridgeHostException Invalid() => new("profile_local.invalid_request");
    }
}
