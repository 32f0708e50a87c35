using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GarreRa.Core.Profiles;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Achievements;
using GarreRa.HostRuntime.Friends;
using GarreRa.HostRuntime.Hangar;
using GarreRa.HostRuntime.PartyRooms;
using GarreRa.HostRuntime.Profiles;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// Owns one protected owner record for offline fallback display data.
/// </summary>
internal sealed partial class OfflineAccountStore
{
    /// <summary>
    /// Secondary entropy for snapshot.bin; each file kind below has its own entropy value, and
    /// Unprotect needs the same value used on write, so bytes from one file kind cannot be
    /// decrypted as another.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarreRa.offline-account.v1");
    /// <summary>
    /// Shared serializer settings: web naming, JSON members that map to nothing are rejected rather
    /// than ignored, and nesting is capped at 16, so a stored file with extra fields fails to load.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16
    };
    /// <summary>
    /// Root exactly as passed in, not made absolute; the token vault files and the local hangar and
    /// personal profile stores are resolved against it.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Full path of the owner record; the lock file, friends, organization and remote image files
    /// are all placed in the same directory.
    /// </summary>
    private readonly string path;
    /// <summary>
    /// Ceiling on both the protected and the clear bytes of the owner record; writes must also
    /// leave 1024 bytes of headroom below it before encryption.
    /// </summary>
    private const int Limit = 2 * 1024 * 1024;
    private const int FriendsLimit = 4 * 1024 * 1024;
    private static readonly byte[] FriendsEntropy = Encoding.UTF8.GetBytes("GarreRa.offline-account.friends.v1");
    private static readonly byte[] FriendsPolicyEntropy = Encoding.UTF8.GetBytes("GarreRa.offline-account.friends-policy.v1");
    private static readonly byte[] OrganizationsPolicyEntropy = Encoding.UTF8.GetBytes("GarreRa.offline-account.organizations-policy.v1");
    private const int OrganizationLimit = 4 * 1024 * 1024;
    /// <summary>
    /// Total character budget across all organization logos; TrimOrganizationImages drops the
    /// oldest logos on write to stay within it, and ReadOrganizations rejects a file that exceeds
    /// it.
    /// </summary>
    private const int OrganizationLogoChars = 3 * 1024 * 1024;
    /// <summary>
    /// Serves as the 256-row cap of the organization list, and elsewhere as a 256-character limit
    /// for display names, callsigns and environment text, and as the number of index entries
    /// evicted at once.
    /// </summary>
    private const int OrganizationRows = 256;
    private static readonly byte[] OrganizationsEntropy = Encoding.UTF8.GetBytes("GarreRa.offline-account.organizations.v1");
    /// <summary>
    /// Guards the three in-memory organization fields below, which are shared by all callers of
    /// this instance; the file lock alone does not cover them.
    /// </summary>
    private readonly object _organizationsGate = new();
    /// <summary>
    /// Paging position left by the last ObserveOrganizations page, checked when the next page
    /// arrives with an after token.
    /// </summary>
    private OrganizationCursor _organizationCursor;
    /// <summary>
    /// Size and last write time of organizations.bin when _organizationsMemory was loaded; a
    /// different stamp means the cached document no longer matches the file.
    /// </summary>
    private (long Size, DateTime Stamp)? _organizationsStamp;
    private OrganizationsDocument _organizationsMemory;
    /// <summary>
    /// Allowed remote image kinds; each names a subdirectory, prefixes resource ids and selects an
    /// epoch in RemoteImageEpochs.
    /// </summary>
    private static readonly string[] RemoteImageKinds = ["avatar", "ship", "organization", "other"];
    private static readonly byte[] RemoteImageEntropy = Encoding.UTF8.GetBytes("GarreRa.remote-images.v1");
    private const int RemoteImageIndexLimit = 192 * 1024;
    private const int RemoteImageLimit = 6 * 1024 * 1024;
    /// <summary>
    /// Disk budget of 64 MiB and file count of 128 across all kinds together, enforced by
    /// TrimRemoteImages before each publish.
    /// </summary>
    private const long RemoteImageBudget = 64L * 1024 * 1024;
    private const int RemoteImageCount = 128;
    /// <summary>
    /// 31,536,000 seconds is 365 days; ValidateRemoteImageValue rejects any larger MaxAgeSeconds.
    /// </summary>
    internal const int RemoteImageMaxStoredAgeSeconds = 31_536_000;

    /// <summary>
    /// Only computes paths; nothing on disk is touched until the first read or write.
    /// </summary>
    public OfflineAccountStore(string root)
    {
        this.root = root;
        this.path = System.IO.Path.Combine(
            System.IO.Path.GetFullPath(this.root),
            "offline-account-v1",
            "snapshot.bin");
    }

    /// <summary>
    /// Replaces the owner record. Achievements, profile and FENLARIA achievements carry over only when
    /// the owner is unchanged. A new owner starts clean, and any offline pin or credential is
    /// always dropped.
    /// </summary>
    internal void Observe(
        BridgeAccountContext owner,
        string displayName,
        Func<bool> current,
        BridgeAccountContext storageOwner = null)
    {
        // A blank name, or one longer than 256 characters, is ignored silently, since Read would
        // reject a record holding it.
        if (string.IsNullOrWhiteSpace(displayName) ||
            displayName.Length > OrganizationRows)
        {
            return;
        }

        // The fresh CachedAtUtc makes the new record differ from the old one, so this always
        // writes. OfflineRevision and OfflineCredential are passed as null, which takes the record
        // out of any offline pin.
        Write(old => new Document(
            1,
            owner,
            displayName,
            DateTimeOffset.UtcNow,
            null,
            storageOwner,
            old?.Owner == owner ? old.Achievements : null,
            old?.Owner == owner ? old.Profile : null,
            null,
            old?.Owner == owner ? old.FenlariaAchievements : null), current);
    }

    internal void ObserveAchievements(
        BridgeAccountContext owner,
        AchievementSnapshot snapshot,
        Func<bool> current)
    {
        // Validate runs before copying. The dictionaries are copied so that later changes to the
        // caller's snapshot cannot alter what is stored.
        snapshot.Validate();
        var copy = new AchievementSnapshot(
            1,
            new Dictionary<string, DateTimeOffset>(snapshot.EarnedAt),
            snapshot.Progress is null
                ? null
                : new Dictionary<string, int>(snapshot.Progress));
        // Returning old unchanged (wrong owner, pinned offline, or no record at all, giving null)
        // lets Write skip the write, because the result is null or equal to what it read.
        Write(old => old?.Owner != owner ||
                     old.OfflineRevision.HasValue
            ? old
            : old with { Achievements = new OfflineAchievementDisplay(copy, DateTimeOffset.UtcNow) }, current);
    }

    internal void ObserveFenlariaAchievements(
        BridgeAccountContext owner,
        FenlariaAchievementCatalog catalog,
        Func<bool> current)
    {
        // Same gating as ObserveAchievements: only an online record of the same owner takes the
        // copied catalog.
        catalog.Validate();
        var copy = catalog.Copy();
        Write(old => old?.Owner != owner || old.OfflineRevision.HasValue
            ? old
            : old with { FenlariaAchievements = copy }, current);
    }

    /// <summary>
    /// Optional hook called with every catalog handed out, along with the owner and a predicate
    /// telling whether that read is still valid; null means no callback.
    /// </summary>
    internal Action<BridgeAccountContext, FenlariaAchievementCatalog, Func<bool>> FenlariaAchievementsRead
    {
        get;
        set;
    }

    internal FenlariaAchievementCatalog ReadSelectedFenlariaAchievements(
        BridgeAccountContext owner,
        Func<bool> current)
    {
        FenlariaAchievementCatalog catalog = ReadSelected(
            owner,
            current,
            value => value.FenlariaAchievements);
        // The hook runs only for a non-null catalog while the selection is still current. current
        // is asked again afterwards, so a selection change during the hook turns the result into
        // null.
        if (catalog is not null && current())
            FenlariaAchievementsRead?.Invoke(owner, catalog, current);
        return current() ? catalog : null;
    }

    /// <summary>
    /// Offline counterpart keyed by pin: the record must be pinned to exactly this revision.
    /// </summary>
    internal FenlariaAchievementCatalog ReadFenlariaAchievements(long revision)
    {
        Document document = Read();
        if (document?.OfflineRevision != revision ||
            document.FenlariaAchievements is not { } catalog) return null;
        // The predicate given to the hook re-reads the record on every call, so it turns false as
        // soon as the pin moves to another revision or is cleared.
        FenlariaAchievementsRead?.Invoke(
            document.Owner,
            catalog,
            () => Read()?.OfflineRevision == revision);
        return Read()?.OfflineRevision == revision ? catalog : null;
    }

    /// <summary>
    /// Returns cached achievements only while the record is pinned to revision; a null or different
    /// OfflineRevision yields null.
    /// </summary>
    internal OfflineAchievementDisplay ReadAchievements(long revision)
    {
        Document document = Read();
        return document?.OfflineRevision == revision ? document.Achievements : null;
    }

    internal void ClearAchievements(BridgeAccountContext owner, Func<bool> current)
    {
        // Clears achievements whether or not the record is pinned, unlike the observe methods.
        Write(old => old?.Owner == owner ? old with { Achievements = null } : old, current);
    }

    internal void Pin(
        BridgeAccountContext owner,
        long revision,
        Func<bool> current,
        FenlariaCredentialRetirementStamp credential = null)
    {
        // Pinning switches the record to offline mode: selected reads, which require
        // OfflineRevision null, stop returning data and revision-keyed reads start. A record of a
        // different owner is left untouched, and passing no credential clears any earlier one.
        Write(old => old?.Owner == owner
            ? old with { OfflineRevision = revision, OfflineCredential = credential }
            : old, current);
    }

    /// <summary>
    /// Recovers the pinned owner only when the record is pinned to revision, carries a credential
    /// stamp, and a token vault file still vouches for that stamp.
    /// </summary>
    internal BridgeAccountContext ReadRetainedOwner(
        long revision,
        Func<bool> current)
    {
        if (!current() || Read() is not { OfflineRevision: { } value } document ||
            value != revision || document.OfflineCredential is not { } credential)
            return null;

        WindowsTokenVault.ValidateRetirementStamp(credential);
        // The stamp must name this owner. The key is the hex SHA-256 of authority and subject
        // joined by a colon, in the uppercase form Convert.ToHexString produces.
        string expectedOwner = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(
                document.Owner.Authority + ":" + document.Owner.Subject)));
        if (credential.OwnerKey != expectedOwner ||
            credential.EntriesHash is null ||
            credential.ActiveEntryHash is null)
            return null;

        // Vault files are tried in this order, and the first one bound to the credential decides.
        // Later files are not consulted, even when that vault reports the retirement as no longer
        // current.
        foreach (string name in new[] { "fenlaria-token-vault.json", "fenlaria-token-vault.development.json", "fenlaria-token-vault.local.json" })
        {
            var candidate = new WindowsTokenVault(Path.Combine(root, name!));
            if (!candidate.IsRetirementBoundTo(credential)) continue;
            return candidate.IsRetirementCurrent(credential) && current()
                ? document.Owner
                : null;
        }
        // No vault bound to the credential means no owner.
        return null;
    }

    /// <summary>
    /// Compare-and-swap on the pin: the revision moves from previousRevision to revision only if
    /// the stored pin still equals previousRevision; otherwise nothing is written.
    /// </summary>
    internal void ReturnToOffline(
        long previousRevision,
        long revision,
        Func<bool> current)
    {
        Write(old => old?.OfflineRevision == previousRevision
            ? old with { OfflineRevision = revision }
            : old, current);
    }

    internal OfflineAccountDisplay ReadDisplay(long revision)
    {
        Document document = Read();
        return document?.OfflineRevision == revision ? Display(document) : null;
    }

    internal OfflineAccountDisplay ReadSelectedDisplay(
        BridgeAccountContext owner,
        Func<bool> current)
    {
        return ReadSelectedDisplayOwner(owner, current)?.Display;
    }

    /// <summary>
    /// Returns the display together with StorageOwner, the account whose local hangar and personal
    /// profile stores are read; StorageOwner is null when the record holds none.
    /// </summary>
    internal (OfflineAccountDisplay Display, BridgeAccountContext StorageOwner)?
        ReadSelectedDisplayOwner(BridgeAccountContext owner, Func<bool> current)
    {
        // current is checked both before and after the file read, so a selection change during the
        // read yields null instead of another account's data.
        if (!current() || Read() is not { OfflineRevision: null } document ||
            document.Owner != owner || !current())
            return null;
        return (Display(document), document.StorageOwner);
    }

    /// <summary>
    /// Without a StorageOwner no local hangar store is consulted and the result is null.
    /// </summary>
    internal LocalHangarSnapshot ReadSelectedHangar(
        BridgeAccountContext owner,
        Func<bool> current)
    {
        return ReadSelected(owner, current, value =>
            value.StorageOwner is { } storageOwner
                ? new LocalHangarStore(root).Read(storageOwner)
                : null);
    }

    /// <summary>
    /// Combines the locally stored personal profile, which is null without a StorageOwner, with the
    /// sanitized remote profile copy kept in the record.
    /// </summary>
    internal OfflineProfileData ReadSelectedProfile(
        BridgeAccountContext owner,
        Func<bool> current)
    {
        return ReadSelected(owner, current, value =>
            new OfflineProfileData(value.StorageOwner is { } storageOwner
                ? new LocalPersonalProfileStore(root).Read(storageOwner)
                : null,
                value.Profile));
    }

    internal OfflineAchievementDisplay ReadSelectedAchievements(
        BridgeAccountContext owner,
        Func<bool> current)
    {
        return ReadSelected(owner, current, value => value.Achievements);
    }

    /// <summary>
    /// Shared gate for online reads: check current, read the record, require a matching owner and
    /// no offline pin, check current again, run the projection, then check current a last time. The
    /// projection may read other files, which is why the final check follows it.
    /// </summary>
    private T ReadSelected<T>(
        BridgeAccountContext owner,
        Func<bool> current,
        Func<Document, T> read) where T : class
    {
        if (!current()) return null;
        Document document = Read();
        if (document?.Owner != owner || document.OfflineRevision is not null ||
            !current()) return null;
        T value = read(document);
        return current() ? value : null;
    }

    /// <summary>
    /// Offline hangar read: the record must be pinned to revision and have a StorageOwner.
    /// </summary>
    internal LocalHangarSnapshot ReadHangar(long revision)
    {
        Document document = Read();
        return document?.OfflineRevision != revision || document.StorageOwner is not { } owner
            ? null
            : new LocalHangarStore(root).Read(owner);
    }

    /// <summary>
    /// Same gating as ReadHangar, for the local personal profile store.
    /// </summary>
    internal LocalProfileSnapshot ReadProfile(long revision)
    {
        Document document = Read();
        return document?.OfflineRevision != revision || document.StorageOwner is not { } owner
            ? null
            : new LocalPersonalProfileStore(root).Read(owner);
    }

    /// <summary>
    /// Decrypts and validates snapshot.bin. A missing file gives null; corrupt or out-of-range
    /// content throws InvalidDataException, or a JSON or cryptographic exception, to the caller.
    /// </summary>
    private Document Read()
    {
        byte[] clear = ReadProtectedBytes(path, Entropy, Limit);
        if (clear is null)
            return null;

        try
        {
            if (clear.Length > Limit)
                throw new InvalidDataException();
            Document document = JsonSerializer.Deserialize<Document>(clear, Json);
            // The owner needs non-blank environment, authority and subject. CachedAtUtc may be up
            // to five minutes ahead of the local clock, which allows for skew, but no further.
            if (document is not { SchemaVersion: 1, Owner: not null } ||
                string.IsNullOrWhiteSpace(document.Owner.Environment) ||
                string.IsNullOrWhiteSpace(document.Owner.Authority) ||
                string.IsNullOrWhiteSpace(document.Owner.Subject) ||
                string.IsNullOrWhiteSpace(document.DisplayName) ||
                document.DisplayName.Length > OrganizationRows ||
                document.CachedAtUtc > DateTimeOffset.UtcNow.AddMinutes(5))
            {
                throw new InvalidDataException();
            }
            if (document.Achievements is { } offlineAchievements)
            {
                // Cached achievements need a collection and a timestamp after the Unix epoch that
                // is at most five minutes in the future.
                if (offlineAchievements.Collection is null ||
                    offlineAchievements.CachedAtUtc <= DateTimeOffset.UnixEpoch ||
                    offlineAchievements.CachedAtUtc > DateTimeOffset.UtcNow.AddMinutes(5))
                    throw new InvalidDataException();
                offlineAchievements.Collection.Validate();
            }
            document.FenlariaAchievements?.Validate();
            // A stored profile must be a JSON object of at most 1 MiB of text whose editable flag
            // is false, which is the form ObserveProfile writes; a payload with editable true is
            // never accepted from disk.
            if (document.Profile is { } offlineProfile &&
                (offlineProfile.CachedAtUtc <= DateTimeOffset.UnixEpoch ||
                 offlineProfile.CachedAtUtc > DateTimeOffset.UtcNow.AddMinutes(5) ||
                 offlineProfile.Payload.ValueKind != JsonValueKind.Object ||
                 offlineProfile.Payload.GetRawText().Length > 1024 * 1024 ||
                 !offlineProfile.Payload.TryGetProperty("editable", out JsonElement edit) ||
                 edit.ValueKind != JsonValueKind.False))
                throw new InvalidDataException();
            return document;
        }
        finally
        {
            // The plaintext is wiped on every exit path, including validation failures.
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    /// <summary>
    /// Read-modify-write of the owner record under the shared lock file. update receives the
    /// current record, or null if none, and returns its replacement; returning null or an equal
    /// record means no write. The read happens after the lock is taken, so two writers cannot lose
    /// each other's changes.
    /// </summary>
    private void Write(
        Func<Document, Document> update,
        Func<bool> current)
    {
        // The record and its lock file path are both checked for reparse points before any
        // directory is created or file opened.
        Safe(path);
        Safe(path + ".lock");
        if (!current())
            return;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        using FileStream lockStream = WaitForWriteLock(current);
        // WaitForWriteLock returns null once current turns false, so this check also covers the
        // case where no lock was obtained.
        if (!current())
            return;
        Document previous = Read();
        Document document = update(previous);
        // The comparison uses record value equality against the freshly read record, so an update
        // that changes nothing costs no disk write.
        if (document is null || document == previous)
            return;
        PublishProtectedBytes(
            path, JsonSerializer.SerializeToUtf8Bytes(document, Json),
            Entropy, Limit, current);
    }

    /// <summary>
    /// Retries while another handle holds the lock file open. 32 in the low word of HResult is the
    /// Windows sharing-violation code; any other IOException propagates. SpinWait moves from
    /// spinning to yielding as attempts accumulate.
    /// </summary>
    private FileStream WaitForWriteLock(Func<bool> current)
    {
        var spin = new SpinWait();
        while (current())
        {
            try
            {
                // FileShare.None is the lock itself: no other opener can share the handle until
                // the caller disposes it.
                return new FileStream(
                    path + ".lock",
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException exception) when ((exception.HResult & 0xFFFF) == 32)
            {
                spin.SpinOnce();
            }
        }
        return null;
    }

    /// <summary>
    /// Walks from path through every ancestor up to the filesystem root and throws IOException if
    /// any existing entry is a reparse point. Entries that do not exist are skipped, so the check
    /// can run before directories are created.
    /// </summary>
    private static void Safe(string path)
    {
        for (string candidate = path; candidate is not null; candidate = Path.GetDirectoryName(candidate))
        {
            try
            {
                if ((File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException();
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// The friends snapshot and its policy sit beside snapshot.bin under fixed names.
    /// </summary>
    private string FriendsPath => System.IO.Path.Combine(
        System.IO.Path.GetDirectoryName(path)!, "friends-v1.bin");
    private string FriendsPolicyPath => System.IO.Path.Combine(
        System.IO.Path.GetDirectoryName(path)!, "friends-policy-v1.bin");

    /// <summary>
    /// Registers a refresh of the friends list for the selected online owner and returns a lease
    /// that CompleteFriendsRead must finish. While any lease is pending, the policy has
    /// AllowedVersion null, so ReadSelectedFriends shows nothing. With captureDisplay set, the
    /// currently allowed list is captured before it is hidden, but only when no other read is
    /// pending.
    /// </summary>
    internal OfflineFriendsReadLease BeginFriendsRead(
        BridgeAccountContext owner,
        Func<bool> current,
        bool captureDisplay = false)
    {
        // After this check, FriendsWriter opens the same snapshot.bin.lock that Write uses,
        // without Write's retry loop, and holds it until the method returns.
        if (!current()) return null;
        using FileStream _ = FriendsWriter();
        Document document = Read();
        if (document?.Owner != owner ||
            document.OfflineRevision is not null || !current()) return null;
        // An unreadable or invalid policy is treated as absent, which starts a new epoch instead
        // of failing the read.
        FriendsPolicy previous;
        try
        {
            previous = ReadFriendsPolicy();
        }
        catch (Exception exception) when (exception
            is IOException or CryptographicException or JsonException
            or ArgumentException)
        {
            previous = null;
        }
        // A policy written for another owner or storage owner is discarded entirely.
        bool sameOwner = previous?.Owner == owner &&
                         previous.StorageOwner == document.StorageOwner;
        // Pending ids whose named semaphore no longer exists belong to leases that went away
        // without completing, so they are dropped.
        string[] kept = sameOwner
            ? previous.Pending.Where(FriendsReadAlive).ToArray()
            : [];
        // Example: Pending was [A, B] and A's semaphore is gone, so kept is [B] and interrupted is
        // true. The epoch is renewed and the candidate dropped, so B's lease, which holds the old
        // epoch, can no longer publish a snapshot.
        bool interrupted = sameOwner && kept.Length != previous.Pending.Length;
        string stable = sameOwner && !interrupted
            ? previous.CandidateVersion
            : null;
        // With 64 live reads already pending, adding this one would exceed the 64 ids
        // ReadFriendsPolicy accepts.
        if (kept.Length >= 64)
            throw new IOException("Friends display read limit reached.");
        string epoch = sameOwner && !interrupted
            ? previous.Epoch
            : Guid.NewGuid().ToString("N");
        OfflineFriendsDisplay captured = null;
        // Capture happens before the new policy is written, while AllowedVersion may still be set.
        // Failures just leave captured null.
        if (captureDisplay && sameOwner && !interrupted && kept.Length == 0)
        {
            try
            {
                captured = ReadSelectedFriends(owner, current);
            }
            catch (Exception exception) when (exception
                is IOException or CryptographicException or JsonException
                or ArgumentException) { }
        }
        var id = Guid.NewGuid().ToString("N");
        // The named semaphore is the liveness signal: it exists while some handle to it is open,
        // which FriendsReadAlive checks from later calls or other processes. created false means
        // the name was already taken.
        var signal = new Semaphore(0, 1, FriendsReadSignalName(id), out bool created);
        OfflineFriendsReadLease lease = new(
            owner, document.StorageOwner, id, epoch, signal, current, captured);
        try
        {
            if (!created) throw new IOException("Friends display read identity collision.");
            // The new policy hides the display (AllowedVersion null), keeps the stable candidate,
            // appends this id and marks it as the latest read; CompleteFriendsRead publishes a
            // plain Success only from the latest read.
            if (!WriteFriendsPolicy(new FriendsPolicy(
                1, owner, document.StorageOwner, epoch, null,
                stable, [.. kept, id], id), current))
            {
                // If current turned false the policy was not written, so the lease is disposed and
                // nothing is registered.
                lease.Dispose();
                return null;
            }
            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// True while the display captured by BeginFriendsRead may still be shown: the lease is live,
    /// the owner record is unchanged and online, and the policy still has this epoch and lists this
    /// id as pending. A corrupt policy file makes ReadFriendsPolicy throw.
    /// </summary>
    internal bool IsFriendsDisplayCurrent(
        OfflineFriendsReadLease lease,
        Func<bool> current)
    {
        if (!current() || !lease.Current || lease.Display is null) return false;
        Document document = Read();
        FriendsPolicy policy = ReadFriendsPolicy();
        return document?.Owner == lease.Owner &&
               document.StorageOwner == lease.StorageOwner &&
               document.OfflineRevision is null &&
               policy?.Owner == lease.Owner &&
               policy.StorageOwner == lease.StorageOwner &&
               policy.Epoch == lease.Epoch &&
               policy.Pending.Contains(lease.Id) && current() && lease.Current;
    }

    /// <summary>
    /// Removes the lease's id from the pending list and, depending on outcome, publishes the
    /// fetched view as a new friends snapshot or withdraws the cache.
    /// </summary>
    internal void CompleteFriendsRead(
        OfflineFriendsReadLease lease,
        OfflineFriendsReadOutcome outcome,
        FriendsView result,
        Func<bool> current)
    {
        // Only the first completion of a lease gets past Finish; the finally block then disposes
        // the lease, which closes its semaphore.
        if (!lease.Finish()) return;
        try
        {
            // The checks that follow leave the policy untouched when the owner record changed or
            // was pinned offline, or when ClearFriends already dropped this id.
            if (!current()) return;
            using FileStream _ = FriendsWriter();
            Document document = Read();
            if (document?.Owner != lease.Owner ||
                document.StorageOwner != lease.StorageOwner ||
                document.OfflineRevision is not null || !current()) return;
            FriendsPolicy policy = ReadFriendsPolicy();
            if (policy?.Owner != lease.Owner ||
                policy.StorageOwner != lease.StorageOwner ||
                !policy.Pending.Contains(lease.Id)) return;
            string[] kept = [.. policy.Pending.Where(id => id != lease.Id)];
            // A lease that is no longer current is downgraded to Abandoned, which only releases
            // its slot.
            if (!lease.Current) outcome = OfflineFriendsReadOutcome.Abandoned;
            // Abort and Rejected withdraw the cache: a new epoch with no candidate or allowed
            // version, the other pending ids kept but now under a stale epoch, and the friends
            // file deleted once the policy is written.
            if (outcome is OfflineFriendsReadOutcome.Abort
                             or OfflineFriendsReadOutcome.Rejected)
            {
                policy = new FriendsPolicy(1, lease.Owner, lease.StorageOwner,
                    Guid.NewGuid().ToString("N"), null, null, kept, null);
                if (!WriteFriendsPolicy(policy, current)) return;
                Safe(FriendsPath);
                if (File.Exists(FriendsPath)) File.Delete(FriendsPath);
                return;
            }
            var version = policy.CandidateVersion;
            // Success publishes only from the latest read of the current epoch. ConfirmedWrite
            // publishes from any lease of the current epoch and then claims LatestReadId, so a
            // plain Success from the former latest read no longer overwrites it.
            var committed = outcome == OfflineFriendsReadOutcome.ConfirmedWrite;
            if ((outcome == OfflineFriendsReadOutcome.Success ||
                 committed) && policy.Epoch == lease.Epoch &&
                (committed || policy.LatestReadId == lease.Id))
            {
                // Only an unfiltered list view is cached: a search query, any search results or a
                // missing refresh time throws.
                if (result is null || result.Query is not null ||
                    result.Results.Length != 0 ||
                    result.RefreshedAt is not { } refreshedAt)
                    throw new InvalidDataException();
                var snapshot = new FriendsDocument(
                    1, lease.Owner, lease.StorageOwner,
                    Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow,
                    refreshedAt, Rows(result.Friends),
                    Rows(result.Incoming), Rows(result.Outgoing),
                    Rows(result.Blocked));
                ValidateFriends(snapshot);
                // If this publish fails, the method returns with the id still pending. Once the
                // lease is disposed its semaphore disappears, and the next BeginFriendsRead treats
                // that read as interrupted.
                if (!PublishProtectedBytes(
                        FriendsPath,
                        JsonSerializer.SerializeToUtf8Bytes(snapshot, Json),
                        FriendsEntropy, FriendsLimit,
                        () => current() && lease.Current)) return;
                version = snapshot.Version;
                if (committed) policy = policy with { LatestReadId = lease.Id };
            }
            // Example: leases R1 and R2 are pending and R2 is latest. R1 reports Success but is
            // not latest, so Pending becomes [R2] and AllowedVersion stays null. R2 then writes
            // version V; with Pending empty, AllowedVersion becomes V and the list is visible.
            WriteFriendsPolicy(policy with
            {
                Pending = kept,
                CandidateVersion = version,
                AllowedVersion = kept.Length == 0 ? version : null
            }, current);
        }
        finally
        {
            lease.Dispose();
        }

        // Converts live rows to the stored shape, keeping only callsign, game id, relationship and
        // update time.
        FriendDisplayRow[] Rows(FriendView[] source) => source.Select(row =>
            new FriendDisplayRow(row.Callsign, row.GameId, row.Relationship,
                row.UpdatedAt)).ToArray();
    }

    /// <summary>
    /// Returns the cached list only when the policy allows a version, the decrypted snapshot is
    /// that version for the same owner and storage owner, and a second read of record and policy
    /// shows nothing changed and no read pending; otherwise null.
    /// </summary>
    internal OfflineFriendsDisplay ReadSelectedFriends(
        BridgeAccountContext owner,
        Func<bool> current)
    {
        if (!current()) return null;
        Document document = Read();
        if (document?.Owner != owner || document.OfflineRevision is not null)
            return null;
        FriendsPolicy policy = ReadFriendsPolicy();
        if (policy?.Owner != owner ||
            policy.StorageOwner != document.StorageOwner ||
            policy.AllowedVersion is null) return null;
        byte[] clear = ReadProtectedBytes(FriendsPath, FriendsEntropy, FriendsLimit);
        if (clear is null) return null;
        FriendsDocument data;
        try { data = JsonSerializer.Deserialize<FriendsDocument>(clear, Json)
                       ?? throw new InvalidDataException(); }
        finally { CryptographicOperations.ZeroMemory(clear); }
        ValidateFriends(data);
        // The re-read catches a refresh or clear that committed between the first policy read and
        // the file read.
        Document afterDocument = Read();
        FriendsPolicy afterPolicy = ReadFriendsPolicy();
        if (data.Owner != owner || data.StorageOwner != document.StorageOwner ||
            data.Version != policy.AllowedVersion ||
            afterDocument?.Owner != owner ||
            afterDocument.StorageOwner != document.StorageOwner ||
            afterDocument.OfflineRevision is not null || afterPolicy?.Owner != owner ||
            afterPolicy.StorageOwner != policy.StorageOwner ||
            afterPolicy.Epoch != policy.Epoch ||
            afterPolicy.AllowedVersion != policy.AllowedVersion ||
            afterPolicy.Pending.Length != 0 || !current()) return null;

        // The rebuilt view has no query and no search results. The version and epoch returned let
        // IsSelectedFriendsVersionCurrent later confirm that it is still the allowed snapshot.
        return new OfflineFriendsDisplay(new FriendsView(null,
            data.RefreshedAt, Rows(data.Friends), Rows(data.Incoming),
            Rows(data.Outgoing), Rows(data.Blocked), []), data.CachedAtUtc,
            data.Version, data.StorageOwner, policy.Epoch);

        // The FriendView field that FriendDisplayRow does not store comes back as null.
        FriendView[] Rows(FriendDisplayRow[] rows) => rows.Select(row =>
            new FriendView(row.Callsign, row.GameId, row.Relationship,
                null, row.UpdatedAt)).ToArray();
    }

    /// <summary>
    /// Every field must still match and no refresh may be pending; a new epoch from Abort, Rejected
    /// or ClearFriends makes this false.
    /// </summary>
    internal bool IsSelectedFriendsVersionCurrent(
        BridgeAccountContext owner,
        BridgeAccountContext storageOwner,
        string version,
        string epoch,
        Func<bool> current)
    {
        if (!current()) return false;
        Document document = Read();
        FriendsPolicy policy = ReadFriendsPolicy();
        return document?.Owner == owner && document.StorageOwner == storageOwner &&
               document.OfflineRevision is null &&
               policy?.Owner == owner &&
               policy.StorageOwner == storageOwner &&
               policy.Epoch == epoch && policy.AllowedVersion == version &&
               policy.Pending.Length == 0 && current();
    }

    /// <summary>
    /// Drops the cached friends list for owner. A new empty policy with a fresh epoch orphans any
    /// pending leases, since their ids are gone and CompleteFriendsRead then does nothing. The
    /// snapshot file is deleted afterwards, unless current turns false in between.
    /// </summary>
    internal void ClearFriends(BridgeAccountContext owner, Func<bool> current)
    {
        if (!current()) return;
        using FileStream _ = FriendsWriter();
        Document document = Read();
        if (document?.Owner != owner || !current()) return;
        FriendsPolicy policy = new(1, owner, document.StorageOwner,
            Guid.NewGuid().ToString("N"), null, null, [], null);
        if (!WriteFriendsPolicy(policy, current)) return;
        Safe(FriendsPath);
        if (current() && File.Exists(FriendsPath)) File.Delete(FriendsPath);
    }

    /// <summary>
    /// Checks all four paths, creates the directory and opens the shared snapshot.bin.lock
    /// exclusively; while another handle holds it, the FileStream constructor throws IOException
    /// instead of waiting.
    /// </summary>
    private FileStream FriendsWriter()
    {
        Safe(path);
        Safe(path + ".lock");
        Safe(FriendsPath);
        Safe(FriendsPolicyPath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        return new FileStream(path + ".lock", FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// The policy file is capped at 16 KiB. Ids and versions must be GUIDs in 32-digit N form, with
    /// at most 64 distinct pending ids, and an allowed version may exist only with no pending reads
    /// and must equal the candidate.
    /// </summary>
    private FriendsPolicy ReadFriendsPolicy()
    {
        byte[] clear = ReadProtectedBytes(FriendsPolicyPath, FriendsPolicyEntropy, 16 * 1024);
        if (clear is null) return null;
        try
        {
            FriendsPolicy policy = JsonSerializer.Deserialize<FriendsPolicy>(clear, Json)
                                ?? throw new InvalidDataException();
            if (policy.SchemaVersion != 1 ||
                !Guid.TryParseExact(policy.Epoch, "N", out _) ||
                policy.Pending is null || policy.Pending.Length > 64 ||
                policy.Pending.Distinct(StringComparer.Ordinal).Count() != policy.Pending.Length ||
                policy.Pending.Any(id => !Guid.TryParseExact(id, "N", out _)) ||
                policy.AllowedVersion is not null && (
                    !Guid.TryParseExact(policy.AllowedVersion, "N", out _) ||
                    policy.Pending.Length != 0 ||
                    policy.CandidateVersion != policy.AllowedVersion) ||
                policy.CandidateVersion is not null &&
                    !Guid.TryParseExact(policy.CandidateVersion, "N", out _) ||
                policy.LatestReadId is not null &&
                    !Guid.TryParseExact(policy.LatestReadId, "N", out _))
            {
                throw new InvalidDataException();
            }
            return policy;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    private bool WriteFriendsPolicy(FriendsPolicy policy, Func<bool> current) =>
        PublishProtectedBytes(FriendsPolicyPath,
            JsonSerializer.SerializeToUtf8Bytes(policy, Json),
            FriendsPolicyEntropy, 16 * 1024, current);

    /// <summary>
    /// The Local\ prefix places the semaphore in the session namespace. The middle part is the
    /// first 24 hex digits of SHA-256 over the upper-cased store path, so stores in different
    /// directories do not see each other's leases, and case variants of one path share names.
    /// </summary>
    private string FriendsReadSignalName(string id) =>
        "Local\\GarreRa.FriendsDisplay." +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            path.ToUpperInvariant())))[..24] + "." + id;

    /// <summary>
    /// An id is alive while its semaphore can be opened, and a malformed id is treated as dead. The
    /// opened handle is released at once, so the probe does not itself keep the read alive.
    /// </summary>
    private bool FriendsReadAlive(string id)
    {
        if (!Guid.TryParseExact(id, "N", out _)) return false;
        try
        {
            if (Semaphore.TryOpenExisting(FriendsReadSignalName(id), out Semaphore lease))
            {
                lease.Dispose();
                return true;
            }
        }
        catch (WaitHandleCannotBeOpenedException) { }
        return false;
    }

    /// <summary>
    /// Each list holds at most 2000 rows, each with a callsign and game id of at most 512
    /// characters and no control characters. A row's relationship must match its list or be
    /// unknown.
    /// </summary>
    private static void ValidateFriends(FriendsDocument data)
    {
        if (data.SchemaVersion != 1 ||
            !Guid.TryParseExact(data.Version, "N", out _) ||
            data.CachedAtUtc <= DateTimeOffset.UnixEpoch ||
            data.CachedAtUtc > DateTimeOffset.UtcNow.AddMinutes(5) ||
            data.Friends is null || data.Incoming is null || data.Outgoing is null ||
            data.Blocked is null)
        {
            throw new InvalidDataException();
        }

        foreach ((FriendDisplayRow[] rows, string relation) in new[]
        {
            (data.Friends, "friend"), (data.Incoming, "incoming"),
            (data.Outgoing, "outgoing"), (data.Blocked, "blocked")
        })
        {
            if (rows.Length > 2000 || rows.Any(row => row is null ||
                row.Callsign is null || row.GameId is null ||
                row.Callsign.Length > 512 || row.GameId.Length > 512 ||
                row.Callsign.Any(char.IsControl) || row.GameId.Any(char.IsControl) ||
                row.Relationship != relation && row.Relationship != "unknown"))
            {
                throw new InvalidDataException();
            }
        }
    }

    /// <summary>
    /// Removes every cached organization logo while keeping names and rows, and returns how many
    /// rows lost a logo. It takes no owner or current predicate: every publish here uses a
    /// predicate that is always true, and failures throw IOException.
    /// </summary>
    internal int ClearOrganizationImages()
    {
        Safe(OrganizationsPath);
        Safe(OrganizationsPolicyPath);
        // A file where the directory should be, or a directory where either organization file
        // should be, is refused outright.
        if (File.Exists(Path.GetDirectoryName(path)) ||
            Directory.Exists(OrganizationsPath) ||
            Directory.Exists(OrganizationsPolicyPath))
        {
            throw new IOException("Organization image cache has an invalid path shape.");
        }
        if (!File.Exists(OrganizationsPath) &&
            !File.Exists(OrganizationsPolicyPath)) return 0;
        using FileStream _ = OrganizationWriter();
        OrganizationsDocument document = ReadOrganizations();
        OrganizationReadPolicy previousPolicy = ReadOrganizationPolicy();
        if (document is null && previousPolicy is null) return 0;
        // Retire every read that may have opened an old cache before its bytes disappear.
        OrganizationReadPolicy policy = previousPolicy ?? new OrganizationReadPolicy(
            1,
            document.Owner,
            Guid.NewGuid().ToString("N"),
            document.Version,
            document.Version,
            []);
        // A new ImageEpoch is published first: ObserveOrganizationLogo with an image read token,
        // and ObserveOrganizations with a lease, compare their ImageEpoch to this one and stop
        // writing logos once it differs.
        policy = policy with { ImageEpoch = Guid.NewGuid().ToString("N") };
        if (!PublishOrganizationPolicy(
            policy, () => true))
            throw new IOException("Organization image fence was not published.");
        // With no document, or no logos in it, nothing else changes after the fence.
        int removed = document?.Items.Count(row => row.LogoImageData is not null) ?? 0;
        if (removed == 0) return 0;
        // MetadataVersion keeps the version the rows were paged under, so a cursor taken before
        // the clear still accepts its next page.
        OrganizationsDocument next = document with
        {
            Version = Guid.NewGuid().ToString("N"),
            MetadataVersion = document.MetadataVersion ?? document.Version,
            Items = document.Items.Select(row => row with
            {
                LogoImageData = null,
                LogoCachedAtUtc = null
            }).ToArray()
        };
        if (!PublishProtectedBytes(
            OrganizationsPath,
            JsonSerializer.SerializeToUtf8Bytes(next, Json),
            OrganizationsEntropy,
            OrganizationLimit,
            () => true))
            throw new IOException("Organization images were not cleared.");
        // The in-memory copy is dropped at once, rather than waiting for the stamp check to notice
        // the replaced file.
        lock (_organizationsGate)
        {
            _organizationsMemory = null;
            _organizationsStamp = null;
        }
        // Allowed and candidate versions that pointed at the old document move to the new one; any
        // other value, or a policy of another owner, is left as it was.
        OrganizationReadPolicy nextPolicy = policy with
        {
            AllowedVersion = policy.Owner == next.Owner
                ? policy.AllowedVersion == document.Version
                    ? next.Version
                    : policy.AllowedVersion
                : policy.AllowedVersion,
            CandidateVersion = policy.Owner == next.Owner
                ? policy.CandidateVersion == document.Version
                    ? next.Version
                    : policy.CandidateVersion
                : policy.CandidateVersion
        };
        if (!PublishOrganizationPolicy(nextPolicy, () => true))
            throw new IOException("Organization image version was not published.");
        return removed;
    }

    /// <summary>
    /// Returns a token carrying the current ImageEpoch for the online owner, creating the epoch if
    /// the policy has none. After a later ClearOrganizationImages or ClearOrganizations changes the
    /// epoch, ObserveOrganizationLogo ignores writes that carry the old token.
    /// </summary>
    internal OfflineOrganizationImageRead CaptureOrganizationImageRead(
        BridgeAccountContext owner,
        Func<bool> current)
    {
        if (!OnlineOrganizationOwner(owner, current)) return null;
        OrganizationReadPolicy policy = ReadOrganizationPolicy();
        if (policy is not null && policy.Owner != owner) return null;
        // The epoch is checked once without the lock and again under it, so the common case takes
        // no lock and two callers cannot both create an epoch.
        if (policy?.ImageEpoch is null)
        {
            using FileStream _ = OrganizationWriter();
            if (!OnlineOrganizationOwner(owner, current)) return null;
            policy = ReadOrganizationPolicy();
            if (policy is not null && policy.Owner != owner) return null;
            if (policy?.ImageEpoch is null)
            {
                // A policy created here treats the on-disk document as both allowed and candidate
                // when it belongs to owner, and as neither otherwise.
                OrganizationsDocument document = ReadOrganizations();
                string stable = document?.Owner == owner ? document.Version : null;
                policy = (policy ?? new OrganizationReadPolicy(
                    1, owner, Guid.NewGuid().ToString("N"), stable, stable, []))
                    with
                    {
                        ImageEpoch = Guid.NewGuid().ToString("N")
                    };
                if (!PublishOrganizationPolicy(policy, current)) return null;
            }
        }
        return current()
            ? new OfflineOrganizationImageRead(owner, policy?.ImageEpoch)
            : null;
    }

    private string OrganizationsPolicyPath => Path.Combine(
        Path.GetDirectoryName(path)!, "organizations-policy.bin");

    /// <summary>
    /// Starts a paged refresh of the organization list. The returned lease lets
    /// ObserveOrganizations write pages and must be finished by CompleteOrganizationRead. As in the
    /// friends flow, the display is hidden (AllowedVersion null) for the duration, and pending ids
    /// whose semaphores are gone are dropped.
    /// </summary>
    internal OfflineOrganizationReadLease BeginOrganizationRead(
        BridgeAccountContext owner,
        Func<bool> current)
    {
        if (!current()) return null;
        using FileStream _ = OrganizationWriter();
        if (!OnlineOrganizationOwner(owner, current)) return null;
        OrganizationReadPolicy previous;
        OrganizationsDocument stableDocument;
        // An unreadable policy or document is treated as absent.
        try
        {
            previous = ReadOrganizationPolicy();
            stableDocument = ReadOrganizations();
        }
        catch (Exception exception) when (exception is IOException or JsonException
            or CryptographicException or InvalidOperationException or ArgumentException)
        {
            previous = null;
            stableDocument = null;
        }
        bool sameOwner = previous?.Owner == owner;
        string[] kept = sameOwner
            ? previous.Pending.Where(OrganizationReadIsAlive).ToArray()
            : [];
        bool interrupted = sameOwner && kept.Length != previous.Pending.Length;
        // Without a policy, the on-disk document becomes the candidate if it is this owner's.
        // Otherwise the previous candidate carries over only for the same owner with no
        // interrupted reads.
        string stable = previous is null
            ? stableDocument?.Owner == owner ? stableDocument.Version : null
            : sameOwner && !interrupted ? previous.CandidateVersion : null;
        // The candidate must also be the version actually on disk, because ObserveOrganizations
        // with a lease builds only on the document whose version equals the candidate.
        if (stableDocument?.Owner != owner || stable != stableDocument.Version)
            stable = null;
        if (kept.Length >= 64)
            throw new IOException("Organization display read limit reached.");
        string epoch = sameOwner && !interrupted
            ? previous.Epoch
            : Guid.NewGuid().ToString("N");
        var id = Guid.NewGuid().ToString("N");
        var signal = new Semaphore(
            0, 1, OrganizationReadSignalName(id), out bool created);
        // The image epoch carries over from read to read, so an earlier ClearOrganizationImages
        // fence stays in force.
        string imageEpoch = previous?.ImageEpoch ?? Guid.NewGuid().ToString("N");
        OfflineOrganizationReadLease lease = new(owner, id, epoch, signal, imageEpoch);
        try
        {
            if (!created) throw new IOException("Organization display read identity collision.");
            // Positional fields: epoch, allowed version null, candidate stable, pending with this
            // id appended, latest read set to this id, then the image epoch.
            var policy = new OrganizationReadPolicy(
                1, owner, epoch, null, stable, [.. kept, id], id, imageEpoch);
            if (PublishOrganizationPolicy(policy, current)) return lease;
            lease.Dispose();
            return null;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Ends an organization read. withdraw discards the organization cache: new epoch, no versions,
    /// file deleted, memory and cursor reset. Otherwise the id is removed, and the candidate
    /// becomes allowed once no read is pending and the candidate is still the version on disk.
    /// </summary>
    internal void CompleteOrganizationRead(
        OfflineOrganizationReadLease lease,
        bool withdraw,
        Func<bool> current)
    {
        // Only the first completion of a lease proceeds; the finally block disposes it, which
        // closes its semaphore.
        if (!lease.TryComplete()) return;
        try
        {
        using FileStream _ = OrganizationWriter();
        var policy = ReadOrganizationPolicy();
        if (!current() || Read()?.Owner != lease.Owner ||
            policy?.Owner != lease.Owner ||
            !policy.Pending.Contains(lease.Id)) return;
        string[] kept = [.. policy.Pending.Where(id => id != lease.Id)];
        if (withdraw)
        {
            policy = new OrganizationReadPolicy(
                1, lease.Owner, Guid.NewGuid().ToString("N"),
                null, null, kept, null, policy.ImageEpoch);
            lock (_organizationsGate)
            {
                _organizationCursor = null;
                _organizationsMemory = null;
                _organizationsStamp = null;
            }
        }
        else
        {
            var version = policy.CandidateVersion;
            OrganizationsDocument document = ReadOrganizations();
            // Example: R1 and R2 are pending with candidate V on disk. When R1 completes, kept is
            // [R2], so allowed stays null. When R2 completes, kept is empty and V still matches
            // organizations.bin, so V becomes allowed and visible.
            string allowed = kept.Length == 0 && document?.Owner == lease.Owner &&
                             version == document.Version ? version : null;
            policy = policy with
            {
                Pending = kept,
                AllowedVersion = allowed
            };
        }
        if (!PublishOrganizationPolicy(policy, current)) return;
        // The file is removed only after the withdrawing policy has been published.
        if (withdraw)
        {
            Safe(OrganizationsPath);
            if (File.Exists(OrganizationsPath)) File.Delete(OrganizationsPath);
        }
        }
        finally
        {
            lease.Dispose();
        }
    }

    /// <summary>
    /// A lease may write pages only while a read is in progress (no allowed version), its epoch is
    /// current, it is the latest read started and its id is still pending. An older overlapping
    /// lease therefore loses write access as soon as a newer read begins.
    /// </summary>
    private bool OwnsOrganizationRead(OfflineOrganizationReadLease lease) =>
        lease.IsActive && ReadOrganizationPolicy() is {
            AllowedVersion: null
        } policy && policy.Owner == lease.Owner &&
        policy.Epoch == lease.Epoch && policy.LatestReadId == lease.Id &&
        policy.Pending.Contains(lease.Id);

    /// <summary>
    /// Same scheme as FriendsReadSignalName, but with a different prefix and the first 32 hex
    /// digits of the hashed full path.
    /// </summary>
    private string OrganizationReadSignalName(string id) =>
        "Local\\GarreRa.OrganizationRead." +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Path.GetFullPath(path).ToUpperInvariant())))[..32] + "." + id;

    /// <summary>
    /// The read is alive while its semaphore exists; OpenExisting throws
    /// WaitHandleCannotBeOpenedException once no handle to it remains open.
    /// </summary>
    private bool OrganizationReadIsAlive(string id)
    {
        try
        {
            using var _ = Semaphore.OpenExisting(OrganizationReadSignalName(id));
            return true;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Without a lease, a document may be shown or extended only if it exists and either there is
    /// no policy yet, or the policy is this owner's, has no pending read and allows exactly this
    /// version.
    /// </summary>
    private static bool OrganizationPolicyAllows(
        OrganizationReadPolicy policy,
        OrganizationsDocument document) => document is not null &&
        (policy is null || policy.Owner == document.Owner &&
         policy.Pending.Length == 0 &&
         policy.AllowedVersion == document.Version);

    /// <summary>
    /// Parses to a JsonDocument first, with depth 8, so duplicate property names are rejected
    /// before deserializing. Owner fields are limited to 256, 2048 and 4096 characters with no
    /// control characters; ids are N-form GUIDs; an allowed version requires no pending reads and
    /// must equal the candidate.
    /// </summary>
    private OrganizationReadPolicy ReadOrganizationPolicy()
    {
        byte[] clear = ReadProtectedBytes(
            OrganizationsPolicyPath, OrganizationsPolicyEntropy, 16 * 1024);
        if (clear is null) return null;
        try
        {
            using JsonDocument parsed = JsonDocument.Parse(clear, new JsonDocumentOptions
            {
                MaxDepth = 8
            });
            UniqueOrganizationProperties(parsed.RootElement);
            OrganizationReadPolicy policy = JsonSerializer.Deserialize<OrganizationReadPolicy>(
                parsed.RootElement, Json) ?? throw new InvalidDataException();
            if (policy.SchemaVersion != 1 ||
                policy.Owner is null ||
                !DisplayText(policy.Owner.Environment, OrganizationRows) ||
                !DisplayText(policy.Owner.Authority, 2048) ||
                !DisplayText(policy.Owner.Subject, 4096) ||
                !Guid.TryParseExact(policy.Epoch, "N", out _) ||
                policy.Pending is null || policy.Pending.Length > 64 ||
                policy.Pending.Distinct(StringComparer.Ordinal).Count() != policy.Pending.Length ||
                policy.Pending.Any(id => !Guid.TryParseExact(id, "N", out _)) ||
                policy.LatestReadId is not null &&
                    !Guid.TryParseExact(policy.LatestReadId, "N", out _) ||
                policy.ImageEpoch is not null &&
                    !Guid.TryParseExact(policy.ImageEpoch, "N", out _) ||
                policy.AllowedVersion is not null && (
                    !Guid.TryParseExact(policy.AllowedVersion, "N", out _) ||
                    policy.Pending.Length != 0 ||
                    policy.AllowedVersion != policy.CandidateVersion) ||
                policy.CandidateVersion is not null &&
                    !Guid.TryParseExact(policy.CandidateVersion, "N", out _))
            {
                throw new InvalidDataException();
            }
            return policy;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    private bool PublishOrganizationPolicy(
        OrganizationReadPolicy policy,
        Func<bool> current) =>
        PublishProtectedBytes(
            OrganizationsPolicyPath,
            JsonSerializer.SerializeToUtf8Bytes(policy, Json),
            OrganizationsPolicyEntropy,
            16 * 1024,
            current);

    private string OrganizationsPath => Path.Combine(Path.GetDirectoryName(path)!, "organizations.bin");

    /// <summary>
    /// Row id: lowercase hex SHA-256 of a JSON array of the owner's three identity fields and the
    /// upper-cased code. Ids are therefore 64 characters, differ per owner, and codes differing
    /// only in case share one id.
    /// </summary>
    internal static string OrganizationDisplayId(BridgeAccountContext owner, string code) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            new[] { owner.Environment, owner.Authority, owner.Subject, code.ToUpperInvariant() })))
            .ToLowerInvariant();

    /// <summary>
    /// Stores one page of observed organizations. A null after starts a new list; a non-null after
    /// continues the previous page and must match the cursor it left (owner, generation, its next
    /// token and document version). Without a lease, writes are allowed only over a document the
    /// policy allows; with a lease, only the latest read may write, and only over its candidate
    /// version.
    /// </summary>
    internal void ObserveOrganizations(
        BridgeAccountContext owner,
        long generation,
        string after,
        string next,
        IReadOnlyList<OfflineOrganizationObservation> observed,
        Func<bool> current,
        OfflineOrganizationReadLease lease = null)
    {
        if (!current()) return;
        using FileStream _ = OrganizationWriter();
        if (!OnlineOrganizationOwner(owner, current)) return;
        if (lease is not null && !OwnsOrganizationRead(lease)) return;
        // When a lease's ImageEpoch predates a logo clear, the rows of this page are stored
        // without logos, deferred ones included.
        bool writeImages = lease is null ||
            lease.ImageEpoch == ReadOrganizationPolicy()?.ImageEpoch;
        OrganizationsDocument document;
        try { document = ReadOrganizations(); }
        catch (Exception exception) when (exception is IOException
            or JsonException or CryptographicException or InvalidOperationException or ArgumentException)
        {
            document = null;
        }
        // A document the caller may not build on is treated as absent: a first page then starts
        // fresh, and a continuation page is dropped by the cursor check below.
        if (document is not null &&
            (lease is null
                ? !OrganizationPolicyAllows(ReadOrganizationPolicy(), document)
                : document.Version != ReadOrganizationPolicy()?.CandidateVersion))
        {
            document = null;
        }
        OrganizationCursor cursor;
        lock (_organizationsGate) cursor = _organizationCursor;
        // The cursor matches either by exact version or by MetadataVersion, which survives the
        // logo-only rewrites made by ObserveOrganizationLogo and ClearOrganizationImages.
        if (after is not null && (
            document?.Owner != owner ||
            cursor?.Owner != owner ||
            cursor.Generation != generation ||
            cursor.Next != after ||
            (cursor.Version != document.Version &&
             cursor.MetadataVersion != (document.MetadataVersion ?? document.Version))))
        {
            return;
        }
        // Continuation pages append to the stored rows; room is what remains of the 256-row cap.
        var rows = after is null ? new List<OfflineOrganizationRow>() : document.Items.ToList();
        var room = OrganizationRows - rows.Count;
        // Example: a first page of 300 observations stores 256 and sets truncated, so the document
        // is marked incomplete even when next is null. Later pages on this cursor find no room and
        // stay truncated.
        bool truncated = observed.Count > room || after is not null && cursor.Truncated;
        var identities = rows.Select(row => row.Id).ToHashSet(StringComparer.Ordinal);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        foreach (var observation in observed.Take(room))
        {
            // An invalid code or name, or a code repeated anywhere in the list, rejects the whole
            // page with InvalidDataException before anything is written.
            if (!DisplayText(observation.Code, OrganizationRows) ||
                !DisplayText(observation.Name, 512))
            {
                throw new InvalidDataException();
            }
            var id = OrganizationDisplayId(owner, observation.Code);
            if (!identities.Add(id)) throw new InvalidDataException();
            string avatar = writeImages
                ? RoomAvatarProjection.Normalize(observation.LogoImageData, 512 * 1024)
                : null;
            // Existing logos are looked up only when images may be written.
            var existing = writeImages && document?.Owner == owner
                ? document.Items.FirstOrDefault(row => row.Id == id)
                : null;
            // A normalized logo is stored with this page's time. If none was sent and the
            // observation marks the logo as deferred, the earlier logo and its time are kept;
            // otherwise the row has no logo.
            rows.Add(new OfflineOrganizationRow(
                id,
                observation.Name,
                avatar ?? (observation.LogoDeferred ? existing?.LogoImageData : null),
                avatar is null
                    ? observation.LogoDeferred ? existing?.LogoCachedAtUtc : null
                    : now));
        }
        bool complete = next is null && !truncated;
        TrimOrganizationImages(rows);
        // Every page gets a new version. MetadataVersion is left unset, so the cursor below
        // records the new version for both fields.
        var updated = new OrganizationsDocument(
            1,
            owner,
            Guid.NewGuid().ToString("N"),
            now,
            complete,
            rows.ToArray());
        // The publish predicate re-checks the owner record, so a sign-out or offline pin between
        // steps cancels the write.
        if (!PublishOrganizations(
            updated,
            () => OnlineOrganizationOwner(owner, current),
            lease)) return;
        // The cursor is recorded only after a successful publish, so a failed page cannot be
        // continued.
        lock (_organizationsGate)
        {
            _organizationCursor = new OrganizationCursor(
                owner, generation, next, updated.Version, truncated,
                updated.MetadataVersion ?? updated.Version);
        }
    }

    /// <summary>
    /// Sets or clears one row's logo in the allowed document. Nothing happens when the row is
    /// unknown, the image fails normalization, the logo is unchanged, the token is from an old
    /// image epoch, or a read is pending, since PublishOrganizations refuses without a lease in
    /// that case.
    /// </summary>
    internal void ObserveOrganizationLogo(
        BridgeAccountContext owner,
        string code,
        string image,
        Func<bool> current,
        OfflineOrganizationImageRead imageRead = null)
    {
        if (!current()) return;
        using FileStream _ = OrganizationWriter();
        if (!OnlineOrganizationOwner(owner, current)) return;
        if (imageRead is not null &&
            (imageRead.Owner != owner || imageRead.Epoch != ReadOrganizationPolicy()?.ImageEpoch))
            return;
        OrganizationsDocument document = ReadOrganizations();
        if (document?.Owner != owner ||
            !OrganizationPolicyAllows(ReadOrganizationPolicy(), document)) return;
        var id = OrganizationDisplayId(owner, code);
        int index = Array.FindIndex(document.Items, row => row.Id == id);
        if (index < 0) return;
        // A null image clears the logo; a non-null image that does not normalize is ignored rather
        // than clearing it.
        string normalized = RoomAvatarProjection.Normalize(image, 512 * 1024);
        if (image is not null && normalized is null) return;
        if (document.Items[index].LogoImageData == normalized) return;
        var rows = document.Items.ToList();
        rows[index] = rows[index] with
        {
            LogoImageData = normalized,
            LogoCachedAtUtc = normalized is null ? null : DateTimeOffset.UtcNow
        };
        TrimOrganizationImages(rows);
        // MetadataVersion keeps the pre-logo version, so the paging cursor still matches this
        // document.
        var next = document with
        {
            Version = Guid.NewGuid().ToString("N"),
            Items = rows.ToArray(),
            MetadataVersion = document.MetadataVersion ?? document.Version
        };
        if (!PublishOrganizations(
            next, () => OnlineOrganizationOwner(owner, current)))
            return;
        // A cursor that pointed at the replaced version follows it to the new one.
        lock (_organizationsGate)
        {
            var cursor = _organizationCursor;
            if (cursor?.Owner == owner && cursor.Version == document.Version)
                _organizationCursor = cursor with { Version = next.Version };
        }
    }

    /// <summary>
    /// Both readers delegate to ReadScopedOrganizations, this one by offline revision and the next
    /// by selected owner.
    /// </summary>
    internal OfflineOrganizationDirectory ReadOfflineOrganizations(
        long revision,
        Func<bool> current) =>
        ReadScopedOrganizations(null, revision, current);

    internal OfflineOrganizationDirectory ReadSelectedOrganizations(
        BridgeAccountContext owner,
        Func<bool> current) =>
        ReadScopedOrganizations(owner, null, current);

    /// <summary>
    /// Deletes the organization cache for owner; both the owner record and organizations.bin must
    /// belong to owner. The new policy has a fresh epoch and a fresh image epoch, so pending leases
    /// and captured image tokens stop working before the file is deleted and memory reset.
    /// </summary>
    internal void ClearOrganizations(BridgeAccountContext owner, Func<bool> current)
    {
        if (!current()) return;
        using FileStream _ = OrganizationWriter();
        if (Read()?.Owner != owner || ReadOrganizations()?.Owner != owner || !current())
            return;
        OrganizationReadPolicy policy = new(
            1, owner, Guid.NewGuid().ToString("N"), null, null, [],
            null, Guid.NewGuid().ToString("N"));
        if (!PublishOrganizationPolicy(policy, current))
            return;
        Safe(OrganizationsPath);
        if (File.Exists(OrganizationsPath)) File.Delete(OrganizationsPath);
        lock (_organizationsGate)
        {
            _organizationsMemory = null;
            _organizationsStamp = null;
            _organizationCursor = null;
        }
    }

    /// <summary>
    /// Online-owner test, also used as the publish predicate for organization writes.
    /// </summary>
    private bool OnlineOrganizationOwner(BridgeAccountContext owner, Func<bool> current)
    {
        return current() && Read() is { OfflineRevision: null } document &&
               document.Owner == owner && current();
    }

    /// <summary>
    /// Opens the same lock file as Write and FriendsWriter, so updates to the owner record, friends
    /// and organizations are serialized with each other.
    /// </summary>
    private FileStream OrganizationWriter()
    {
        Safe(path);
        Safe(path + ".lock");
        Safe(OrganizationsPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return new FileStream(
            path + ".lock", FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Writes organizations.bin and then the policy. Without a lease it refuses while any read is
    /// pending, and it installs a fresh epoch that allows the new version at once. With a lease it
    /// only advances the candidate, leaving the new version hidden until CompleteOrganizationRead.
    /// </summary>
    private bool PublishOrganizations(
        OrganizationsDocument document,
        Func<bool> current,
        OfflineOrganizationReadLease lease = null)
    {
        OrganizationReadPolicy policy = ReadOrganizationPolicy();
        if (lease is null && policy?.Pending is { Length: > 0 }) return false;
        bool published = PublishProtectedBytes(
            OrganizationsPath,
            JsonSerializer.SerializeToUtf8Bytes(document, Json),
            OrganizationsEntropy,
            OrganizationLimit,
            current);
        // Memory is reset whether or not the publish went through, so the next read reloads from
        // disk.
        lock (_organizationsGate)
        {
            _organizationsMemory = null;
            _organizationsStamp = null;
        }
        if (!published) return false;
        if (lease is not null)
        {
            OrganizationReadPolicy latest = ReadOrganizationPolicy();
            return PublishOrganizationPolicy(latest with
            {
                CandidateVersion = document.Version
            }, current);
        }
        return PublishOrganizationPolicy(new OrganizationReadPolicy(
            1, document.Owner, Guid.NewGuid().ToString("N"),
            document.Version, document.Version, [], null, policy?.ImageEpoch), current);
    }

    /// <summary>
    /// Returns the validated document, served from memory while the file's size and last write time
    /// match the stamp taken when it was cached. The stamp is taken again after parsing; if it
    /// changed, an IOException is thrown instead of caching a document the stamp no longer
    /// describes.
    /// </summary>
    private OrganizationsDocument ReadOrganizations()
    {
        Safe(OrganizationsPath);
        var before = OrganizationStamp();
        if (before is null)
        {
            lock (_organizationsGate)
            {
                _organizationsMemory = null;
                _organizationsStamp = null;
            }
            return null;
        }
        lock (_organizationsGate)
        {
            if (_organizationsStamp == before && _organizationsMemory is not null)
                return _organizationsMemory;
        }
        byte[] clear = ReadProtectedBytes(OrganizationsPath, OrganizationsEntropy, OrganizationLimit);
        if (clear is null) return null;
        try
        {
            using JsonDocument shape = JsonDocument.Parse(clear, new JsonDocumentOptions
            {
                MaxDepth = 16
            });
            UniqueOrganizationProperties(shape.RootElement);
            OrganizationsDocument document = JsonSerializer.Deserialize<OrganizationsDocument>(
                shape.RootElement, Json) ?? throw new InvalidDataException();
            if (document.SchemaVersion != 1 ||
                document.Owner is null ||
                !DisplayText(document.Owner.Environment, OrganizationRows) ||
                !DisplayText(document.Owner.Authority, 2048) ||
                !DisplayText(document.Owner.Subject, 4096) ||
                !Guid.TryParseExact(document.Version, "N", out _) ||
                document.MetadataVersion is not null &&
                    !Guid.TryParseExact(document.MetadataVersion, "N", out _) ||
                !OrganizationTime(document.CachedAtUtc) ||
                document.Items is null || document.Items.Length > OrganizationRows)
            {
                throw new InvalidDataException();
            }
            var ids = new HashSet<string>(StringComparer.Ordinal);
            long logoChars = 0;
            foreach (var row in document.Items)
            {
                // Row ids must be 64 lowercase hex characters and unique, and names at most 512
                // characters.
                if (row is null || row.Id is not { Length: 64 } ||
                    row.Id.Any(ch => ch is < '0' or > '9' and not (>= 'a' and <= 'f')) ||
                    !ids.Add(row.Id) ||
                    !DisplayText(row.Name, 512))
                {
                    throw new InvalidDataException();
                }
                if (row.LogoImageData is not null)
                {
                    // A stored logo must already be in normalized form and carry a valid time; a
                    // time without a logo is also rejected.
                    if (row.LogoCachedAtUtc is not { } cached ||
                        !OrganizationTime(cached) ||
                        RoomAvatarProjection.Normalize(
                            row.LogoImageData, 512 * 1024) != row.LogoImageData)
                    {
                        throw new InvalidDataException();
                    }
                    logoChars += row.LogoImageData.Length;
                }
                else if (row.LogoCachedAtUtc is not null)
                {
                    throw new InvalidDataException();
                }
            }
            // The sum of logo lengths must fit the same budget that TrimOrganizationImages
            // enforces on write.
            if (logoChars > OrganizationLogoChars) throw new InvalidDataException();
            if (OrganizationStamp() != before)
                throw new IOException("Organization display changed while reading.");
            lock (_organizationsGate)
            {
                _organizationsStamp = before;
                _organizationsMemory = document;
            }
            return document;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    private (long Size, DateTime Stamp)? OrganizationStamp()
    {
        var file = new FileInfo(OrganizationsPath);
        return file.Exists ? (file.Length, file.LastWriteTimeUtc) : null;
    }

    /// <summary>
    /// Non-blank, at most max characters, and no control characters.
    /// </summary>
    private static bool DisplayText(string text, int max) =>
        !string.IsNullOrWhiteSpace(text) && text.Length <= max && !text.Any(char.IsControl);

    /// <summary>
    /// Requires a zero UTC offset, a time after the Unix epoch, and at most five minutes ahead of
    /// now.
    /// </summary>
    private static bool OrganizationTime(DateTimeOffset time) =>
        time.Offset == TimeSpan.Zero && time > DateTimeOffset.UnixEpoch &&
        time <= DateTimeOffset.UtcNow.AddMinutes(5);

    /// <summary>
    /// Drops logos oldest first, by LogoCachedAtUtc, until the total fits the budget. Example:
    /// three logos of 1,572,864 characters total 4,718,592; removing the oldest leaves 3,145,728,
    /// which equals the limit, so the loop stops.
    /// </summary>
    private static void TrimOrganizationImages(List<OfflineOrganizationRow> rows)
    {
        var chars = rows.Sum(row => row.LogoImageData?.Length ?? 0);
        foreach (var candidate in rows.Where(row => row.LogoImageData is not null)
                     .OrderBy(row => row.LogoCachedAtUtc).ToArray())
        {
            if (chars <= OrganizationLogoChars) break;
            chars -= candidate.LogoImageData!.Length;
            int index = rows.IndexOf(candidate);
            rows[index] = candidate with { LogoImageData = null, LogoCachedAtUtc = null };
        }
    }

    /// <summary>
    /// Recursively rejects any object, at any depth, that repeats a property name under ordinal
    /// comparison.
    /// </summary>
    private static void UniqueOrganizationProperties(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException();
                UniqueOrganizationProperties(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement child in value.EnumerateArray())
                UniqueOrganizationProperties(child);
        }
    }

    /// <summary>
    /// Drops the sanitized remote profile from an online record of owner; pinned records are left
    /// alone.
    /// </summary>
    internal void ClearRemoteProfile(BridgeAccountContext owner, Func<bool> current)
    {
        Write(old => old?.Owner != owner || old.OfflineRevision.HasValue
            ? old
            : old with { Profile = null }, current);
    }

    /// <summary>
    /// Clears only the avatar asset id in the stored profile, and only when Display currently
    /// derives an avatar from it. That check also confirms that the profile and identity objects
    /// used by the indexers below exist.
    /// </summary>
    internal void ClearStoredAvatar(BridgeAccountContext owner, Func<bool> current)
    {
        Write(old =>
        {
            if (old?.Owner != owner || old.OfflineRevision.HasValue ||
                old.Profile is not { } profile ||
                Display(old).AvatarImageData is null) return old;
            // The payload is re-parsed into a mutable JsonObject because JsonElement is read-only.
            JsonObject payload = JsonNode.Parse(profile.Payload.GetRawText())!.AsObject();
            payload["profile"]!["identity"]!["avatarAssetId"] = null;
            return old with
            {
                Profile = profile with
                {
                    Payload = JsonSerializer.SerializeToElement(payload, Json)
                }
            };
        }, current);
    }

    /// <summary>
    /// Builds a payload in the editable input form that ObserveProfile expects, which then
    /// sanitizes and stores it; the callsign goes under the callSign key that ObserveProfile reads.
    /// </summary>
    internal void ObserveAvatarProfile(
        BridgeAccountContext owner,
        PersonalProfileDocumentContract profile,
        Func<bool> current)
    {
        ObserveProfile(owner, JsonSerializer.SerializeToElement(new
        {
            schemaVersion = 1,
            editable = true,
            profile = new
            {
                revision = profile.Revision,
                avatarStyle = profile.AvatarStyle,
                wallpaperId = profile.WallpaperId,
                presentation = profile.Presentation,
                gameplayStatistics = profile.GameplayStatistics,
                identity = new
                {
                    callSign = profile.Identity.Callsign,
                    avatarAssetId = profile.Identity.AvatarAssetId
                },
                content = profile.Content
            }
        }, Json), current);
    }

    /// <summary>
    /// The avatar comes from profile.identity.avatarAssetId when it is a string that
    /// RoomAvatarProjection.Normalize accepts. Its timestamp is the profile's cache time; both are
    /// null when there is no avatar.
    /// </summary>
    private static OfflineAccountDisplay Display(Document value)
    {
        string avatar = value.Profile?.Payload.TryGetProperty("profile",
            out JsonElement profile) == true &&
            profile.ValueKind == JsonValueKind.Object &&
            profile.TryGetProperty("identity", out JsonElement identity) &&
            identity.ValueKind == JsonValueKind.Object &&
            identity.TryGetProperty("avatarAssetId", out JsonElement element) &&
            element.ValueKind == JsonValueKind.String
                ? RoomAvatarProjection.Normalize(element.GetString(), 512 * 1024)
                : null;
        return new(value.DisplayName, value.CachedAtUtc, avatar,
            avatar is null ? null : value.Profile.CachedAtUtc);
    }

    /// <summary>
    /// Accepts only an editable schema-1 profile of at most 1 MiB of text, with a callsign of up to
    /// 256 characters and a content object; anything else is ignored. The stored copy is rebuilt
    /// from a fixed set of fields rather than copied whole.
    /// </summary>
    internal void ObserveProfile(
        BridgeAccountContext owner,
        JsonElement payload,
        Func<bool> current)
    {
        if (payload.GetRawText().Length > 1024 * 1024 ||
            !payload.TryGetProperty("schemaVersion", out JsonElement schema) ||
            schema.GetInt32() != 1 ||
            !payload.TryGetProperty("editable", out JsonElement editable) ||
            editable.ValueKind != JsonValueKind.True ||
            !payload.TryGetProperty("profile", out JsonElement profile) ||
            profile.ValueKind != JsonValueKind.Object ||
            !profile.TryGetProperty("identity", out JsonElement identity) ||
            identity.ValueKind != JsonValueKind.Object ||
            !identity.TryGetProperty("callSign", out JsonElement call) ||
            call.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(call.GetString()) ||
            call.GetString()!.Length > OrganizationRows ||
            !profile.TryGetProperty("content", out JsonElement content) ||
            content.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        // The stored profile is always marked private, whatever the input said.
        var safe = new JsonObject
        {
            ["isPublic"] = false,
            ["visibility"] = "private"
        };
        // Only these five fields carry over verbatim when present; any other profile field is
        // dropped.
        foreach (string name in new[] { "revision", "avatarStyle", "wallpaperId", "presentation", "gameplayStatistics" })
        {
            if (profile.TryGetProperty(name, out JsonElement element))
                safe[name] = JsonNode.Parse(element.GetRawText());
        }
        string avatar = identity.TryGetProperty("avatarAssetId", out JsonElement avatarElement) &&
                        avatarElement.ValueKind == JsonValueKind.String
            ? RoomAvatarProjection.Normalize(avatarElement.GetString(), 512 * 1024)
            : null;
        // Identity keeps the callsign and the normalized avatar; the game handle is stored as an
        // empty string.
        safe["identity"] = new JsonObject
        {
            ["callSign"] = call.GetString(),
            ["gameHandle"] = "",
            ["avatarAssetId"] = avatar
        };
        JsonObject sanitizedContent = JsonNode.Parse(content.GetRawText())!.AsObject();
        // presenceIntent is set to null in the copied content.
        sanitizedContent["presenceIntent"] = null;
        safe["content"] = sanitizedContent;
        // editable false is the marker Read requires, which separates the stored copy from live
        // input.
        JsonElement copy = JsonSerializer.SerializeToElement(new { schemaVersion = 1, editable = false, profile = safe }, Json);
        Write(old => old?.Owner != owner || old.OfflineRevision.HasValue
            ? old
            : old with { Profile = new(copy, DateTimeOffset.UtcNow) }, current);
    }

    /// <summary>
    /// Pinned read of the sanitized profile copy.
    /// </summary>
    internal OfflinePersonalProfileDisplay ReadRemoteProfile(long revision)
    {
        Document document = Read();
        return document?.OfflineRevision == revision ? document.Profile : null;
    }

    /// <summary>
    /// Returns the decrypted bytes, or null when the file is missing; an empty, oversized or
    /// growing file, or one that cannot be decrypted, throws. Callers own the returned buffer and
    /// wipe it.
    /// </summary>
    private static byte[] ReadProtectedBytes(
        string path,
        byte[] entropy,
        int limit)
    {
        Safe(path);
        if (!File.Exists(path))
            return null;
        using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete);
        // The size is checked before allocating, so a large file cannot force a large buffer.
        if (stream.Length <= 0 || stream.Length > limit)
            throw new InvalidDataException();
        byte[] protectedBytes = new byte[(int)stream.Length];
        stream.ReadExactly(protectedBytes);
        // A byte past the measured length means the file grew while it was being read.
        if (stream.ReadByte() != -1)
            throw new InvalidDataException();
        // CurrentUser scope ties the data to the Windows user account, and the entropy must equal
        // the one used on write.
        byte[] clear = ProtectedData.Unprotect(
            protectedBytes,
            entropy,
            DataProtectionScope.CurrentUser);
        if (clear.Length > limit)
        {
            CryptographicOperations.ZeroMemory(clear);
            throw new InvalidDataException();
        }
        return clear;
    }

    /// <summary>
    /// Encrypts clear, writes it with write-through to a uniquely named temp file next to path,
    /// flushes it to disk, then moves it over path. Returns false without touching path when
    /// current turns false just before the move. clear is wiped in every case, so callers must not
    /// reuse it.
    /// </summary>
    private static bool PublishProtectedBytes(
        string path,
        byte[] clear,
        byte[] entropy,
        int limit,
        Func<bool> current)
    {
        byte[] protectedBytes;
        try
        {
            // The plaintext must stay 1024 bytes below limit, and the protected output is checked
            // against limit as well, matching the size check that ReadProtectedBytes applies.
            if (clear.Length > limit - 1024)
                throw new InvalidDataException();
            protectedBytes = ProtectedData.Protect(
                clear,
                entropy,
                DataProtectionScope.CurrentUser);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
        if (protectedBytes.Length > limit)
            throw new InvalidDataException();
        // A random suffix keeps concurrent writers apart, and CreateNew fails rather than reusing
        // an existing file.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        bool complete = false;
        try
        {
            Safe(path);
            using (FileStream output = new(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough))
            {
                // Set as soon as the temp file exists, so the finally block deletes it on any
                // failure from here on, including a false current.
                complete = true;
                output.Write(protectedBytes);
                output.Flush(true);
            }
            Safe(path);
            if (!current())
                return false;
            File.Move(temporary, path, true);
            return true;
        }
        finally
        {
            if (complete && File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    private string RemoteImageIndexPath => System.IO.Path.Combine(
        RemoteImagesPath, "index.bin");

    /// <summary>
    /// The index needs an N-form GUID epoch, a non-negative sequence, at most 512 entries,
    /// well-formed resource ids, and entry sequences from 1 up to the index sequence.
    /// </summary>
    private RemoteImageIndex ReadRemoteImageIndex()
    {
        byte[] clear = ReadProtectedBytes(
            RemoteImageIndexPath, RemoteImageEntropy, RemoteImageIndexLimit);
        if (clear is null) return null;
        try
        {
            RemoteImageIndex index = JsonSerializer.Deserialize<RemoteImageIndex>(clear, Json);
            if (index is null || index.SchemaVersion != 1 ||
                !Guid.TryParseExact(index.Epoch, "N", out _) ||
                index.Sequence < 0 ||
                index.Entries is null || index.Entries.Count > 512 ||
                index.Entries.Any(row =>
                    !IsRemoteImageResourceId(row.Key) ||
                    row.Value is null ||
                    !Guid.TryParseExact(row.Value.Revision, "N", out _) ||
                    row.Value.Sequence <= 0 || row.Value.Sequence > index.Sequence))
            {
                throw new InvalidDataException();
            }
            return index;
        }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    private bool PublishRemoteImageIndex(RemoteImageIndex index, Func<bool> current) =>
        PublishProtectedBytes(
            RemoteImageIndexPath,
            JsonSerializer.SerializeToUtf8Bytes(index, Json),
            RemoteImageEntropy,
            RemoteImageIndexLimit,
            current);

    /// <summary>
    /// Operations that need the index treat its absence as corrupt data.
    /// </summary>
    private RemoteImageIndex RequireRemoteImageIndex() =>
        ReadRemoteImageIndex() ?? throw new InvalidDataException();

    /// <summary>
    /// A resource id is a known kind and a hyphen, followed by 129 characters: a 64-hex owner key,
    /// a hyphen and a 64-hex image key. Example: ship-, then 64 hex digits, a hyphen and 64 more.
    /// </summary>
    private static bool IsRemoteImageResourceId(string id)
    {
        int separator = id.IndexOf('-');
        return separator > 0 && RemoteImageKinds.Contains(id[..separator]) &&
               id.Length - separator - 1 == 129 &&
               id[separator + 65] == '-' &&
               IsRemoteImageKey(id[(separator + 1)..(separator + 65)]) &&
               IsRemoteImageKey(id[(separator + 66)..]);
    }

    /// <summary>
    /// Uses the same owner key as the file names, so a file name maps to its id by kind plus its
    /// first 129 characters.
    /// </summary>
    private string RemoteImageResourceId(RemoteImageReadLease lease, string key) =>
        lease.Kind + "-" + RemoteImageOwnerKey(lease) + "-" + key;

    /// <summary>
    /// Lowercase hex SHA-256 of the owner serialized with the shared options; the same owner always
    /// yields the same 64-character key.
    /// </summary>
    private static string RemoteImageOwnerKey(RemoteImageReadLease lease) =>
        Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(lease.Owner, Json))).ToLowerInvariant();

    /// <summary>
    /// Returns a new index with the sequence incremented, under checked arithmetic so overflow
    /// throws, and the entry for id set to that sequence; the input index and its dictionary are
    /// not modified.
    /// </summary>
    private static RemoteImageIndex ChangeRemoteImageEntry(
        RemoteImageIndex index,
        string id,
        string revision,
        bool body)
    {
        long sequence = checked(index.Sequence + 1);
        var entries = new Dictionary<string, RemoteImageIndexEntry>(
            index.Entries, StringComparer.Ordinal)
        {
            [id] = new RemoteImageIndexEntry(revision, body, sequence)
        };
        return index with { Sequence = sequence, Entries = entries };
    }

    /// <summary>
    /// Makes room for a new id when the index already holds 512 entries: the 256 oldest entries
    /// without a body are evicted and the epoch renewed. If every entry has a body, nothing can be
    /// evicted and it throws.
    /// </summary>
    private static RemoteImageIndex ReserveRemoteImageIndexSlot(
        RemoteImageIndex index,
        string id)
    {
        if (index.Entries.ContainsKey(id) || index.Entries.Count < 512)
            return index;
        var entries = new Dictionary<string, RemoteImageIndexEntry>(
            index.Entries, StringComparer.Ordinal);
        var victims = entries.Where(row => !row.Value.HasBody)
            .OrderBy(row => row.Value.Sequence).Take(OrganizationRows).ToArray();
        if (victims.Length == 0) throw new InvalidDataException();
        foreach (var victim in victims) entries.Remove(victim.Key);
        // Renewing the epoch invalidates every lease's publication epoch, since
        // CanPublishRemoteImage requires the two to match.
        return index with
        {
            Epoch = NewRemoteImageEpoch(), Entries = entries
        };
    }

    /// <summary>
    /// A publish is allowed only under the lease's publication epoch, and only when the entry still
    /// has the revision the lease saw; an entry missing from both the index and the lease counts as
    /// a match.
    /// </summary>
    private bool CanPublishRemoteImage(
        RemoteImageIndex index, RemoteImageReadLease lease, string key)
    {
        string id = RemoteImageResourceId(lease, key);
        lease.Revisions.TryGetValue(id, out string expected);
        return index.Epoch == lease.PublicationEpoch
            ? index.Entries.GetValueOrDefault(id)?.Revision == expected
            : false;
    }

    /// <summary>
    /// Entries are compared by record equality, so any change of revision, body flag or sequence
    /// makes the read stale.
    /// </summary>
    private bool RemoteImageEntryCurrent(
        RemoteImageReadLease lease,
        string id,
        RemoteImageIndexEntry entry,
        Func<bool> current)
    {
        return OwnsRemoteImageRead(lease, current) &&
               ReadRemoteImageIndex()?.Entries.GetValueOrDefault(id) == entry && current();
    }

    /// <summary>
    /// Frees space for an incoming image by deleting the least recently written files across all
    /// kinds, until at most 128 files (counting the incoming one) and 64 MiB (including
    /// reservedBytes) remain. Files of the incoming id are skipped, and the method throws if the
    /// limits still cannot be met.
    /// </summary>
    private void TrimRemoteImages(
        RemoteImageReadLease lease,
        string incomingId,
        long reservedBytes,
        Func<bool> current,
        ref RemoteImageIndex index)
    {
        var files = RemoteImageKinds.SelectMany(kind => RemoteImageFiles(kind)
                .Select(path => (kind, info: new FileInfo(path))))
            .OrderBy(row => row.info.LastWriteTimeUtc)
            .ThenBy(row => row.info.FullName, StringComparer.Ordinal)
            .ToArray();
        long budget = files.Sum(row => row.info.Length) + reservedBytes;
        int count = files.Length + 1;
        foreach (var candidate in files)
        {
            if (count <= RemoteImageCount && budget <= RemoteImageBudget) break;
            string name = Path.GetFileNameWithoutExtension(candidate.info.Name);
            // The first 129 characters of a file name are the owner key and image key; after the
            // next hyphen comes the revision.
            string id = candidate.kind + "-" + name[..129];
            if (id == incomingId) continue;
            // Fence before the irreversible cache-byte deletion.
            if (index.Entries.TryGetValue(id, out RemoteImageIndexEntry entry) &&
                entry.HasBody && entry.Revision == name[130..])
            {
                // A file holding the indexed body is first marked body-less under a new revision
                // and the index published, so readers holding the old entry see it change before
                // the bytes vanish. Files the index does not name are deleted directly.
                index = ChangeRemoteImageEntry(index, id, NewRemoteImageEpoch(), false);
                // If the lease is lost here, the whole trim is cancelled with
                // OperationCanceledException.
                if (!PublishRemoteImageIndex(
                    index, () => OwnsRemoteImageRead(lease, current)))
                    throw new OperationCanceledException();
            }
            Safe(candidate.info.FullName);
            File.Delete(candidate.info.FullName);
            budget -= candidate.info.Length;
            count--;
        }
        if (count > RemoteImageCount || budget > RemoteImageBudget)
            throw new IOException("Remote image capacity could not be reserved.");
    }

    private string RemoteImagesPath =>
        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path)!,
            "remote-images-v1");

    /// <summary>
    /// Loads the body for key under the lease when the index says one exists, checks that the
    /// stored document matches owner, kind, epoch, revision and key, and re-confirms the entry and
    /// lease after each step. A mismatch returns null; a malformed value throws.
    /// </summary>
    internal RemoteImageDiskValue ReadRemoteImage(
        RemoteImageReadLease lease,
        string key,
        Func<bool> current)
    {
        RequireRemoteImageKey(key);
        if (!OwnsRemoteImageRead(lease, current)) return null;
        string id = RemoteImageResourceId(lease, key);
        RemoteImageIndexEntry entry =
            RequireRemoteImageIndex().Entries.GetValueOrDefault(id);
        if (entry is not { HasBody: true }) return null;
        string imagePath = RemoteImagePath(lease, key, entry.Revision);
        byte[] clear = ReadProtectedBytes(imagePath, RemoteImageEntropy, RemoteImageLimit);
        if (clear is null) return null;
        RemoteImageDocument document;
        try { document = JsonSerializer.Deserialize<RemoteImageDocument>(clear, Json); }
        finally { CryptographicOperations.ZeroMemory(clear); }
        if (document?.SchemaVersion != 1 ||
            document.Owner != lease.Owner ||
            document.Kind != lease.Kind || document.Epoch != lease.Epoch ||
            document.Revision != entry.Revision || document.Value?.Key != key)
        {
            return null;
        }
        ValidateRemoteImageValue(document.Value);
        if (!RemoteImageEntryCurrent(lease, id, entry, current)) return null;
        // Updating the write time under the writer lock marks the file as recently used, which is
        // the order TrimRemoteImages evicts by; a failure to update it is ignored.
        try
        {
            using var _ = RemoteImageWriter();
            Safe(imagePath);
            if (RemoteImageEntryCurrent(lease, id, entry, current) && File.Exists(imagePath))
                File.SetLastWriteTimeUtc(imagePath, DateTime.UtcNow);
        }
        catch (IOException) { }
        return RemoteImageEntryCurrent(lease, id, entry, current) ? document.Value : null;
    }

    /// <summary>
    /// Stores a downloaded image for an online lease. The order is: reserve an index slot, write
    /// the body under a new revision, publish the index pointing at it, then delete the previous
    /// body. Any failure before the index publish deletes the new file.
    /// </summary>
    internal bool PublishRemoteImage(RemoteImageReadLease lease, RemoteImageDiskValue value, Func<bool> current)
    {
        ValidateRemoteImageValue(value);
        if (lease.OfflineRevision is not null || !OwnsRemoteImageRead(lease, current)) return false;
        using var writer = RemoteImageWriter();
        if (!OwnsRemoteImageRead(lease, current)) return false;
        var index = RequireRemoteImageIndex();
        if (!CanPublishRemoteImage(index, lease, value.Key)) return false;
        string id = RemoteImageResourceId(lease, value.Key);
        var previous = index.Entries.GetValueOrDefault(id);
        // ReserveRemoteImageIndexSlot may renew the epoch; that change is persisted only together
        // with the entry publish below.
        index = ReserveRemoteImageIndexSlot(index, id);
        string revision = NewRemoteImageEpoch();
        string imagePath = RemoteImagePath(lease, value.Key, revision);
        Directory.CreateDirectory(Path.GetDirectoryName(imagePath)!);
        Safe(imagePath);
        byte[] clear = JsonSerializer.SerializeToUtf8Bytes(new RemoteImageDocument(
            1, lease.Owner, lease.Kind, lease.Epoch, revision, value), Json);
        bool published = false;
        try
        {
            if (clear.Length > RemoteImageLimit - 1024) throw new InvalidDataException();
            // Reserves the new file's size plus 1024 bytes of protection overhead.
            TrimRemoteImages(lease, id, clear.Length + 1024L, current, ref index);
            if (!PublishProtectedBytes(imagePath, clear, RemoteImageEntropy,
                RemoteImageLimit, () => OwnsRemoteImageRead(lease, current))) return false;
            // Publish the cutover as the single durable point.
            index = ChangeRemoteImageEntry(index, id, revision, true);
            if (!PublishRemoteImageIndex(index, () => OwnsRemoteImageRead(lease, current)))
                return false;
            published = true;
            // The old body is deleted only after the cutover. A failed delete is ignored, and the
            // file remains until TrimRemoteImages evicts it.
            if (previous?.HasBody == true)
            {
                string oldImage = RemoteImagePath(lease, value.Key, previous.Revision);
                try { Safe(oldImage); if (File.Exists(oldImage)) File.Delete(oldImage); }
                catch (IOException) { }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
            if (!published)
            {
                Safe(imagePath);
                if (File.Exists(imagePath)) File.Delete(imagePath);
            }
        }
        // The result also reports whether the lease is still valid after the write.
        return OwnsRemoteImageRead(lease, current);
    }

    /// <summary>
    /// Marks the entry body-less under a new revision, then deletes the body file it named. Unlike
    /// PublishRemoteImage, it also works for pinned leases.
    /// </summary>
    internal bool RemoveRemoteImage(
        RemoteImageReadLease lease,
        string key,
        Func<bool> current)
    {
        RequireRemoteImageKey(key);
        using var writer = RemoteImageWriter();
        if (!OwnsRemoteImageRead(lease, current)) return false;
        string id = RemoteImageResourceId(lease, key);
        RemoteImageIndex index = RequireRemoteImageIndex();
        var previous = index.Entries.GetValueOrDefault(id);
        index = ReserveRemoteImageIndexSlot(index, id);
        index = ChangeRemoteImageEntry(index, id, NewRemoteImageEpoch(), false);
        if (!PublishRemoteImageIndex(index, () => OwnsRemoteImageRead(lease, current)))
            return false;
        if (previous?.HasBody == true)
        {
            string imagePath = RemoteImagePath(lease, key, previous.Revision);
            Safe(imagePath);
            if (File.Exists(imagePath)) File.Delete(imagePath);
        }
        return current();
    }

    /// <summary>
    /// Deletes all ship and organization images and returns the number of files removed; avatar and
    /// other images are untouched. First their epochs are renewed, which ends every lease of those
    /// kinds, then their index entries lose their bodies, and only then are the files removed.
    /// </summary>
    internal int ClearDownloadableRemoteImages()
    {
        Safe(RemoteImagesPath);
        if (File.Exists(RemoteImagesPath))
            throw new IOException("Remote image cache is not a directory.");
        if (!Directory.Exists(RemoteImagesPath))
        {
            Safe(RemoteImagesPath);
            return 0;
        }
        using var writer = RemoteImageWriter();
        // A missing epochs file is created with fresh epochs for all four kinds.
        var previous = ReadRemoteImageEpochs() ?? new RemoteImageEpochs(
                1, NewRemoteImageEpoch(), NewRemoteImageEpoch(),
                NewRemoteImageEpoch(), NewRemoteImageEpoch());
        var epochs = previous with
        {
            Ship = NewRemoteImageEpoch(),
            Organization = NewRemoteImageEpoch()
        };
        if (!PublishProtectedBytes(
            RemoteImageEpochPath,
            JsonSerializer.SerializeToUtf8Bytes(epochs, Json),
            RemoteImageEntropy,
            4096,
            () => true))
        {
            throw new IOException("Remote image fence was not published.");
        }
        RemoteImageIndex index = ReadRemoteImageIndex();
        if (index is not null)
        {
            foreach (var row in index.Entries.Where(row =>
                row.Value.HasBody && (row.Key.StartsWith("ship-", StringComparison.Ordinal) ||
                    row.Key.StartsWith("organization-", StringComparison.Ordinal))).ToArray())
            {
                index = ChangeRemoteImageEntry(
                    index, row.Key, NewRemoteImageEpoch(), false);
            }
            if (!PublishRemoteImageIndex(index, () => true))
                throw new IOException("Remote image index was not retired.");
        }
        int removed = 0;
        foreach (string kind in new[] { "ship", "organization" })
        {
            foreach (string file in RemoteImageFiles(kind))
            {
                Safe(file);
                File.Delete(file);
                removed++;
            }
        }
        return removed;
    }

    /// <summary>
    /// A lease holds while its kind is known, the owner record still has its owner, offline
    /// revision and credential, and the kind's epoch equals the lease's; a missing epochs file
    /// fails the check.
    /// </summary>
    private bool OwnsRemoteImageRead(RemoteImageReadLease lease, Func<bool> current)
    {
        return current() &&
            RemoteImageKinds.Contains(lease.Kind) &&
            Read() is { } document && document.Owner == lease.Owner &&
            document.OfflineRevision == lease.OfflineRevision &&
            document.OfflineCredential == lease.Credential &&
            ReadRemoteImageEpochs()?.For(lease.Kind) == lease.Epoch &&
            current();
    }

    internal bool IsRemoteImageReadCurrent(RemoteImageReadLease lease, Func<bool> current)
        => OwnsRemoteImageRead(lease, current);

    private string RemoteImageEpochPath => System.IO.Path.Combine(
        RemoteImagesPath, "epochs.bin");

    /// <summary>
    /// The epochs file is at most 4096 bytes and needs an N-form GUID for every kind.
    /// </summary>
    private RemoteImageEpochs ReadRemoteImageEpochs()
    {
        byte[] clear = ReadProtectedBytes(
            RemoteImageEpochPath, RemoteImageEntropy, 4096);
        if (clear is null) return null;
        try
        {
            RemoteImageEpochs epochs = JsonSerializer.Deserialize<RemoteImageEpochs>(clear, Json);
            if (epochs is null || epochs.SchemaVersion != 1 ||
                RemoteImageKinds.Any(kind => !Guid.TryParseExact(
                    epochs.For(kind), "N", out _)))
            {
                throw new InvalidDataException();
            }
            return epochs;
        }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    private static string NewRemoteImageEpoch() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Uses a separate lock file inside the remote image directory, so image writes are not
    /// serialized with the owner record lock.
    /// </summary>
    private FileStream RemoteImageWriter()
    {
        string lockPath = System.IO.Path.Combine(RemoteImagesPath, "writer.lock");
        Safe(lockPath);
        Directory.CreateDirectory(RemoteImagesPath);
        Safe(lockPath);
        return new FileStream(lockPath, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// The file name is owner key, image key and revision joined by hyphens, 162 characters plus
    /// .bin, placed in the kind's directory.
    /// </summary>
    private string RemoteImagePath(RemoteImageReadLease lease, string key, string revision)
    {
        RequireRemoteImageKey(key);
        if (!RemoteImageKinds.Contains(lease.Kind) || !Guid.TryParseExact(revision, "N", out _))
            throw new InvalidDataException();
        return System.IO.Path.Combine(RemoteImagesPath, lease.Kind,
            RemoteImageOwnerKey(lease) + "-" + key + "-" + revision + ".bin");
    }

    /// <summary>
    /// Lists the files of one kind whose names match the 162-character pattern and ignores all
    /// others; throws once more than 4096 matching files have been seen.
    /// </summary>
    private List<string> RemoteImageFiles(string kind)
    {
        string directory = System.IO.Path.Combine(RemoteImagesPath, kind);
        Safe(directory);
        if (File.Exists(directory)) throw new IOException("Remote image kind cache is not a directory.");
        if (!Directory.Exists(directory)) return [];
        List<string> files = [];
        foreach (string candidate in Directory.EnumerateFiles(
                     directory, "*.bin", SearchOption.TopDirectoryOnly))
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(candidate);
            if (name.Length != 162 || name[64] != '-' || name[129] != '-' ||
                !IsRemoteImageKey(name[..64]) ||
                !IsRemoteImageKey(name[65..129]) ||
                !Guid.TryParseExact(name[130..], "N", out _)) continue;
            Safe(candidate);
            files.Add(candidate);
            if (files.Count > 4096)
                throw new IOException("Remote image cache namespace exceeds its inspection bound.");
        }
        return files;
    }

    /// <summary>
    /// Exactly 64 characters, lowercase hex only.
    /// </summary>
    private static bool IsRemoteImageKey(string key) =>
        key.Length == 64 && key.All(value =>
            value is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static void RequireRemoteImageKey(string key)
    {
        if (!IsRemoteImageKey(key)) throw new InvalidDataException();
    }

    /// <summary>
    /// Body of 1 byte to 4 MiB; stored time after the Unix epoch and at most five minutes ahead;
    /// fresh-until between the stored time and five minutes after it; max age from 0 to 365 days;
    /// an ETag, if given, of 1 to 1024 characters, quoted, optionally prefixed W/, with no space,
    /// quote or control character inside; a validator target shaped like a key.
    /// </summary>
    private static void ValidateRemoteImageValue(RemoteImageDiskValue value)
    {
        RequireRemoteImageKey(value.Key);
        if (value.Body is not { Length: > 0 and <= 4 * 1024 * 1024 } ||
            value.StoredAtUtc <= DateTimeOffset.UnixEpoch ||
            value.StoredAtUtc > DateTimeOffset.UtcNow.AddMinutes(5) ||
            value.FreshUntilUtc < value.StoredAtUtc ||
            value.FreshUntilUtc > value.StoredAtUtc.AddMinutes(5) ||
            value.MaxAgeSeconds is < 0 or > RemoteImageMaxStoredAgeSeconds ||
            value.ETag is { Length: 0 or > 1024 } ||
            value.ETag is not null &&
            !System.Text.RegularExpressions.Regex.IsMatch(
                value.ETag, "^(?:W/)?\"[\\x21\\x23-\\x7E\\x80-\\xFF]*\"$") ||
            value.ValidatorTarget is not null && !IsRemoteImageKey(value.ValidatorTarget))
        {
            throw new InvalidDataException();
        }
    }

    /// <summary>
    /// Owner record persisted in snapshot.bin. OfflineRevision null means online; a value pins the
    /// record for revision-keyed reads. StorageOwner selects the local hangar and personal profile
    /// stores.
    /// </summary>
    private sealed record Document(
        int SchemaVersion,
        BridgeAccountContext Owner,
        string DisplayName,
        DateTimeOffset CachedAtUtc,
        long? OfflineRevision,
        BridgeAccountContext StorageOwner = null,
        OfflineAchievementDisplay Achievements = null,
        OfflinePersonalProfileDisplay Profile = null,
        FenlariaCredentialRetirementStamp OfflineCredential = null,
        FenlariaAchievementCatalog FenlariaAchievements = null);

    private sealed record FriendDisplayRow(
        string Callsign, string GameId, string Relationship, DateTimeOffset UpdatedAt);

    private sealed record FriendsDocument(
        int SchemaVersion, BridgeAccountContext Owner,
        BridgeAccountContext StorageOwner, string Version,
        DateTimeOffset CachedAtUtc, DateTimeOffset RefreshedAt,
        FriendDisplayRow[] Friends, FriendDisplayRow[] Incoming,
        FriendDisplayRow[] Outgoing, FriendDisplayRow[] Blocked);

    /// <summary>
    /// Friends visibility state. Epoch is renewed on withdrawal or interruption, CandidateVersion
    /// is the last snapshot written, AllowedVersion is the one readers may show, Pending lists live
    /// read ids, and LatestReadId names the newest read.
    /// </summary>
    private sealed record FriendsPolicy(
        int SchemaVersion, BridgeAccountContext Owner,
        BridgeAccountContext StorageOwner, string Epoch,
        string AllowedVersion, string CandidateVersion, string[] Pending,
        string LatestReadId);

    /// <summary>
    /// Plays the same roles as FriendsPolicy, plus ImageEpoch, which fences logo writes.
    /// </summary>
    private sealed record OrganizationReadPolicy(
        int SchemaVersion, BridgeAccountContext Owner, string Epoch,
        string AllowedVersion, string CandidateVersion, string[] Pending,
        string LatestReadId = null, string ImageEpoch = null);

    /// <summary>
    /// Organization list. MetadataVersion, when set, names the version the rows were paged under
    /// and outlives logo-only rewrites.
    /// </summary>
    private sealed record OrganizationsDocument(
        int SchemaVersion, BridgeAccountContext Owner, string Version,
        DateTimeOffset CachedAtUtc, bool Complete, OfflineOrganizationRow[] Items,
        string MetadataVersion = null);

    /// <summary>
    /// Remembers the last page so the next one, with the same generation and after equal to Next,
    /// can continue it; Truncated carries the 256-row overflow forward.
    /// </summary>
    private sealed record OrganizationCursor(
        BridgeAccountContext Owner, long Generation, string Next,
        string Version, bool Truncated, string MetadataVersion = null);

    /// <summary>
    /// Revision changes on every body write or removal. An entry with HasBody false is kept without
    /// a file, and Sequence orders entries for eviction.
    /// </summary>
    private sealed record RemoteImageIndexEntry(string Revision, bool HasBody, long Sequence);
    private sealed record RemoteImageIndex(int SchemaVersion, string Epoch, long Sequence,
        Dictionary<string, RemoteImageIndexEntry> Entries);
    /// <summary>
    /// Content of an encrypted body file; its owner, kind, epoch and revision are compared with the
    /// lease and the index on read.
    /// </summary>
    private sealed record RemoteImageDocument(int SchemaVersion, BridgeAccountContext Owner,
        string Kind, string Epoch, string Revision, RemoteImageDiskValue Value);
    private sealed record RemoteImageEpochs(int SchemaVersion, string Avatar,
        string Ship, string Organization, string Other)
    {
        /// <summary>
        /// Unknown kinds throw, so callers check RemoteImageKinds first.
        /// </summary>
        internal string For(string kind) => kind switch
        {
            "avatar" => Avatar,
            "ship" => Ship,
            "organization" => Organization,
            "other" => Other,
            _ => throw new InvalidDataException()
        };
    }
}
