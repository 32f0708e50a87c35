namespace GarreRa.Core.Identity;

/// <summary>
/// The game identity that the platform account reports: its status and the handle as given and
/// as normalised. Handles compare without regard to case.
/// </summary>
public sealed record FenlariaGameIdentitySnapshot(FenlariaGameIdentityStatus Status, string? Handle, string? NormalizedHandle)
{
    public string? CanonicalHandle => (NormalizedHandle ?? Handle)?.Trim().ToLowerInvariant();
}

public sealed record IdentityBindingDecision(IdentityVerificationState State);
