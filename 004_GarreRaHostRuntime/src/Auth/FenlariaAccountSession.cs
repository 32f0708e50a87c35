/*
 * Validates legacy profile import choices and checks a selected profile presentation against the
 * stored choices. Matches first rebuilds a LegacyProfileImportSelection from the stored choices
 * and runs its Validate. It then checks the presented modules, the call sign and the three role
 * lists against those choices. Every failed check returns false instead of throwing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.Core;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Auth;

public sealed record LegacyProfileSelectedModule(string Id, int Span);

/// <summary>Selected profile presentation that is checked against the
/// stored import choices.</summary>
public sealed record LegacyProfileSelectedContent(
    string? CallSign,
    LegacyProfileSelectedModule[]? Modules,
    string[]? SkilledRoles,
    string[]? SupportCapabilities,
    string[]? ParticipationInterests)
{
    /// <summary>Revalidates this presentation against the stored import choices.</summary>
    public bool Matches(LegacyProfileImportChoices choices)
    {
        // Only four fields are passed, so the receipt is null and ReplaceAllDisplayContent is
        // false. Validate therefore also demands at least one module or identity flag, and its
        // ArgumentException becomes false.
        try { new LegacyProfileImportSelection(choices.Modules, choices.ReplaceModules, choices.UseLegacyCallSign, choices.UseLegacyAvatar).Validate(); }
        catch (ArgumentException) { return false; }
        // Presented modules must pair with the stored ones in the same order, compared ordinally,
        // and each Span must be 1 to 3. For example, stored ["favorite-ships","hangar-summary"]
        // shown in reverse order fails.
        if (Modules is null || choices.Modules is null ||
            Modules.Length != choices.Modules.Length ||
            Modules.Any(m => m is null || m.Span is < 1 or > 3) ||
            !Modules.Select(m => m.Id).SequenceEqual(choices.Modules, StringComparer.Ordinal)) return false;
        // With the legacy call sign chosen, it must be non-blank, at most 32 characters and free
        // of control characters. Otherwise it must be null.
        if (choices.UseLegacyCallSign
            ? string.IsNullOrWhiteSpace(CallSign) || CallSign!.Length > 32 || CallSign.Any(char.IsControl)
            : CallSign is not null) return false;
        // The role lists belong to the skilled-roles module. Without that module, all three must
        // be null.
        if (!Array.Exists(choices.Modules, m => string.Equals(m, "skilled-roles", StringComparison.Ordinal)))
            return SkilledRoles is null && SupportCapabilities is null && ParticipationInterests is null;
        return ValidStrings(SkilledRoles) && ValidStrings(SupportCapabilities) && ValidStrings(ParticipationInterests);
    }
    /// <summary>
    /// A null entry fails through IsNullOrWhiteSpace. Nine entries, or two equal ones, also fail.
    /// </summary>
    internal static bool ValidStrings(string[]? values) =>
        values is not null && values.Length <= 8 && values.Distinct(StringComparer.Ordinal).Count() == values.Length &&
        values.All(v => !string.IsNullOrWhiteSpace(v) && v.Length <= 80 && !v.Any(char.IsControl));
}

public sealed record LegacyProfileImportSelection(
    string[]? Modules, string[]? ReplaceModules, bool UseLegacyCallSign,
    bool UseLegacyAvatar = false,
    string? PreviousCompletedPreviewId = null,
    bool ReplaceAllDisplayContent = false)
{
    /// <summary>Shared import choices: up to three known modules, replacements
    /// only among the chosen modules, and optional identity fields.</summary>
    public void Validate()
    {
        // The receipt is optional, but if present it must be non-blank, at most 64 characters and
        // contain no control characters.
        if (PreviousCompletedPreviewId is not null &&
            (string.IsNullOrWhiteSpace(PreviousCompletedPreviewId) || PreviousCompletedPreviewId.Length > 64 ||
             PreviousCompletedPreviewId.Any(char.IsControl)))
            throw new ArgumentException("Invalid previous import receipt.");
        // ReplaceModules must be a subset of Modules. Replace-all needs everything empty and both
        // flags off. For example, Modules ["skilled-roles"] with ReplaceModules ["favorite-ships"]
        // throws.
        if (!ValidModules(Modules) || !ValidModules(ReplaceModules) ||
            ReplaceModules!.Any(value => !Modules!.Contains(value, StringComparer.Ordinal)) ||
            (ReplaceAllDisplayContent ? Modules!.Length != 0 || ReplaceModules.Length != 0 || UseLegacyCallSign || UseLegacyAvatar
                : Modules!.Length == 0 && !UseLegacyCallSign && !UseLegacyAvatar))
            throw new ArgumentException("Invalid module import selection.");
    }

    /// <summary>
    /// An empty array passes, while null, more than three entries, duplicates or any unknown name
    /// fail.
    /// </summary>
    internal static bool ValidModules(string[]? values)
    {
        if (values is null || values.Length > 3 ||
            values.Distinct(StringComparer.Ordinal).Count() != values.Length) return false;
        return values.All(value => value is "hangar-summary" or "favorite-ships" or "skilled-roles");
    }
}

/// <summary>Stored profile import choices.</summary>
public sealed record LegacyProfileImportChoices(
    int Version,
    string[]? Modules,
    string[]? ReplaceModules,
    bool UseLegacyCallSign,
    string[]? NeedsReselection,
    bool UseLegacyAvatar = false);

public sealed record LegacyProfileMigrationResult(
    LegacyProfileMigrationView View,
    FenlariaOAuthSession? ActiveSession);
