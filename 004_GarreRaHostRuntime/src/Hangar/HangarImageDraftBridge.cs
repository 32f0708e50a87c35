/*
 * Keeps at most one pending image draft for a hangar ship, tied to an account context, a
 * generation and a reference string. TakePrepared runs under `_sync`. It checks that the owner is
 * still current and that the draft matches the reference. It also checks that the ship is
 * unchanged at the draft's inventory revision and that image data exists. It then returns a
 * PreparedImage and drops the draft, so each draft is handed out once. Invalidate and Dispose also
 * drop the draft, cancel the current scope and clear the picker, and all three share `_draft`,
 * `_scope` and `_disposed` under the same lock.
 */
using GarreRa.HostRuntime.Communities;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Hangar;

internal sealed partial class HangarImageDraftBridge : IDisposable
{
    private ICommunityLogoPicker picker;
    private Func<(BridgeAccountContext Account, long Generation)> owner;
    private Func<BridgeAccountContext, LocalHangarSnapshot> inventory;
    private LocalHangarStore? store;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _sync = new();
    /// <summary>
    /// Replaced on every Invalidate, and the previous source is cancelled at that point.
    /// </summary>
    private CancellationTokenSource _scope = new();
    /// <summary>
    /// Holds the single pending selection, and only code holding `_sync` reads or writes it.
    /// </summary>
    private Draft? _draft;
    private bool _disposed;

    public HangarImageDraftBridge(
        ICommunityLogoPicker picker,
        Func<(BridgeAccountContext Account, long Generation)> owner,
        Func<BridgeAccountContext, LocalHangarSnapshot> inventory,
        LocalHangarStore? store = null
    )
    {
        this.picker = picker;
        this.owner = owner;
        this.inventory = inventory;
        this.store = store;
    }

    internal PreparedImage TakePrepared(
        BridgeAccountContext context,
        long generation,
        string reference
    )
    {
        lock (_sync)
        {
            RequireCurrent(context, generation);

            Draft value = RequireDraft(context, generation, reference);

            if (value.ImageData is null)
            {
                throw new LocalHangarStoreException(
                    "hangar.image_not_prepared",
                    "Image needs confirmation."
                );
            }

            // Checked again because RequireDraft called the external inventory delegate, during
            // which the owner could have moved on.
            RequireCurrent(context, generation);

            PreparedImage prepared = new(
                value.Ship,
                value.Revision,
                value.ImageData
            );

            // Consumes the draft, so a second call with the same reference fails with
            // `hangar.image_draft_expired`.
            _draft = null;

            picker.Clear();

            return prepared;
        }
    }

    private Draft RequireDraft(
        BridgeAccountContext context,
        long generation,
        string reference
    )
    {
        Draft? value = _draft;

        if (
            value is null
            || value.Owner != context
            || value.Generation != generation
            || value.Reference != reference
        )
        {
            throw new LocalHangarStoreException(
                "hangar.image_draft_expired",
                "Image selection expired."
            );
        }

        // Looks up the ship at the revision the draft was made against, so any inventory change
        // since then is rejected rather than saved over.
        LocalHangarShip found = RequireShip(
            context,
            value.Revision,
            value.Ship.Id
        );

        // Even at the same revision, a ship that differs from the captured one under `!=` counts
        // as a conflict.
        if (found != value.Ship)
        {
            throw new LocalHangarStoreException(
                "hangar.revision_conflict",
                "Inventory changed."
            );
        }

        return value;
    }

    private LocalHangarShip RequireShip(
        BridgeAccountContext context,
        long revision,
        string id
    )
    {
        LocalHangarSnapshot current = inventory(context);

        // A negative revision is rejected outright, and any other mismatch with the live snapshot
        // means the inventory moved on.
        if (revision < 0L || current.Revision != revision)
        {
            throw new LocalHangarStoreException(
                "hangar.revision_conflict",
                "Inventory changed."
            );
        }

        // `Take(2)` stops after a second match, which is enough to tell "exactly one" apart from
        // "missing" or "duplicated id".
        LocalHangarShip[] found = current
            .Ships.Where(ship => ship.Id == id)
            .Take(2)
            .ToArray();

        if (found.Length != 1)
        {
            throw new LocalHangarStoreException(
                "hangar.image_ship_unavailable",
                "Ship unavailable."
            );
        }

        return found[0];
    }

    private void RequireCurrent(
        BridgeAccountContext context,
        long generation,
        CancellationToken token = default
    )
    {
        // With the default token this never throws, so only the disposed and owner checks apply.
        token.ThrowIfCancellationRequested();

        // After disposal, callers see the same `hangar.account_changed` code as for a switched
        // account.
        if (_disposed)
            throw new LocalHangarStoreException(
                "hangar.account_changed",
                "Account changed."
            );

        var current = owner();
        if (current.Account != context || current.Generation != generation)
            throw new LocalHangarStoreException(
                "hangar.account_changed",
                "Account changed."
            );
    }

    private static bool ValidImage(string? data)
    {
        // The prefix is 22 characters, so the length must exceed 22 to carry any payload. For
        // example, the prefix plus "AA" (length 24) passes, while the bare prefix fails.
        return data is { Length: > 22 and <= 700_000 }
            && data.StartsWith(
                "data:image/png;base64,",
                StringComparison.Ordinal
            );
    }

    private static BridgeDispatchBatch Ok(BridgeEnvelope request, object value)
    {
        return new BridgeDispatchBatch(
            BridgeEnvelope.Response(request, value),
            []
        );
    }

    private static BridgeDispatchBatch Error(
        BridgeEnvelope request,
        string code
    )
    {
        // Every failure carries the same generic message, so only `code` tells errors apart.
        return new BridgeDispatchBatch(
            BridgeEnvelope.ErrorResponse(
                request,
                new BridgeError(code, "Hangar image request failed.")
            ),
            []
        );
    }

    internal void Invalidate()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            // The new scope is installed before the old one is cancelled, so `_scope` always
            // refers to an uncancelled source while the bridge is live.
            CancellationTokenSource old = _scope;
            _scope = new();
            _draft = null;
            old.Cancel();
            picker.Clear();
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            // Runs while `_disposed` is still false, so its early return does not skip the
            // cleanup. The lock is re-entered on the same thread.
            Invalidate();
            _disposed = true;
            // Cancels the fresh scope that Invalidate just created.
            _scope.Cancel();
            picker.Dispose();
        }
    }

    /// <summary>
    /// A null `ImageData` makes TakePrepared reject the draft with `hangar.image_not_prepared`.
    /// </summary>
    private sealed record Draft(
        BridgeAccountContext Owner,
        long Generation,
        long Revision,
        LocalHangarShip Ship,
        string SourceRef,
        string Reference,
        string? ImageData
    );

    internal sealed record PreparedImage(
        LocalHangarShip Ship,
        long Revision,
        string ImageData
    );

    internal static readonly string[] Requests =
    [
        "hangarImage.pick",
        "hangarImage.crop",
        "hangarImage.clear",
        "hangarImage.save",
        "hangarImage.read",
        "hangarImage.restore"
    ];
}
