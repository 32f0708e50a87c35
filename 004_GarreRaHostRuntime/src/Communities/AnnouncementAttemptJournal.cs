/*
 * Keeps an encrypted journal of official announcement and role requests for each account and
 * origin, so an interrupted send can be recovered later. RunAsync checks the partition and takes
 * an exclusive lock file. It then decrypts and strictly checks any existing journal and passes a
 * Session to the caller's action. The Session enforces phase transitions and persists each change
 * through a closure. That closure re-validates every row, encrypts with the current user's DPAPI
 * key, writes a temporary file and moves it over the data file. The lock is held for the whole
 * action, so every save happens under it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GarreRa.Core.Identity;
using GarreRa.Core.Organizations;

namespace GarreRa.HostRuntime.Communities;

internal sealed partial class AnnouncementAttemptJournal
{
    /// <summary>
    /// The cap applies to announcement and role records combined, not to each kind separately. It
    /// is checked when loading, when persisting and in MakeRoom.
    /// </summary>
    internal const int MaximumEntries = 128;
    /// <summary>
    /// The size limits are checked on both read and write, so a journal this code writes can always
    /// be read back.
    /// </summary>
    internal const int MaximumPlainBytes = 1024 * 1024;
    internal const int MaximumCipherBytes = 2 * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _root;
    private readonly TimeProvider _clock;
    /// <summary>
    /// This optional hook receives the phase being written, just before the temporary file replaces
    /// the data file.
    /// </summary>
    private readonly Action<string>? _beforeReplace;
    internal AnnouncementAttemptJournal(string? root = null, TimeProvider? clock = null, Action<string>? beforeReplace = null)
    {
        _root = Path.GetFullPath(root ?? Path.Combine(HostDataRoot.CurrentRoot, "official-fleet-announcement-operations"));
        _clock = clock ?? TimeProvider.System;
        _beforeReplace = beforeReplace;
    }
    /// <summary>
    /// Version 1 layout, which holds announcements only; role records need the version 2
    /// RoleEnvelope.
    /// </summary>
    sealed record Envelope(int SchemaVersion, string Partition, string Origin, AnnouncementJournalRecord[] Items);
    /// <summary>
    /// Only the scheme, host and port of the origin go into the hash, so two origins that differ
    /// only in path map to the same partition and the same file.
    /// </summary>
    internal static string Partition(string account, Uri origin) => Hash(new
    {
        schema = "GarreRa.OfficialAnnouncement.JournalPartition.v1",
        account,
        origin = origin.GetLeftPart(UriPartial.Authority)
    });
    /// <summary>
    /// Including the partition hash binds a request ID to one account and origin. Role operations
    /// hash a different schema string, so the same request ID gives different announcement and role
    /// operation IDs.
    /// </summary>
    internal static string OperationId(string account, Uri origin, string requestId)
        => Hash(new { schema = "GarreRa.OfficialAnnouncement.Operation.v1", partition = Partition(account, origin), requestId });
    internal static string Fingerprint(AnnouncementJournalIntent intent)
        => Hash(new { schema = "GarreRa.OfficialAnnouncement.Intent.v1", intent });
    /// <summary>
    /// Web defaults give camelCase property names. The value is SHA-256 over the UTF-8 JSON,
    /// returned as 64 lowercase hex characters, so any change in property order or naming changes
    /// every stored ID and fingerprint.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Json))).ToLowerInvariant();
    /// <summary>
    /// Only lowercase hex of exactly the given length passes; Hex("ABCD", 4) is false.
    /// </summary>
    internal static bool Hex(string? value, int length) => value is not null && value.Length == length && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    internal async Task<T> RunAsync<T>(string account, Uri origin, Func<Session, Task<T>> action, Action current, CancellationToken token)
    {
        // The origin must be HTTPS, or HTTP on a loopback host, with no user info, query or
        // fragment. The account must be non-blank and at most 8192 characters.
        if (string.IsNullOrWhiteSpace(account) || account.Length > 8192 || !origin.IsAbsoluteUri || origin.UserInfo.Length != 0 || origin.Query.Length != 0 || origin.Fragment.Length != 0 || (origin.Scheme != Uri.UriSchemeHttps && (origin.Scheme != Uri.UriSchemeHttp || !origin.IsLoopback))) throw new InvalidDataException("Invalid recovery partition.");
        // Calling current at each boundary lets the caller abort the run by throwing, before any
        // file is touched.
        current();
        token.ThrowIfCancellationRequested();
        string partition = Partition(account, origin), originText = origin.GetLeftPart(UriPartial.Authority);
        Directory.CreateDirectory(_root);
        string path = Path.Combine(_root, partition + ".dat");
        // FileShare.None makes a second concurrent run on the same partition fail when it opens
        // the lock, rather than wait for it. The lease lasts until RunAsync returns, including
        // every save the action makes.
        using var lease = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Partition-specific entropy means a data file copied under another partition's name fails
        // to decrypt.
        byte[] entropy = System.Text.Encoding.UTF8.GetBytes("GarreRa.OfficialAnnouncement.Journal.v1:" + partition);
        Dictionary<string, AnnouncementJournalRecord> rows = new(StringComparer.Ordinal);
        Dictionary<string, OfficialRoleJournalRecord> roleRows = new(StringComparer.Ordinal);
        // With no file, the schema stays 1. A fresh journal is therefore written as version 1
        // until a role record is saved.
        int schema = 1;
        if (File.Exists(path))
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // An empty file is rejected as well as an oversized one. The upper bound also makes
            // the int cast below lossless.
            if (file.Length <= 0 || file.Length > MaximumCipherBytes) throw new InvalidDataException("Recovery size limit.");
            byte[] encrypted = new byte[(int)file.Length];
            await file.ReadExactlyAsync(encrypted, token);
            // Unprotect runs before the try block; if decryption fails, there is no plaintext to
            // clear.
            byte[] decrypted = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
            try
            {
                // The size check sits inside the try so the plaintext buffer is still zeroed when
                // it is rejected.
                if (decrypted.Length > MaximumPlainBytes) throw new InvalidDataException("Recovery size limit.");
                using var document = JsonDocument.Parse(decrypted);
                var root = document.RootElement;
                // The version is read from the raw JSON first because it decides which strict
                // shape and record type apply.
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("schemaVersion", out var schemaElement) || schemaElement.ValueKind != JsonValueKind.Number || !schemaElement.TryGetInt32(out schema)) throw new InvalidDataException("Invalid recovery document.");
                AnnouncementJournalRecord[] loadedAnnouncements;
                if (schema == 1)
                {
                    // The exact keys are checked before deserializing, because the serializer
                    // would ignore unknown properties and default missing ones.
                    StrictEnvelope(root);
                    var loaded = JsonSerializer.Deserialize<Envelope>(decrypted, Json) ?? throw new InvalidDataException("Invalid recovery document.");
                    // The stored partition and origin must equal the ones just recomputed, so a
                    // file cannot be replayed under a different account or origin.
                    if (loaded.Partition != partition || loaded.Origin != originText || loaded.Items is null) throw new InvalidDataException("Invalid recovery document.");
                    loadedAnnouncements = loaded.Items;
                }
                else if (schema == 2)
                {
                    StrictRoleEnvelope(root);
                    var loaded = JsonSerializer.Deserialize<RoleEnvelope>(decrypted, Json) ?? throw new InvalidDataException("Invalid recovery document.");
                    if (loaded.Partition != partition || loaded.Origin != originText || loaded.Items is null || loaded.RoleItems is null || loaded.Items.Length + loaded.RoleItems.Length > MaximumEntries) throw new InvalidDataException("Invalid recovery document.");
                    loadedAnnouncements = loaded.Items;
                    foreach (var row in loaded.RoleItems)
                    {
                        // Each role row is fully re-validated against the recomputed IDs and the
                        // current clock, and request IDs must be unique within role rows.
                        ValidateRole(row, account, origin, _clock.GetUtcNow());
                        if (!roleRows.TryAdd(row.RequestId, row)) throw new InvalidDataException("Duplicate role recovery request.");
                    }
                }
                else
                {
                    throw new InvalidDataException("Invalid recovery document.");
                }
                foreach (var row in loadedAnnouncements)
                {
                    // Announcement rows are validated after any role rows. A duplicate request ID
                    // aborts the whole load.
                    Validate(row, account, origin, _clock.GetUtcNow());
                    if (!rows.TryAdd(row.RequestId, row)) throw new InvalidDataException("Duplicate recovery request.");
                }
            }
            finally
            {
                // Decrypted bytes are cleared whether parsing succeeded or failed.
                CryptographicOperations.ZeroMemory(decrypted);
            }
        }
        // A second abort boundary comes after loading and before the caller's action runs.
        current();
        token.ThrowIfCancellationRequested();
        // The closure captures the partition, origin text, entropy and path. The Session calls it
        // with candidate dictionaries, a target version and the phase being written.
        return await action(new Session(rows, roleRows, schema, async (candidate, candidateRoles, nextVersion, phase) =>
        {
            // Version 1 cannot carry role rows, so once any role exists only version 2 can be
            // written.
            if (candidate.Count + candidateRoles.Count > MaximumEntries || nextVersion is not (1 or 2) || (nextVersion == 1 && candidateRoles.Count != 0)) throw new InvalidDataException("Invalid recovery document.");
            // All rows are re-validated on every save with the current clock, not just the changed
            // row.
            foreach (var row in candidate.Values) Validate(row, account, origin, _clock.GetUtcNow());
            foreach (var row in candidateRoles.Values) ValidateRole(row, account, origin, _clock.GetUtcNow());
            var announcements = candidate.Values.ToArray();
            byte[] plain = nextVersion == 1
                ? JsonSerializer.SerializeToUtf8Bytes(new Envelope(1, partition, originText, announcements), Json)
                : JsonSerializer.SerializeToUtf8Bytes(new RoleEnvelope(2, partition, originText, announcements, candidateRoles.Values.ToArray()), Json);
            byte[] encrypted;
            try
            {
                // The plaintext is zeroed even if it is too large or encryption throws.
                if (plain.Length > MaximumPlainBytes) throw new InvalidDataException("Recovery size limit.");
                encrypted = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
            if (encrypted.Length > MaximumCipherBytes) throw new InvalidDataException("Recovery size limit.");
            // A unique temporary name next to the data file keeps the later move on the same
            // directory.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            bool created = false;
            try
            {
                // CreateNew never overwrites an existing file. The created flag is set only after
                // the open succeeds, so the cleanup below deletes only a file this call made.
                using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
                {
                    created = true;
                    await file.WriteAsync(encrypted, token);
                    // Flushing to disk before the move keeps the rename from exposing data not yet
                    // written.
                    file.Flush(flushToDisk: true);
                }
                // Final cancellation/recovery boundary before the atomic data replace.
                current();
                token.ThrowIfCancellationRequested();
                _beforeReplace?.Invoke(phase);
                // Overwriting the data file in one move means readers see either the old journal
                // or the new one. After a successful move the temporary file no longer exists, so
                // the finally block deletes nothing.
                File.Move(temporary, path, overwrite: true);
            }
            finally { if (created && File.Exists(temporary)) File.Delete(temporary); }
        }));
    }
    /// <summary>
    /// Property names must match the expected set exactly, in any order. An object that repeats a
    /// name has one more entry than the sorted key list and is rejected.
    /// </summary>
    private static void Keys(JsonElement value, params string[] keys)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal).SequenceEqual(keys.Order(StringComparer.Ordinal))) throw new InvalidDataException("Invalid recovery fields.");
    }
    private static void StrictEnvelope(JsonElement root)
    {
        Keys(root, "schemaVersion", "partition", "origin", "items");
        StrictAnnouncementItems(root.GetProperty("items"));
    }
    private static void StrictAnnouncementItems(JsonElement items)
    {
        // Each announcement row must have exactly these fields, and the receipt is either null or
        // the three-field object.
        if (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() > MaximumEntries) throw new InvalidDataException("Invalid recovery items.");
        foreach (var row in items.EnumerateArray())
        {
            Keys(row, "requestId", "operationId", "intent", "fingerprint", "bridgeFingerprint", "requestedAt", "phase", "error", "receipt");
            Keys(row.GetProperty("intent"), "sourceRef", "scopeKey", "authorityBinding", "action", "policyRevision", "timelineRevision", "announcementId", "itemRevision", "title", "content");
            if (row.GetProperty("receipt").ValueKind != JsonValueKind.Null) Keys(row.GetProperty("receipt"), "policyRevision", "timelineRevision", "auditSequence");
        }
    }
    internal static string RoleOperationId(string account, Uri origin, string requestId)
        => Hash(new { schema = "GarreRa.OfficialRole.Operation.v1", partition = Partition(account, origin), requestId });
    internal static string RoleFingerprint(OfficialRoleJournalIntent intent)
        => Hash(new { schema = "GarreRa.OfficialRole.Intent.v1", intent });
    /// <summary>
    /// Maps a role action to its kind string; any action other than create or metadata throws.
    /// </summary>
    internal static string RoleKind(string action) => action switch
    {
        "create" => "roles.permissions",
        "metadata" => "roles.metadata",
        _ => throw new InvalidDataException("Unknown role operation.")
    };
    private static void StrictRoleEnvelope(JsonElement root)
    {
        Keys(root, "schemaVersion", "partition", "origin", "items", "roleItems");
        var roleItems = root.GetProperty("roleItems");
        var announcementItems = root.GetProperty("items");
        StrictAnnouncementItems(announcementItems);
        // Role rows alone and role plus announcement rows together must both stay within
        // MaximumEntries.
        if (roleItems.ValueKind != JsonValueKind.Array || roleItems.GetArrayLength() > MaximumEntries || roleItems.GetArrayLength() + announcementItems.GetArrayLength() > MaximumEntries) throw new InvalidDataException("Recovery capacity.");
        foreach (var row in roleItems.EnumerateArray())
        {
            Keys(row, "requestId", "operationId", "intent", "fingerprint", "bridgeFingerprint", "requestedAt", "phase", "error", "receipt");
            var intent = row.GetProperty("intent");
            Keys(intent, "sourceRef", "scopeKey", "authorityBinding", "action", "policyRevision", "roleKey", "expectedPermissionVersion", "expectedMetadataRevision", "metadata", "permissions");
            Keys(intent.GetProperty("metadata"), "displayName", "description", "color", "sortOrder");
            var permissions = intent.GetProperty("permissions");
            // A null permissions value passes the shape check; ValidateRole decides whether null
            // fits the action.
            if (permissions.ValueKind != JsonValueKind.Null)
            {
                if (permissions.ValueKind != JsonValueKind.Array || permissions.GetArrayLength() > OrganizationCapabilityCatalog.Implemented.Count) throw new InvalidDataException("Invalid role rights.");
                foreach (var permission in permissions.EnumerateArray()) Keys(permission, "capability", "canUse", "canDelegate");
            }
            if (row.GetProperty("receipt").ValueKind != JsonValueKind.Null) Keys(row.GetProperty("receipt"), "policyRevision", "auditSequence");
        }
    }
    private static void ValidateRole(OfficialRoleJournalRecord row, string account, Uri origin, DateTimeOffset now)
    {
        // The request ID must be 32 hex characters, and the operation ID and intent fingerprint
        // must match their recomputed hashes. RequestedAt must carry a zero offset and lie no more
        // than five minutes after now.
        if (row is null || !Hex(row.RequestId, 32) || row.OperationId != RoleOperationId(account, origin, row.RequestId) || !Hex(row.BridgeFingerprint, 64) || row.Intent is null || row.Fingerprint != RoleFingerprint(row.Intent) || row.RequestedAt.Offset != TimeSpan.Zero || row.RequestedAt > now.AddMinutes(5) || row.Phase is not ("prepared" or "sendStarted" or "unknown" or "accepted" or "rejected"))
            throw new InvalidDataException("Invalid role recovery record.");
        var candidate = row.Intent;
        // SourceRef is the 14-character "officialFleet:" prefix followed by 1 to 19 digits with no
        // leading zero. TryParse still rejects 9999999999999999999, which is above long.MaxValue.
        // The description may be empty but allows only tab, line feed and carriage return as
        // control characters.
        if (candidate.SourceRef is null || !System.Text.RegularExpressions.Regex.IsMatch(candidate.SourceRef, "^officialFleet:[1-9][0-9]{0,18}$") || !long.TryParse(candidate.SourceRef[14..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long fleet) || fleet <= 0 || !Hex(candidate.ScopeKey, 64) || !Hex(candidate.AuthorityBinding, 64) || candidate.PolicyRevision < 0 || candidate.Action is not ("create" or "metadata") || !RoleText(candidate.RoleKey, 256) || candidate.Metadata is null || !RoleText(candidate.Metadata.DisplayName, 64) || !RoleText(candidate.Metadata.Color, 32) || candidate.Metadata.Description is null || candidate.Metadata.Description.Length > 1024 || candidate.Metadata.Description.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r')))
            throw new InvalidDataException("Invalid role recovery intent.");
        if (candidate.Action == "create")
        {
            // Create needs no expected versions and a non-null permission list. Each listed
            // capability must be supported, and delegation requires use. The list must be strictly
            // ascending by ordinal with no repeats, so [b, a] and [a, a] both fail. Metadata
            // changes instead need null permissions, a permission version above 0 and a metadata
            // revision of 0 or more.
            if (candidate.ExpectedMetadataRevision is not null || candidate.ExpectedPermissionVersion is not null || candidate.Permissions is null || candidate.Permissions.Count > OrganizationCapabilityCatalog.Implemented.Count || candidate.Permissions.Any(p => p is null || !OrganizationCapabilityCatalog.IsSupported(p.Capability) || p.CanDelegate && !p.CanUse) || !candidate.Permissions.Select(p => p.Capability).SequenceEqual(candidate.Permissions.Select(p => p.Capability).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal), StringComparer.Ordinal))
                throw new InvalidDataException("Invalid role creation.");
        }
        else if (candidate.Permissions is not null || candidate.ExpectedPermissionVersion is not > 0 || candidate.ExpectedMetadataRevision is not >= 0)
            throw new InvalidDataException("Invalid role metadata change.");
        // Accepted requires a receipt whose policy revision is exactly one above the intent's,
        // with an equal audit sequence; an intent at 7 needs 8 and 8. Other phases carry no
        // receipt. Prepared and sendStarted carry no error, unknown carries outcomeUnknown, and
        // rejected carries one of the listed codes.
        if (row.Phase == "accepted")
        {
            if (row.Error is not null || row.Receipt is null || candidate.PolicyRevision == long.MaxValue || row.Receipt.PolicyRevision != candidate.PolicyRevision + 1 || row.Receipt.AuditSequence != row.Receipt.PolicyRevision)
                throw new InvalidDataException("Invalid role receipt.");
        }
        else if (row.Receipt is not null || row.Phase is "prepared" or "sendStarted" && row.Error is not null || row.Phase == "unknown" && row.Error != "outcomeUnknown" || row.Phase == "rejected" && row.Error is not ("dataInvalid" or "notAllowed" or "rolesChanged" or "refreshRequired" or "unavailable" or "localRecoveryUnavailable"))
            throw new InvalidDataException("Invalid role outcome.");
    }
    /// <summary>
    /// The text must be non-blank, within the limit, free of leading and trailing whitespace and
    /// free of control characters.
    /// </summary>
    private static bool RoleText(string? value, int limit)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= limit && value == value.Trim() && value.All(c => !char.IsControl(c));
    private sealed record RoleEnvelope(int SchemaVersion, string Partition, string Origin, AnnouncementJournalRecord[] Items, OfficialRoleJournalRecord[] RoleItems);
    /// <summary>
    /// The Session swaps in its candidate dictionaries only after persist completes. A failed write
    /// therefore leaves the in-memory state matching the file.
    /// </summary>
    internal sealed class Session(Dictionary<string, AnnouncementJournalRecord> rows, Dictionary<string, OfficialRoleJournalRecord> roleRows, int schemaVersion, Func<Dictionary<string, AnnouncementJournalRecord>, Dictionary<string, OfficialRoleJournalRecord>, int, string, Task> persist)
    {
        internal AnnouncementJournalRecord? Find(string id) => rows.GetValueOrDefault(id);
        /// <summary>
        /// This returns a snapshot array, so later saves do not change what a caller already holds.
        /// </summary>
        internal AnnouncementJournalRecord[] Items => rows.Values.ToArray();
        internal async Task SaveAsync(AnnouncementJournalRecord item)
        {
            if (rows.TryGetValue(item.RequestId, out var current))
            {
                // Record equality after copying the new Phase, Error and Receipt means only those
                // three fields may differ from the stored row.
                if (current with { Phase = item.Phase, Error = item.Error, Receipt = item.Receipt } != item) throw new InvalidDataException("Recovery intent is immutable.");
                // Allowed moves are prepared to rejected, sendStarted or unknown, then sendStarted
                // to unknown, accepted or rejected, then unknown to accepted. Saving the same
                // phase again also passes this check.
                if (current.Phase != item.Phase && !(current.Phase == "prepared" && item.Phase is "rejected" or "sendStarted" or "unknown") && !(current.Phase == "sendStarted" && item.Phase is "unknown" or "accepted" or "rejected") && !(current.Phase == "unknown" && item.Phase == "accepted")) throw new InvalidDataException("Invalid recovery phase transition.");
                // Once accepted or rejected, a row may only be saved again unchanged.
                if (current.Phase is "accepted" or "rejected" && current != item) throw new InvalidDataException("Confirmed recovery result is immutable.");
            }
            else if (item.Phase != "prepared") throw new InvalidDataException("New recovery request must be prepared.");
            var candidate = new Dictionary<string, AnnouncementJournalRecord>(rows, StringComparer.Ordinal);
            var candidateRoles = new Dictionary<string, OfficialRoleJournalRecord>(roleRows, StringComparer.Ordinal);
            // Room is made only for a new request ID, because replacing an existing row does not
            // grow the count.
            if (!candidate.ContainsKey(item.RequestId)) MakeRoom(candidate, candidateRoles);
            candidate[item.RequestId] = item;
            // The current version is kept, so saving an announcement never downgrades a version 2
            // file to version 1.
            await persist(candidate, candidateRoles, schemaVersion, item.Phase);
            rows = candidate; roleRows = candidateRoles;
        }

        internal OfficialRoleJournalRecord? FindRole(string id) => roleRows.GetValueOrDefault(id);
        internal OfficialRoleJournalRecord[] RoleItems => roleRows.Values.ToArray();
        internal async Task SaveRoleAsync(OfficialRoleJournalRecord item)
        {
            if (roleRows.TryGetValue(item.RequestId, out var current))
            {
                // The intent is compared through its recomputed fingerprint rather than object
                // equality, alongside the other stored identity fields.
                if (current.OperationId != item.OperationId || current.Fingerprint != item.Fingerprint || current.BridgeFingerprint != item.BridgeFingerprint || current.RequestedAt != item.RequestedAt || RoleFingerprint(current.Intent) != RoleFingerprint(item.Intent)) throw new InvalidDataException("Role intent is immutable.");
                if (current.Phase != item.Phase && !(current.Phase == "prepared" && item.Phase is "rejected" or "sendStarted" or "unknown") && !(current.Phase == "sendStarted" && item.Phase is "unknown" or "accepted" or "rejected") && !(current.Phase == "unknown" && item.Phase == "accepted")) throw new InvalidDataException("Invalid role recovery transition.");
                if (current.Phase is "accepted" or "rejected" && (current.Phase != item.Phase || current.Error != item.Error || current.Receipt != item.Receipt)) throw new InvalidDataException("Confirmed role result is immutable.");
            }
            else if (item.Phase != "prepared") throw new InvalidDataException("New role operation must be prepared.");
            var announcements = new Dictionary<string, AnnouncementJournalRecord>(rows, StringComparer.Ordinal);
            var roles = new Dictionary<string, OfficialRoleJournalRecord>(roleRows, StringComparer.Ordinal);
            if (!roles.ContainsKey(item.RequestId)) MakeRoom(announcements, roles);
            roles[item.RequestId] = item;
            // A role save always writes version 2, which upgrades a version 1 file on the first
            // role saved.
            await persist(announcements, roles, 2, item.Phase);
            rows = announcements; roleRows = roles; schemaVersion = 2;
        }

        /// <summary>
        /// MakeRoom removes exactly one row, and only when the combined count has reached the cap.
        /// It picks the accepted or rejected row with the earliest RequestedAt, breaking ties by
        /// ordinal request ID and then announcements before roles. At 128 rows one is removed and
        /// the new one brings the count back to 128. If every row is unresolved, the save throws
        /// instead.
        /// </summary>
        private static void MakeRoom(Dictionary<string, AnnouncementJournalRecord> announcements, Dictionary<string, OfficialRoleJournalRecord> roles)
        {
            if (announcements.Count + roles.Count < MaximumEntries) return;
            var removable = announcements.Values.Where(r => r.Phase is "accepted" or "rejected").Select(r => (r.RequestId, r.RequestedAt, false)).Concat(roles.Values.Where(r => r.Phase is "accepted" or "rejected").Select(r => (r.RequestId, r.RequestedAt, true)))
                .OrderBy(r => r.Item2).ThenBy(r => r.Item1, StringComparer.Ordinal).ThenBy(r => r.Item3).ToArray();
            if (removable.Length == 0) throw new InvalidDataException("Recovery capacity exhausted by unresolved operations.");
            var oldest = removable[0];
            if (oldest.Item3) roles.Remove(oldest.Item1); else announcements.Remove(oldest.Item1);
        }
    }
}
