using GarreRa.Core.Identity;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Achievements;
using GarreRa.HostRuntime.Communities;
using GarreRa.HostRuntime.Support;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Host;

internal sealed partial class HostComposition
{
    internal const string IdeaImageCapability = "ideaImage.v1";

    /// <summary>
    /// The achievements of the signed-in account: read from and reported to the relay's
    /// achievement service, awarded from the game event journal's rows, pending reports kept in
    /// the device's outboxes, the confirmed collection kept in the offline account store (which
    /// serves it while offline), the platform's own achievements and their unlocks, and
    /// celebrations handed to <paramref name="celebrations"/> (held while there is none). A change
    /// of the collection or its rarity is the event achievements.changed. The idea image is chosen
    /// with the desktop's <paramref name="logoPicker"/>; without one nothing is picked. A root that
    /// never starts an account host has no achievements.
    /// </summary>
    private void ComposeAchievements(string root, HostSettings settings, AccountBridgeRuntime account,
        FenlariaAccountBridgeHost? host, LocalGameEventJournal journal, IAchievementCelebrationSink? celebrations,
        ICommunityLogoPicker? logoPicker)
    {
        if (host is null) return;
        (BridgeAccountContext? Owner, long Generation) Current() => account.CurrentOverlaySourceScope;
        var delivery = Own(new AchievementCelebrationDelivery(Current, root));
        if (celebrations is not null) delivery.Configure(celebrations);
        // The store takes one writer at a time; the collection and the platform catalog are
        // written one after the other.
        var offline = new OfflineAccountStore(root);
        var offlineWrites = new object();
        AchievementRuntime? runtime = null;
        (string? Tier, int? Basis) Rarity(string id, int rank) =>
            runtime?.ReadRarity(Current())?.ForCelebration(id, rank) ?? default;
        runtime = new AchievementRuntime(new AchievementOutbox(root), Own(new RelayAchievementRemote(settings.RelayOrigin, host)),
            Current, static () => null,
            generation => account.Publish(account.HostEvent(generation, "achievements.changed", new { schemaVersion = 1 })),
            earned: (generation, at) => delivery.FirstEntryEarned(generation, at, Rarity(GarreRa.Core.Achievements.FirstEntryAchievementPolicy.Id, 0)),
            seriesEarned: (generation, id, rank, at) => delivery.SeriesEarned(generation, id, rank, at, rarity: Rarity(id, rank)),
            confirmed: (owner, snapshot, current) => { lock (offlineWrites) offline.ObserveAchievements(owner, snapshot, current); },
            cached: offline.ReadSelectedAchievements,
            cityStore: new CityAchievementOutbox(root), contractStore: new ContractAchievementStore(root),
            contractRecords: new ContractRecordStore(root), startTimer: false) { Network = account.DeviceNetwork };
        runtime.StartDeferredWork();
        Route(runtime, AchievementRuntime.Requests.Contains, AchievementRuntime.Capability);
        // Each arrival at a place the journey achievements know, as the journal's location rows
        // name it, is a city observation under the hash of the account's verified game handle.
        Own(journal.SubscribeNewEntries(entry =>
        {
            var (owner, generation) = Current();
            if (entry is not { EventType: "PlayerLocationChanged", Place: { } place } || owner is null
                || host.CurrentSession?.AuthoritativeGameIdentity is not { } identity
                || IdentityBindingPolicy.Evaluate(identity, null).State != IdentityVerificationState.Verified
                || identity.CanonicalHandle is not { } handle) return;
            runtime.ObserveCity(new(owner, generation, new CityObservation(1, FirstEntryObservation.HashHandle(handle), place.Token, place.Evidence)));
        }));
        // The platform's own achievements: read into the offline account store, their unlocks
        // shown as cards; work for the network runs inside the device's network admission.
        var platform = new FenlariaAchievementClient(host);
        async Task<T> Admitted<T>(Func<CancellationToken, Task<T>> work, CancellationToken token)
        {
            using var lease = account.DeviceNetwork.Enter(token) ?? throw new OperationCanceledException("The network is paused.");
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lease.Token);
            return await work(linked.Token).ConfigureAwait(false);
        }
        var unlocks = Own(new FenlariaAchievementUnlockRuntime(root, Current,
            (context, token) => Admitted(async ct => { await platform.TriggerAsync(context, ct).ConfigureAwait(false); return true; }, token),
            (context, token) => Admitted(async ct =>
            {
                var catalog = await platform.ReadAsync(context, ct).ConfigureAwait(false);
                lock (offlineWrites)
                    offline.ObserveFenlariaAchievements(context, catalog, () => !ct.IsCancellationRequested && Current().Owner == context);
                return catalog;
            }, token),
            (generation, item, receipt) => delivery.FenlariaEarned(generation, item.Id, item.UnlockedAtUtc!.Value,
                FenlariaAchievementPresentation.DisplayName(item), FenlariaAchievementPresentation.Artwork(item), receipt),
            trustedStartedAt: DateTimeOffset.UtcNow,
            summary: (generation, pending) => delivery.FenlariaSummary(generation, [.. pending.Select(p => p.Receipt)], DateTimeOffset.UtcNow)));
        var ideaImage = new AchievementIdeaImageBridge(logoPicker ?? new NoDialogLogoPicker(), () => Current()!);
        Route(new IdeaImageRoute(ideaImage), static name => name is "ideaImage.choose" or "ideaImage.clear", IdeaImageCapability);
        host.AccountChanged += generation =>
        {
            runtime.Invalidate(generation);
            unlocks.Invalidate(generation);
            ideaImage.Invalidate();
            runtime.Wake();
        };
    }

    /// <summary>
    /// Routes the idea image requests to their bridge, which it owns.
    /// </summary>
    private sealed class IdeaImageRoute(AchievementIdeaImageBridge bridge) : IBridgeRequestDispatcher
    {
        public event Action<BridgeEnvelope>? EventReady { add { } remove { } }

        public ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken cancellationToken = default) =>
            bridge.DispatchAsync(request, cancellationToken);

        public void Dispose() => bridge.Dispose();
    }
}
