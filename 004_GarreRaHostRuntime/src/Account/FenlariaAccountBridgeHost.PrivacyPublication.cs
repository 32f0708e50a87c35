using System.Text.Json;
using GarreRa.HostRuntime.Privacy;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The privacy publication of the signed-in account: its two lanes
/// (<see cref="PrivacyPublicationPair"/>) send the account's activity to the relay, each lane on
/// its own path (api/privacy/v1/publication/ordinary and /official), every five seconds when it
/// changed, its presence only while the presence visibility chosen on this device shows the
/// player. Sharing is applied at each sign-in and each change of the game identity, at the
/// revision of that visibility; sign-out, local and offline mode withdraw it
/// (<see cref="StopSharingAsync"/>).
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost
{
    private const string PublicationRoute = "api/privacy/v1/publication/";
    private PrivacyPublicationPair _publication = null!;
    private LocalPrivacyStore _privacy = null!;

    private void StartPrivacyPublication(LocalPrivacyStore privacy)
    {
        _privacy = privacy;
        _publication = new(privacy, PublicationInput, SendPublicationAsync);
        AccountChanged += ApplyPublication;
        GameIdentityChanged += ApplyPublication;
    }

    private void ApplyPublication(long generation)
    {
        if (PublicationInput() is { } input && input.Generation == generation)
            _ = _publication.ApplyAsync(input.Owner, generation, _privacy.ReadVisibility().Revision, CancellationToken.None);
    }

    private Task SendPublicationAsync(PrivacyPublicationInput input, JsonElement payload, CancellationToken token) =>
        SharingAsync(input.Owner, input.Generation, HttpMethod.Post, PublicationRoute + payload.GetProperty("lane").GetString(), payload, token);
}
