/*
 * Declares notification delivery channels, the stages a delivery passes through, audio asset
 * tiers, and a reader of community notifications for an owner and generation.
 */
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Achievements;
using GarreRa.HostRuntime.Communities;
using GarreRa.HostRuntime.Friends;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Notifications;

internal enum NotificationDeliveryChannel
{
    Audio,
    Desktop,
    Activity,
    ExecHangarAudio,
    RallyHotkey
}

/// <summary>
/// NoFreshEvent is 0 and is the default stage. The members run from event detection through
/// filtering and throttling to native acceptance or failure.
/// </summary>
internal enum NotificationDeliveryStage
{
    NoFreshEvent,
    FreshEvent,
    SourceMuted,
    ChannelDisabled,
    EnvironmentSuppressed,
    Throttled,
    CueUnavailable,
    NativeAccepted,
    NativeRejected,
    Failed,
    Stale,
    BaselineEstablished,
    ContractUnavailable,
    InvalidResponse,
    NonAdvancingSnapshot,
    ContinuityReset,
    NativeLifecycle
}

/// <summary>
/// The tiers are explicitly numbered 1 to 3, so default(NotificationAudioAssetTier) is 0, which is
/// not a named member. Comparing tiers numerically ranks Approved above Candidate above Fallback.
/// </summary>
internal enum NotificationAudioAssetTier
{
    Fallback = 1,
    Candidate = 2,
    Approved = 3
}

internal interface ICommunityNotificationReader
{
    Task<CommunityNotificationFeed> ReadNotificationsAsync(
        BridgeAccountContext owner,
        long generation,
        CancellationToken token);
}
