using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.HostRuntime.Auth;

namespace GarreRa.HostRuntime.Onboarding;

internal sealed class FirstUseModeStore(string root, TimeProvider? time = null)
{
    /// <summary>
    /// Each kind of file is protected with its own entropy, so a blob from one file cannot be
    /// unprotected as another kind; the state file uses Entropy and the receipts use their named
    /// fields.
    /// </summary>
    private static readonly byte[] CredentialCheckpointEntropy =
        Encoding.UTF8.GetBytes("GarreRa.first-use-credential-clear.v1");
    private static readonly byte[] RetirementEntropy =
        Encoding.UTF8.GetBytes("GarreRa.first-use-retirement.v1");
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarreRa.first-use-mode.v1");
    private static readonly byte[] OnlineOriginEntropy =
        Encoding.UTF8.GetBytes("GarreRa.first-use-online-origin.v1");
    /// <summary>
    /// Shared by every document: Web defaults give camelCase names, names must match case exactly,
    /// any unknown property fails deserialization, and nesting deeper than four levels is refused,
    /// matching the JsonDocument parse limit.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 4,
    };

    /// <summary>
    /// Searches the vault files in the root (the parent of the mode directory) in the listed order
    /// and returns the first whose retirement is bound to the checkpoint's credential stamp, or
    /// null when none matches.
    /// </summary>
    internal WindowsTokenVault? FindCredentialCheckpointVault(FirstUseCredentialCheckpoint checkpoint)
    {
        var localDataDirectory = Path.GetDirectoryName(_directory);
        foreach (var fileName in new[]
        {
            "fenlaria-token-vault.json",
            "fenlaria-token-vault.development.json",
            "fenlaria-token-vault.local.json",
        })
        {
            var vault = new WindowsTokenVault(Path.Combine(localDataDirectory!, fileName));
            if (vault.IsRetirementBoundTo(checkpoint.Credential)) return vault;
        }
        return null;
    }

    private string CredentialCheckpointPath => Path.Combine(_directory, "credential-clear.bin");

    /// <summary>
    /// Returns null only when the file or its directory does not exist. Any storage, size,
    /// decryption, JSON or validation problem surfaces as LocalFirstUseException with the
    /// receipt-read code, and exceptions of other types pass through unchanged.
    /// </summary>
    internal FirstUseCredentialCheckpoint? ReadCredentialCheckpoint()
    {
        try
        {
            // Rejects the path if the file or any existing ancestor is a reparse point, before
            // anything is opened.
            Safe(CredentialCheckpointPath);
            FileStream stream;
            try
            {
                // FileShare.Delete allows other handles to rename or delete the file while this
                // one is open, so a reader does not block the move or replace step of a writer.
                stream = new FileStream(
                    CredentialCheckpointPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Delete);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            using (stream)
            {
                // A zero-length file, or one larger than 8 KiB, is treated as corrupt; the bound
                // also keeps the int cast below within range.
                if (stream.Length is <= 0 or > MaximumBytes) throw new InvalidDataException();
                var protectedValue = new byte[(int)stream.Length];
                stream.ReadExactly(protectedValue);
                // After exactly Length bytes have been read, any further byte means the file grew
                // during the read, and that is treated as corrupt.
                if (stream.ReadByte() != -1) throw new InvalidDataException();
                // Decryption succeeds only for the current Windows user with the matching entropy;
                // a failure throws CryptographicException, which the outer filter turns into the
                // read-failed code.
                var value = ProtectedData.Unprotect(
                    protectedValue,
                    CredentialCheckpointEntropy,
                    DataProtectionScope.CurrentUser);
                try
                {
                    if (value.Length is <= 0 or > MaximumBytes) throw new InvalidDataException();
                    // This separate parse exists so that Unique can reject duplicate property
                    // names before the typed deserialization.
                    using var document = JsonDocument.Parse(value, new JsonDocumentOptions { MaxDepth = 4 });
                    Unique(document.RootElement);
                    var stored = JsonSerializer.Deserialize<CredentialCheckpointDocument>(value, Json)
                        ?? throw new InvalidDataException();
                    // JsonRequired only forces both properties to be present; an explicit null
                    // Value or any schema version other than 1 is rejected here.
                    if (stored.SchemaVersion != 1 || stored.Value is null)
                        throw new InvalidDataException();
                    ValidateCredentialCheckpoint(stored.Value);
                    return stored.Value;
                }
                finally
                {
                    // The plaintext is wiped whether parsing succeeds or throws.
                    CryptographicOperations.ZeroMemory(value);
                }
            }
        }
        catch (Exception error) when (StorageError(error))
        {
            throw new LocalFirstUseException("firstUse.mode_receipt_read_failed");
        }
    }

    /// <summary>
    /// Records that credential clearing has begun for a localPending choice, and requires the stop
    /// observation to be in credentialClearPending with all four stop flags set. If a checkpoint
    /// for the same pending choice already exists, it is kept unchanged, provided its owner,
    /// generation and credential match and the context is still current. Otherwise a new checkpoint
    /// is written atomically under credential-clear.bin.lock.
    /// </summary>
    internal void SaveCredentialCheckpoint(
        FirstUseModeChoice pending,
        LocalAccountStopObservation stopped,
        FenlariaCredentialRetirementStamp credential,
        Func<bool> current)
    {
        if (pending.Phase != "localPending" || stopped is null || stopped.State != "credentialClearPending"
            || !stopped.RequestsDrained || !stopped.PublicationStopped || !stopped.SessionLoopsStopped
            || !stopped.BusinessBackgroundStopped)
            throw new LocalFirstUseException("firstUse.mode_receipt_required");
        string? temporary = null;
        try
        {
            // The four true arguments record the stop flags just checked on stopped; SavedAt is
            // the current time and Owner is captured at this moment.
            var checkpoint = new FirstUseCredentialCheckpoint(
                pending.Revision,
                pending.OperationId,
                pending.SavedAt.Value,
                _time.GetUtcNow(),
                FirstUseRetirementOwner.Capture(),
                stopped.Generation,
                credential,
                true,
                true,
                true,
                true);
            // Validation happens before any disk access; for example, a pending SavedAt of
            // 10:00:05 while the clock reads 10:00:03 fails with InvalidDataException, which is
            // reported as a write failure.
            ValidateCredentialCheckpoint(checkpoint);
            Safe(CredentialCheckpointPath);
            Safe(CredentialCheckpointPath + ".lock");
            // This check comes before the directory or lock file is created, so a stale caller
            // leaves nothing on disk.
            if (!current() || Read() != pending) throw new LocalFirstUseException("firstUse.context_changed");
            Directory.CreateDirectory(_directory);
            // Checked again now that the directory exists, because the lock file is about to be
            // created inside it.
            Safe(CredentialCheckpointPath + ".lock");
            // FileShare.None makes this handle exclusive. A second writer's open fails with
            // IOException and is reported as a write failure rather than waiting for the lock.
            using var handle = new FileStream(
                CredentialCheckpointPath + ".lock",
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            // This read is made under the lock, and its result decides between returning early,
            // File.Move and File.Replace.
            var existing = ReadCredentialCheckpoint();
            // A checkpoint that IsFor matches to this pending choice is reused instead of
            // rewritten, so its original SavedAt is kept.
            if (existing?.IsFor(pending) == true)
            {
                if (existing.Owner != checkpoint.Owner
                    || existing.OriginalGeneration != checkpoint.OriginalGeneration
                    || existing.Credential != credential
                    || !current() || Read() != pending)
                    throw new LocalFirstUseException("firstUse.context_changed");
                return;
            }
            // The serialized plaintext exists only until encryption finishes; the finally block
            // wipes it even if Protect throws.
            var payload = JsonSerializer.SerializeToUtf8Bytes(
                new CredentialCheckpointDocument(1, checkpoint),
                Json);
            byte[] protectedPayload;
            try
            {
                protectedPayload = ProtectedData.Protect(
                    payload,
                    CredentialCheckpointEntropy,
                    DataProtectionScope.CurrentUser);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payload);
            }
            // This is the same 8 KiB bound that readers enforce, so a file written here is not
            // rejected for its size when read back.
            if (protectedPayload.Length > MaximumBytes) throw new InvalidDataException();
            // A random name in the same directory keeps the final move on one volume and avoids
            // clashing with another writer's temporary file.
            temporary = Path.Combine(_directory, Guid.NewGuid().ToString("N") + ".credential-clear.tmp");
            // CreateNew together with WriteThrough and Flush(true) pushes the bytes to the device
            // before the rename makes them visible.
            using (var file = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough))
            {
                file.Write(protectedPayload);
                file.Flush(true);
            }
            Safe(CredentialCheckpointPath);
            Safe(temporary);
            // The checkpoint file is compared by record equality with the value read under the
            // lock, so any change made outside this lock aborts the write; current() is checked
            // both before and after the file reads.
            if (!current() || Read() != pending || ReadCredentialCheckpoint() != existing || !current())
                throw new LocalFirstUseException("firstUse.context_changed");
            // File.Move is used when no file existed before; otherwise File.Replace swaps the new
            // file in without keeping a backup.
            if (existing is null) File.Move(temporary, CredentialCheckpointPath);
            else File.Replace(temporary, CredentialCheckpointPath, null);
        }
        catch (Exception error) when (StorageError(error))
        {
            throw new LocalFirstUseException("firstUse.mode_receipt_write_failed");
        }
        finally
        {
            // Runs on every exit. After a successful move the temporary file no longer exists and
            // File.Delete does nothing, and delete failures are swallowed so they cannot hide the
            // real outcome.
            if (temporary is not null)
            {
                try
                {
                    Safe(temporary);
                    File.Delete(temporary);
                }
                catch (Exception error) when (StorageError(error))
                {
                }
            }
        }
    }

    /// <summary>
    /// Reuses the retirement rules by copying the shared fields into a FirstUseRetirementReceipt,
    /// then applies the vault's stamp validation and requires an entries hash.
    /// </summary>
    private void ValidateCredentialCheckpoint(FirstUseCredentialCheckpoint value)
    {
        ValidateRetirement(new FirstUseRetirementReceipt(
            value.PendingRevision,
            value.PendingOperationId,
            value.PendingSavedAt,
            value.SavedAt,
            value.Owner,
            value.OriginalGeneration,
            value.RequestsDrained,
            value.PublicationStopped,
            value.SessionLoopsStopped,
            value.BusinessBackgroundStopped));
        WindowsTokenVault.ValidateRetirementStamp(value.Credential);
        if (value.Credential.EntriesHash is null) throw new InvalidDataException();
    }

    private string RetirementPath => Path.Combine(_directory, "retirement.bin");

    /// <summary>
    /// Uses the same read path and error mapping as the credential checkpoint, but with the
    /// retirement entropy and the retirement rules.
    /// </summary>
    internal FirstUseRetirementReceipt? ReadRetirement()
    {
        try
        {
            Safe(RetirementPath);
            FileStream stream;
            try
            {
                stream = new FileStream(RetirementPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            using (stream)
            {
                if (stream.Length is <= 0 or > MaximumBytes) throw new InvalidDataException();
                var protectedValue = new byte[(int)stream.Length];
                stream.ReadExactly(protectedValue);
                if (stream.ReadByte() != -1) throw new InvalidDataException();
                var value = ProtectedData.Unprotect(
                    protectedValue,
                    RetirementEntropy,
                    DataProtectionScope.CurrentUser);
                try
                {
                    if (value.Length is <= 0 or > MaximumBytes) throw new InvalidDataException();
                    using var document = JsonDocument.Parse(value, new JsonDocumentOptions { MaxDepth = 4 });
                    Unique(document.RootElement);
                    var stored = JsonSerializer.Deserialize<RetirementDocument>(value, Json)
                        ?? throw new InvalidDataException();
                    if (stored.SchemaVersion != 1 || stored.Value is null)
                        throw new InvalidDataException();
                    ValidateRetirement(stored.Value);
                    return stored.Value;
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(value);
                }
            }
        }
        catch (Exception error) when (StorageError(error))
        {
            throw new LocalFirstUseException("firstUse.mode_receipt_read_failed");
        }
    }

    /// <summary>
    /// Records that the session was stopped for a localPending choice, and requires stop state
    /// sessionStopped with all four flags set. Unlike the credential checkpoint, an existing
    /// receipt is always overwritten by a new one carrying the current time and owner.
    /// </summary>
    internal void SaveRetirement(
        FirstUseModeChoice pending,
        LocalAccountStopObservation stopped,
        Func<bool> current)
    {
        if (pending.Phase != "localPending" || stopped is null || stopped.State != "sessionStopped"
            || !stopped.RequestsDrained || !stopped.PublicationStopped || !stopped.SessionLoopsStopped
            || !stopped.BusinessBackgroundStopped)
            throw new LocalFirstUseException("firstUse.mode_receipt_required");
        string? temporary = null;
        try
        {
            var receipt = new FirstUseRetirementReceipt(
                pending.Revision,
                pending.OperationId,
                pending.SavedAt.Value,
                _time.GetUtcNow(),
                FirstUseRetirementOwner.Capture(),
                stopped.Generation,
                true,
                true,
                true,
                true);
            ValidateRetirement(receipt);
            Safe(RetirementPath);
            Safe(RetirementPath + ".lock");
            if (!current() || Read() != pending)
                throw new LocalFirstUseException("firstUse.context_changed");
            Directory.CreateDirectory(_directory);
            using var handle = new FileStream(RetirementPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // This value is kept only to choose between Move and Replace and to detect a change
            // before committing.
            var existing = ReadRetirement();
            var payload = JsonSerializer.SerializeToUtf8Bytes(new RetirementDocument(1, receipt), Json);
            byte[] protectedPayload;
            try
            {
                protectedPayload = ProtectedData.Protect(
                    payload,
                    RetirementEntropy,
                    DataProtectionScope.CurrentUser);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payload);
            }
            if (protectedPayload.Length > MaximumBytes) throw new InvalidDataException();
            temporary = Path.Combine(_directory, Guid.NewGuid().ToString("N") + ".retirement.tmp");
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                file.Write(protectedPayload);
                file.Flush(true);
            }
            Safe(RetirementPath);
            Safe(temporary);
            // Aborts if the state has moved on, the receipt file has changed since the locked
            // read, or the caller's context no longer holds.
            if (!current() || Read() != pending || ReadRetirement() != existing)
                throw new LocalFirstUseException("firstUse.context_changed");
            if (!current()) throw new LocalFirstUseException("firstUse.context_changed");
            if (existing is null) File.Move(temporary, RetirementPath);
            else File.Replace(temporary, RetirementPath, null);
        }
        catch (Exception error) when (StorageError(error))
        {
            throw new LocalFirstUseException("firstUse.mode_receipt_write_failed");
        }
        finally
        {
            if (temporary is not null)
            {
                try { File.Delete(temporary); }
                catch (Exception error) when (StorageError(error)) { }
            }
        }
    }

    /// <summary>
    /// These rules apply to both stored and newly built receipts: a positive revision below
    /// long.MaxValue, a valid operation id, a non-negative generation, a positive owner process id,
    /// UTC timestamps no earlier than the Unix epoch, owner start no later than SavedAt,
    /// PendingSavedAt no later than SavedAt, SavedAt no later than now, and every stop flag true.
    /// Because SavedAt may not lie in the future, a stored receipt fails to read if the clock moves
    /// back before its SavedAt.
    /// </summary>
    private void ValidateRetirement(FirstUseRetirementReceipt value)
    {
        if (value.PendingRevision <= 0
            || value.PendingRevision >= long.MaxValue
            || !LocalFirstUseValidation.Id(value.PendingOperationId)
            || value.SignedOutGeneration < 0
            || value.Owner is null
            || value.Owner.ProcessId <= 0
            || value.Owner.StartedAt.Offset != TimeSpan.Zero
            || value.Owner.StartedAt < DateTimeOffset.UnixEpoch
            || value.Owner.StartedAt > value.SavedAt
            || value.PendingSavedAt.Offset != TimeSpan.Zero
            || value.PendingSavedAt < DateTimeOffset.UnixEpoch
            || value.SavedAt.Offset != TimeSpan.Zero
            || value.SavedAt < value.PendingSavedAt
            || value.SavedAt > _time.GetUtcNow()
            || !value.RequestsDrained
            || !value.PublicationStopped
            || !value.SessionLoopsStopped
            || !value.BusinessBackgroundStopped)
            throw new InvalidDataException();
    }

    /// <summary>
    /// Each file wraps its value together with a schema version. JsonRequired turns a missing
    /// property into a JsonException, which the readers report as a storage failure.
    /// </summary>
    private sealed record CredentialCheckpointDocument(
        [property: JsonRequired] int SchemaVersion,
        [property: JsonRequired] FirstUseCredentialCheckpoint? Value);

    private sealed record RetirementDocument(
        [property: JsonRequired] int SchemaVersion,
        [property: JsonRequired] FirstUseRetirementReceipt? Value);

    private sealed record Document(
        [property: JsonRequired] int SchemaVersion,
        [property: JsonRequired] FirstUseModeChoice? Value);

    private sealed record OnlineOriginDocument(
        [property: JsonRequired] int SchemaVersion,
        [property: JsonRequired] FirstUseOnlineOrigin? Value);

    private string StatePath => Path.Combine(_directory, "state.bin");

    /// <summary>
    /// Uses this instance's first-writer flag and any temporary file it is currently writing, so a
    /// read made from a callback during SaveCore accepts that temporary file in an otherwise empty
    /// directory.
    /// </summary>
    internal FirstUseModeChoice Read() => ReadCore(_unwrittenOriginalOwner, _ownedTemporary);

    /// <summary>
    /// True when the completion store under the same root returns a stored value.
    /// </summary>
    internal bool SetupCompleted => new FirstUseCompletionStore(root).Read() is not null;

    /// <summary>
    /// Passing false makes an existing directory without state.bin an error. A result of Unchosen
    /// therefore means that neither the mode directory nor the presence marker exists, and this
    /// instance then becomes the expected first writer.
    /// </summary>
    internal FirstUseModeChoice ReadForInitialization()
    {
        var value = ReadCore(false, null);
        _unwrittenOriginalOwner = value == FirstUseModeChoice.Unchosen;
        return value;
    }

    /// <summary>
    /// Counts every ReadCore call, including calls that fail; Interlocked.Read keeps the 64-bit
    /// read atomic in 32-bit processes.
    /// </summary>
    internal long Reads => Interlocked.Read(ref _reads);

    /// <summary>
    /// freshWriter and ownedTemporary matter only when state.bin is absent, where Missing uses them
    /// to decide whether an empty or nearly empty directory is acceptable.
    /// </summary>
    private FirstUseModeChoice ReadCore(bool freshWriter, string? ownedTemporary)
    {
        Interlocked.Increment(ref _reads);
        try
        {
            Safe(StatePath);
            FileStream stream;
            try
            {
                stream = new FileStream(StatePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            }
            catch (FileNotFoundException) { return Missing(freshWriter, ownedTemporary); }
            catch (DirectoryNotFoundException) { return Missing(freshWriter, ownedTemporary); }
            using (stream)
            {
                if (stream.Length is <= 0 or > MaximumBytes) throw new InvalidDataException();
                var protectedValue = new byte[(int)stream.Length];
                stream.ReadExactly(protectedValue);
                if (stream.ReadByte() != -1) throw new InvalidDataException();
                var value = ProtectedData.Unprotect(protectedValue, Entropy, DataProtectionScope.CurrentUser);
                try
                {
                    if (value.Length is <= 0 or > MaximumBytes) throw new InvalidDataException();
                    using var document = JsonDocument.Parse(value, new JsonDocumentOptions { MaxDepth = 4 });
                    Unique(document.RootElement);
                    var stored = JsonSerializer.Deserialize<Document>(value, Json)
                        ?? throw new InvalidDataException();
                    if (stored.SchemaVersion != 1 || stored.Value is null) throw new InvalidDataException();
                    Validate(stored.Value);
                    // A state file that reads back means the first write has happened, so this
                    // instance stops acting as the first writer.
                    _unwrittenOriginalOwner = false;
                    return stored.Value;
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(value);
                }
            }
        }
        catch (Exception error) when (StorageError(error))
        {
            throw new LocalFirstUseException("firstUse.mode_read_failed");
        }
    }

    /// <summary>
    /// Decides what an absent state.bin means. If the mode directory is missing, AbsentTree
    /// decides. If the directory exists, only a fresh writer may accept it, and only when it holds
    /// nothing but the state lock file and this instance's own temporary file; anything else,
    /// including an empty directory seen by a writer that is not fresh, is treated as corrupt.
    /// </summary>
    private FirstUseModeChoice Missing(bool freshWriter, string? ownedTemporary)
    {
        Safe(_directory);
        try
        {
            var attributes = File.GetAttributes(_directory);
            // A file in place of the mode directory is corrupt.
            if (!attributes.HasFlag(FileAttributes.Directory)) throw new InvalidDataException();
        }
        catch (FileNotFoundException) { return AbsentTree(freshWriter); }
        catch (DirectoryNotFoundException) { return AbsentTree(freshWriter); }
        if (!freshWriter || Directory.EnumerateFileSystemEntries(_directory).Any(path =>
            !string.Equals(path, StatePath + ".lock", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(path, ownedTemporary, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException();
        return FirstUseModeChoice.Unchosen;
    }

    /// <summary>
    /// SaveCore's phase rules still apply here, so without a final-commit callback this can reach
    /// only localPending, onlinePending, and local from localPending.
    /// </summary>
    internal FirstUseModeChoice Save(long revision, string operationId, string phase, Func<bool> current)
        => SaveCore(revision, operationId, phase, current);

    /// <summary>
    /// Moves onlinePending to online. WriteAndAdopt receives the new value and the action that
    /// performs the rename, and decides when that action runs.
    /// </summary>
    internal FirstUseModeChoice CompleteOnline(FirstUseModeRuntime.OnlineCommit commit)
        => SaveCore(
            commit.Pending.Revision,
            commit.OperationId,
            "online",
            commit.IsCurrent,
            finalCommit: commit.WriteAndAdopt);

    /// <summary>
    /// Moves online to offlinePending, handing the rename to the transition's WriteAndAdopt
    /// callback.
    /// </summary>
    internal FirstUseModeChoice BeginOffline(FirstUseModeRuntime.OfflineTransition transition)
        => SaveCore(
            transition.Online.Revision,
            transition.OperationId,
            "offlinePending",
            transition.BeginCurrent,
            finalCommit: transition.WriteAndAdopt);

    /// <summary>
    /// A new GUID supplies the operation id, which SaveCore requires to differ from the id stored
    /// in the current state.
    /// </summary>
    internal FirstUseModeChoice CompleteOffline(FirstUseModeRuntime.OfflineTransition transition)
        => SaveCore(
            transition.Pending.Revision,
            Guid.NewGuid().ToString("N"),
            "offline",
            transition.CompleteCurrent,
            finalCommit: transition.WriteAndAdopt);

    /// <summary>
    /// ordinaryOffline also allows offlinePending to start from the unchosen state, when no state
    /// file exists yet.
    /// </summary>
    internal FirstUseModeChoice BeginRootOffline(FirstUseModeRuntime.RootOfflineTransition transition)
        => SaveCore(
            transition.Online.Revision,
            transition.OperationId,
            "offlinePending",
            transition.BeginCurrent,
            finalCommit: transition.WriteAndAdopt,
            ordinaryOffline: true);

    internal FirstUseModeChoice CompleteRootOffline(FirstUseModeRuntime.RootOfflineTransition transition)
        => SaveCore(
            transition.Pending.Revision,
            Guid.NewGuid().ToString("N"),
            "offline",
            transition.CompleteCurrent,
            finalCommit: transition.WriteAndAdopt);

    /// <summary>
    /// Moves state.bin from revision to revision + 1 under state.bin.lock. The stored revision must
    /// equal the caller's, and the operation id must differ from the stored one: revision 3 with a
    /// new id produces revision 4, while repeating the id that wrote revision 3 is a conflict.
    /// beforeCommit runs after the temporary file is written and before the rename; when
    /// finalCommit is given, it receives the new value and the rename action instead of the rename
    /// running here.
    /// </summary>
    private FirstUseModeChoice SaveCore(
        long revision,
        string operationId,
        string phase,
        Func<bool> current,
        Action<FirstUseModeChoice>? beforeCommit = null,
        bool returningFromOnline = false,
        Action<FirstUseModeChoice, Action>? finalCommit = null,
        bool ordinaryOffline = false)
    {
        // The upper bound keeps revision + 1 below long.MaxValue, which Validate requires; the
        // largest accepted value, long.MaxValue - 2, produces long.MaxValue - 1.
        if (revision is < 0 or >= long.MaxValue - 1 || !LocalFirstUseValidation.Id(operationId)
            || phase != "localPending" && phase != "local" && phase != "onlinePending" && phase != "online"
                && phase != "offlinePending" && phase != "offline") throw new LocalFirstUseException("firstUse.invalid_request");
        // Requests that need a callback or flag this call does not carry, and local at revision 0,
        // always fail here. The state is read only to choose between reporting a revision conflict
        // and reporting a missing receipt.
        if (((phase == "online" || phase == "offlinePending") && finalCommit is null)
            || (phase == "offline" && finalCommit is null && !returningFromOnline)
            || (phase == "local" && revision == 0))
        {
            if (!current()) throw new LocalFirstUseException("firstUse.context_changed");
            var actual = Read();
            if (actual.Revision != revision || actual.OperationId == operationId)
                throw new LocalFirstUseException("firstUse.revision_conflict");
            throw new LocalFirstUseException("firstUse.mode_receipt_required");
        }
        string? temporary = null;
        try
        {
            Safe(StatePath);
            Safe(StatePath + ".lock");
            if (!current()) throw new LocalFirstUseException("firstUse.context_changed");
            // An instance that did not start as the first writer may take that role only when the
            // mode directory is missing. The ReadCore call throws if the presence marker exists;
            // otherwise the flag is set before the directory is created.
            if (!_unwrittenOriginalOwner && !Directory.Exists(_directory))
            {
                ReadCore(false, null);
                _unwrittenOriginalOwner = true;
            }
            // Captured once so that both reads in this call judge a missing state.bin the same
            // way.
            var freshWriter = _unwrittenOriginalOwner;
            Directory.CreateDirectory(_directory);
            Safe(StatePath + ".lock");
            // This exclusive lock is held until the method returns, covering the re-read,
            // validation, callbacks and rename.
            using var handle = new FileStream(StatePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // The locked read is the authoritative current state, and every later check compares
            // against it.
            var old = ReadCore(freshWriter, null);
            if (old.Revision != revision || old.OperationId == operationId)
                throw new LocalFirstUseException("firstUse.revision_conflict");
            // Phase rules: local needs localPending, or onlinePending when returning from online;
            // online needs onlinePending; offlinePending needs online, or unchosen for an ordinary
            // offline start; offline needs offlinePending with a final commit, or onlinePending
            // when returning from online with an origin whose local phase was offline and which
            // belongs to the current state. There is no predecessor check here for localPending or
            // onlinePending.
            if (phase == "local" && old.Phase != "localPending"
                    && !(returningFromOnline && old.Phase == "onlinePending")
                || phase == "online" && (old.Phase != "onlinePending" || finalCommit is null)
                || phase == "offlinePending" && (old.Phase != "online"
                    && !(ordinaryOffline && old.Phase == "unchosen") || finalCommit is null)
                || phase == "offline" && !(returningFromOnline && old.Phase == "onlinePending" && ReadOnlineOrigin() is { Local: { Phase: "offline" } } origin && origin.IsFor(old))
                    && !(old.Phase == "offlinePending" && finalCommit is not null))
                throw new LocalFirstUseException("firstUse.mode_receipt_required");
            // The marker is written before the first state file, so a mode directory that later
            // goes missing is distinguished from a store that never existed.
            EnsurePresence();
            var value = new FirstUseModeChoice(revision + 1, operationId, _time.GetUtcNow(), phase);
            Validate(value);
            var payload = JsonSerializer.SerializeToUtf8Bytes(new Document(1, value), Json);
            byte[] protectedPayload;
            try
            {
                protectedPayload = ProtectedData.Protect(
                    payload,
                    Entropy,
                    DataProtectionScope.CurrentUser);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payload);
            }
            if (protectedPayload.Length > MaximumBytes) throw new InvalidDataException();
            temporary = Path.Combine(_directory, Guid.NewGuid().ToString("N") + ".tmp");
            // Published so that reads made inside beforeCommit, finalCommit or current() treat
            // this temporary file as the instance's own when state.bin does not exist yet.
            _ownedTemporary = temporary;
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                file.Write(protectedPayload);
                file.Flush(true);
            }
            Safe(StatePath);
            Safe(temporary);
            // beforeCommit runs while the lock is held and before the state changes;
            // BeginOnlineCore uses it to write the online origin first.
            beforeCommit?.Invoke(value);
            if (!current()) throw new LocalFirstUseException("firstUse.context_changed");
            // Re-reads with the temporary file tolerated; record equality with old detects any
            // change since the locked read.
            if (ReadCore(freshWriter, temporary) != old)
                throw new LocalFirstUseException("firstUse.revision_conflict");
            if (!current()) throw new LocalFirstUseException("firstUse.context_changed");
            if (finalCommit is null)
            {
                // Validate requires every stored state to have revision 1 or more, so an old
                // revision of 0 means no state.bin exists and Move is used; otherwise Replace
                // swaps the file in without a backup.
                if (old.Revision == 0) File.Move(temporary, StatePath);
                else File.Replace(temporary, StatePath, null);
                _unwrittenOriginalOwner = false;
            }
            else
            {
                // If finalCommit returns without calling the action, the state file stays
                // unchanged and the temporary file is deleted below, but value is still returned.
                finalCommit(value, () =>
                {
                    if (old.Revision == 0) File.Move(temporary, StatePath);
                    else File.Replace(temporary, StatePath, null);
                    _unwrittenOriginalOwner = false;
                });
            }
            return value;
        }
        catch (Exception error) when (StorageError(error))
        {
            throw new LocalFirstUseException("firstUse.mode_write_failed");
        }
        finally
        {
            // Cleared only while it still names this call's temporary file.
            if (_ownedTemporary == temporary) _ownedTemporary = null;
            if (temporary is not null)
            {
                try { File.Delete(temporary); }
                catch (Exception error) when (StorageError(error)) { }
            }
        }
    }

    /// <summary>
    /// Checks a mode choice that was read from state.bin or is about to be written to it: a
    /// revision from 1 to long.MaxValue - 1, a valid operation id, a UTC SavedAt between the Unix
    /// epoch and now, and one of six phases. Unchosen is not among them, so it never reaches
    /// state.bin.
    /// </summary>
    private void Validate(FirstUseModeChoice value)
    {
        if (value.Revision <= 0
            || value.Revision >= long.MaxValue
            || !LocalFirstUseValidation.Id(value.OperationId)
            || value.SavedAt is null
            || value.SavedAt.Value.Offset != TimeSpan.Zero
            || value.SavedAt < DateTimeOffset.UnixEpoch
            || value.SavedAt > _time.GetUtcNow()
            || value.Phase != "localPending" && value.Phase != "local" && value.Phase != "onlinePending"
                && value.Phase != "online" && value.Phase != "offlinePending" && value.Phase != "offline")
            throw new InvalidDataException();
    }

    /// <summary>
    /// Exceptions of these types are the storage failures that each method maps to its own
    /// LocalFirstUseException code; exceptions of any other type propagate unchanged.
    /// </summary>
    private static bool StorageError(Exception error)
        => error is IOException or InvalidDataException or UnauthorizedAccessException
            or CryptographicException or JsonException or NotSupportedException or System.Security.SecurityException;

    /// <summary>
    /// Walks from the full path up through each ancestor to the volume root. Components that do not
    /// exist are skipped, and any existing one that is a reparse point, such as a symbolic link or
    /// junction, aborts with IOException.
    /// </summary>
    private static void Safe(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if (attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException();
        }
    }

    /// <summary>
    /// Recurses through nested objects and rejects a property name repeated within any one object,
    /// comparing names ordinally; any value that is not an object ends the recursion.
    /// </summary>
    private static void Unique(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return;
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (!names.Add(property.Name)) throw new JsonException();
            Unique(property.Value);
        }
    }

    /// <summary>
    /// Mode files live in a versioned subdirectory of the full root path, while the presence marker
    /// and the vault files sit in the root itself.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetFullPath(root), "first-use-mode-v1");
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    /// <summary>
    /// This cap applies both to encrypted files and to the decrypted JSON.
    /// </summary>
    private const int MaximumBytes = 8 * 1024;
    /// <summary>
    /// True while this instance expects to create the first state file. ReadForInitialization or
    /// SaveCore sets it, and it is cleared once a state file is read or committed.
    /// </summary>
    private volatile bool _unwrittenOriginalOwner;
    /// <summary>
    /// Path of the temporary state file SaveCore is currently writing, or null when none is being
    /// written.
    /// </summary>
    private volatile string? _ownedTemporary;
    private long _reads;

    /// <summary>
    /// Kept outside the mode directory so that deleting that directory leaves the marker in place.
    /// </summary>
    private string PresencePath => Path.Combine(Path.GetDirectoryName(_directory)!, "first-use-mode-present.v1.bin");

    private FirstUseModeChoice AbsentTree(bool originalWriter)
    {
        Safe(PresencePath);
        // A first writer may continue even when the marker exists; for any other instance, a
        // marker without a mode directory means the stored state is gone.
        if (!originalWriter && PresenceExists()) throw new InvalidDataException();
        return FirstUseModeChoice.Unchosen;
    }

    private bool PresenceExists()
    {
        try
        {
            // A directory at the marker path is treated as corrupt; any file there counts as
            // present, whatever its content.
            if (File.GetAttributes(PresencePath).HasFlag(FileAttributes.Directory)) throw new InvalidDataException();
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>
    /// CreateNew fails with IOException if another writer created the marker after the existence
    /// check; the content is fixed text and is never read back.
    /// </summary>
    private void EnsurePresence()
    {
        Safe(PresencePath);
        if (PresenceExists()) return;
        using var stream = new FileStream(PresencePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        stream.Write(Encoding.UTF8.GetBytes("GarreRa.first-use-mode.presence.v1"));
        stream.Flush(true);
    }

    private string OnlineOriginPath => Path.Combine(_directory, "online-origin.bin");

    /// <summary>
    /// Uses the same read path as the other receipts, with the online-origin entropy; null means
    /// there is no origin file.
    /// </summary>
    internal FirstUseOnlineOrigin? ReadOnlineOrigin()
    {
        try
        {
            Safe(OnlineOriginPath);
            FileStream stream;
            try
            {
                stream = new FileStream(OnlineOriginPath, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Delete);
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            using (stream)
            {
                if (stream.Length is <= 0 or > MaximumBytes) throw new InvalidDataException();
                var protectedValue = new byte[(int)stream.Length];
                stream.ReadExactly(protectedValue);
                if (stream.ReadByte() != -1) throw new InvalidDataException();
                var value = ProtectedData.Unprotect(protectedValue, OnlineOriginEntropy,
                    DataProtectionScope.CurrentUser);
                try
                {
                    if (value.Length is <= 0 or > MaximumBytes) throw new InvalidDataException();
                    using var document = JsonDocument.Parse(value, new JsonDocumentOptions { MaxDepth = 4 });
                    Unique(document.RootElement);
                    var stored = JsonSerializer.Deserialize<OnlineOriginDocument>(value, Json)
                        ?? throw new InvalidDataException();
                    if (stored.SchemaVersion != 1 || stored.Value is null) throw new InvalidDataException();
                    ValidateOnlineOrigin(stored.Value);
                    return stored.Value;
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(value);
                }
            }
        }
        catch (Exception error) when (StorageError(error))
        {
            throw new LocalFirstUseException("firstUse.mode_receipt_read_failed");
        }
    }

    internal FirstUseModeChoice BeginOnline(
        FirstUseModeChoice local,
        string operationId,
        Func<bool> current)
        => BeginOnlineCore(local, operationId, current, false);

    internal FirstUseModeChoice BeginResume(
        FirstUseModeChoice offline,
        string operationId,
        Func<bool> current)
        => BeginOnlineCore(offline, operationId, current, true);

    /// <summary>
    /// Moves local, or offline when resuming, to onlinePending. Before the state file is renamed,
    /// beforeCommit writes an online origin that pairs the previous state with the new pending
    /// value and a newly captured owner, with CandidateStarted false. Both predicates also require
    /// state.bin to still equal the previous value.
    /// </summary>
    private FirstUseModeChoice BeginOnlineCore(
        FirstUseModeChoice local,
        string operationId,
        Func<bool> current,
        bool retainSession)
    {
        if (local.Phase != (retainSession ? "offline" : "local"))
            throw new LocalFirstUseException("firstUse.mode_receipt_required");
        return SaveCore(local.Revision, operationId, "onlinePending", () =>
            current() && Read() == local,
            pending => WriteOnlineOrigin(
                new FirstUseOnlineOrigin(local, pending, false, FirstUseRetirementOwner.Capture()),
                () => current() && Read() == local));
    }

    /// <summary>
    /// Sets CandidateStarted on the origin of this pending state once; a second call, or a state or
    /// origin that has changed, throws context_changed. FileMode.Open requires the lock file left
    /// by an earlier state write to exist already.
    /// </summary>
    internal void MarkOnlineCandidateStarted(FirstUseModeChoice pending, Func<bool> current)
    {
        try
        {
            Safe(StatePath + ".lock");
            using var handle = new FileStream(
                StatePath + ".lock",
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.None);
            var origin = ReadOnlineOrigin();
            if (!current() || Read() != pending || origin?.IsFor(pending) != true || origin.CandidateStarted)
                throw new LocalFirstUseException("firstUse.context_changed");
            // The replacement also refreshes Owner, and its predicate checks again that the origin
            // is still the one read under the lock.
            WriteOnlineOrigin(
                origin with { CandidateStarted = true, Owner = FirstUseRetirementOwner.Capture() },
                () => current() && Read() == pending && ReadOnlineOrigin() == origin);
        }
        catch (Exception error) when (StorageError(error))
        {
            throw new LocalFirstUseException("firstUse.mode_receipt_write_failed");
        }
    }

    /// <summary>
    /// Leaves onlinePending for the phase the online attempt started from: offline when the
    /// origin's local value was offline, otherwise local. The predicate requires the origin to
    /// belong to this pending state, so with no origin file the save fails with context_changed.
    /// </summary>
    internal FirstUseModeChoice ReturnFromOnline(
        FirstUseModeChoice pending,
        string operationId,
        Func<bool> current)
    {
        var origin = ReadOnlineOrigin();
        var selected = origin?.Local.Phase == "offline" ? "offline" : "local";
        return SaveCore(pending.Revision, operationId, selected, () =>
            current() && Read() == pending && (ReadOnlineOrigin()?.IsFor(pending) ?? false),
            returningFromOnline: true);
    }

    /// <summary>
    /// Takes no lock of its own; both callers in this class run it while holding state.bin.lock. It
    /// keeps the same temporary-then-rename sequence as the other writers.
    /// </summary>
    private void WriteOnlineOrigin(FirstUseOnlineOrigin value, Func<bool> current)
    {
        string? temporary = null;
        try
        {
            ValidateOnlineOrigin(value);
            Safe(OnlineOriginPath);
            var existing = ReadOnlineOrigin();
            if (!current()) throw new LocalFirstUseException("firstUse.context_changed");
            var payload = JsonSerializer.SerializeToUtf8Bytes(new OnlineOriginDocument(1, value), Json);
            byte[] protectedPayload;
            try
            {
                protectedPayload = ProtectedData.Protect(payload, OnlineOriginEntropy,
                    DataProtectionScope.CurrentUser);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payload);
            }
            if (protectedPayload.Length > MaximumBytes) throw new InvalidDataException();
            temporary = Path.Combine(_directory, Guid.NewGuid().ToString("N") + ".online.tmp");
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                4096, FileOptions.WriteThrough))
            {
                file.Write(protectedPayload);
                file.Flush(true);
            }
            Safe(OnlineOriginPath);
            Safe(temporary);
            // Aborts if the origin file has changed since it was read above.
            if (!current() || ReadOnlineOrigin() != existing)
                throw new LocalFirstUseException("firstUse.context_changed");
            if (existing is null) File.Move(temporary, OnlineOriginPath);
            else File.Replace(temporary, OnlineOriginPath, null);
        }
        catch (Exception error) when (StorageError(error))
        {
            throw new LocalFirstUseException("firstUse.mode_receipt_write_failed");
        }
        finally
        {
            if (temporary is not null)
            {
                try { File.Delete(temporary); }
                catch (Exception error) when (StorageError(error)) { }
            }
        }
    }

    /// <summary>
    /// An origin is accepted only when Local is local or offline, and Pending is onlinePending
    /// exactly one revision later, with a different operation id and a SavedAt no earlier than
    /// Local's. The owner must also have a positive process id and a UTC start between the Unix
    /// epoch and now. For example, a local state at revision 5 pairs only with a pending state at
    /// revision 6.
    /// </summary>
    private void ValidateOnlineOrigin(FirstUseOnlineOrigin value)
    {
        if (value.Local is null || value.Pending is null || value.Owner is null) throw new InvalidDataException();
        Validate(value.Local);
        Validate(value.Pending);
        if ((value.Local.Phase is "local" or "offline")
            && value.Pending.Phase == "onlinePending"
            && value.Pending.Revision == value.Local.Revision + 1
            && value.Pending.OperationId != value.Local.OperationId
            && value.Pending.SavedAt >= value.Local.SavedAt
            && value.Owner.ProcessId > 0
            && value.Owner.StartedAt.Offset == TimeSpan.Zero
            && value.Owner.StartedAt >= DateTimeOffset.UnixEpoch
            && value.Owner.StartedAt <= _time.GetUtcNow())
            return;
        throw new InvalidDataException();
    }
}
