/*
 * Picks the gameplay recording consent for online play from local first-use state, and reports
 * through identityPending whether the choice waits on a verified identity. The stored consent is
 * returned only when the selected source is confirmed for the active profile, that profile exists,
 * and the verified handle matches it.
 */
using GarreRa.HostRuntime.Presence;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Onboarding;

internal static class OnlineGameplayConsent
{
    /// <summary>
    /// This equals Allowed, so the pending check below treats a stored Allowed the same as Unknown.
    /// </summary>
    private const GameplayRecordingConsent UnchosenLegacyDefault =
        GameplayRecordingConsent.Allowed;

    internal static GameplayRecordingConsent Read(
        string root, string? verifiedHandle, out bool identityPending)
    {
        identityPending = false;
        var store = new LocalFirstUseStore(root);
        LocalFirstUseSnapshot local = store.Read();
        var source = local.Sources.SingleOrDefault(s =>
            s.SourceKey == local.SelectedSourceKey);
        // This returns Allowed when no source is selected, the source has no confirmed profile, it
        // needs fresh game evidence, or another profile is active.
        if (source is not { ConfirmedProfileId: { } profile, NeedsFreshGameEvidence: false }
            || local.ActiveProfileId != profile)
            return GameplayRecordingConsent.Allowed;

        var identity = local.Profiles.SingleOrDefault(p => p.Id == profile);
        if (identity is null) return GameplayRecordingConsent.Allowed;
        // For a blank handle, Unknown is returned. If reading the store throws
        // LocalFirstUseException, identityPending stays false.
        if (string.IsNullOrWhiteSpace(verifiedHandle))
        {
            try
            {
                var consent = new LocalGameplayTimeStore(root).Read(profile).Consent;
                identityPending = consent is
                    GameplayRecordingConsent.Unknown or UnchosenLegacyDefault;
            }
            catch (LocalFirstUseException)
            {
            }
            return GameplayRecordingConsent.Unknown;
        }
        // The handle is trimmed and compared without regard to case, so " Ace " matches "ace". A
        // mismatch gives Allowed.
        if (!string.Equals(identity.Handle, verifiedHandle.Trim(), StringComparison.OrdinalIgnoreCase))
            return GameplayRecordingConsent.Allowed;
        return new LocalGameplayTimeStore(root).Read(profile).Consent;
    }
}
