using System.Text.RegularExpressions;

namespace GarreRa.Core.Profiles;

/// <summary>
/// The single owner of personal-profile showcase limits, ID grammar and deterministic normalization.
/// </summary>
public static class PersonalProfileShowcasePolicy
{
    public const int MaximumShowcases = 64;
    public const int MaximumAchievements = 9;
    /// <summary>At most one ship id in a favorite-extra selection.</summary>
    public const int MaximumFavoriteExtra = 1;
    public const string FavoriteShipsModule = "favorite-ships";
    public const int MaximumFavoriteModules = 3;

    /// <summary>
    /// The suffix runs from 1 to 9999 with no leading zero, so favorite-ships-12 matches but
    /// favorite-ships-0 and favorite-ships-012 do not. \z also rejects a trailing newline.
    /// </summary>
    private const string FavoriteModulePattern = "\\Afavorite-ships-[1-9][0-9]{0,3}\\z";
    /// <summary>
    /// One to 64 characters, lower-case only, not starting with a hyphen.
    /// </summary>
    private const string AchievementPattern = "\\A[a-z0-9][a-z0-9-]{0,63}\\z";

    public static bool IsShowcaseId(string id) => id is
        FavoriteShipsModule or "hangar-summary" or "skilled-roles" or "gameplay-time" or "organizations" or
        "achievements" or "trade-card" || Regex.IsMatch(id ?? "", FavoriteModulePattern, RegexOptions.CultureInvariant);
    public static bool IsAchievementId(string id) => Regex.IsMatch(id ?? "", AchievementPattern, RegexOptions.CultureInvariant);

    /// <summary>Drops null entries and foreign (unknown-module) ids, lower-cases ids, removes
    /// duplicates and caps the list. Returns null only when the input was null (nothing posted).</summary>
    public static PersonalProfileShowcaseContract[]? NormalizeShowcases(IEnumerable<PersonalProfileShowcaseContract?>? values) =>
        values?.Where(value => value is not null)
            .Select(value => value! with { Id = (value.Id ?? "").Trim().ToLowerInvariant() })
            .Where(value => IsShowcaseId(value.Id)).DistinctBy(value => value.Id, StringComparer.Ordinal)
            .Take(MaximumShowcases).ToArray();

    /// <summary>
    /// Entries are neither trimmed nor lower-cased, so "Ace" is dropped rather than folded, and
    /// null fails the pattern. Duplicates are removed before the cap, so they never take one of the
    /// 9 slots.
    /// </summary>
    public static string[]? NormalizeAchievements(IEnumerable<string>? values) =>
        values?.Where(IsAchievementId).Distinct(StringComparer.Ordinal).Take(MaximumAchievements).ToArray();

    /// <summary>
    /// Unlike normalization, ids are checked as posted, so "Hangar-Summary" or a padded id fails
    /// here.
    /// </summary>
    public static bool ValidShowcases(IReadOnlyList<PersonalProfileShowcaseContract?>? values) =>
        values is null || (values.Count <= MaximumShowcases && values.All(value => value is not null &&
            IsShowcaseId(value.Id)) && values.Select(value => value!.Id).Distinct(StringComparer.Ordinal).Count() == values.Count);

    public static bool ValidAchievements(IReadOnlyList<string>? values) =>
        values is null || (values.Count <= MaximumAchievements && values.All(IsAchievementId) &&
            values.Distinct(StringComparer.Ordinal).Count() == values.Count);

    // -- Favorite-ship extra modules ---------------------------------------------------

    /// <summary>Ship-instance id form: 32 hex digits, in either case.</summary>
    public static bool IsShipInstanceId(string id) =>
        id is { Length: 32 } && Guid.TryParseExact(id, "N", out _);

    /// <summary>Deterministic favorite-extra normalization: well-formed ids only, duplicates removed
    /// case-insensitively, first occurrence kept, capped. Ids already selected by any of
    /// <paramref name="modules"/> are dropped (a ship appears in one favorite-ships module
    /// only). Null when nothing posted.</summary>
    public static string[]? NormalizeFavoriteExtra(IEnumerable<string?>? values,
        IEnumerable<PersonalProfileModuleContract?>? modules)
    {
        if (values is null) return null;
        var used = ModuleSelections(modules);
        // Ids a module holds are removed before Distinct and Take, so they never use up the single
        // slot.
        return values.Where(id => IsShipInstanceId(id!)).Where(id => !used.Contains(id!))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(MaximumFavoriteExtra).ToArray()!;
    }

    /// <summary>Favorite-extra grammar: at most one id, each a well-formed instance id, listed once
    /// (case-insensitively). The module-side rule — never one a module holds — is checked against
    /// <paramref name="modules"/>.</summary>
    public static bool ValidFavoriteExtra(IReadOnlyList<string?>? values,
        IEnumerable<PersonalProfileModuleContract?>? modules)
    {
        if (values is null) return true;
        var used = ModuleSelections(modules);
        return values.Count <= MaximumFavoriteExtra && values.All(id => IsShipInstanceId(id!)) &&
            !values.Any(id => used.Contains(id!)) &&
            values.Distinct(StringComparer.OrdinalIgnoreCase).Count() == values.Count;
    }

    public static bool IsFavoriteModule(string? id) => id == FavoriteShipsModule ||
        Regex.IsMatch(id ?? "", FavoriteModulePattern, RegexOptions.CultureInvariant);

    /// <summary>Favorite-ship modules the wearer holds, from module rows then showcase rows, first
    /// occurrence kept. None means the ordinary one.</summary>
    private static List<string> FavoriteModulesHeld(IEnumerable<PersonalProfileModuleContract?>? modules,
        IEnumerable<PersonalProfileShowcaseContract?>? showcases)
    {
        // Ids are trimmed and lower-cased first because IsFavoriteModule matches case-sensitively.
        var held = (modules ?? Array.Empty<PersonalProfileModuleContract?>())
            .Where(module => module is not null)
            .Select(module => (module!.Id ?? "").Trim().ToLowerInvariant())
            .Concat((showcases ?? Array.Empty<PersonalProfileShowcaseContract?>())
                .Where(showcase => showcase is not null)
                .Select(showcase => (showcase!.Id ?? "").Trim().ToLowerInvariant()))
            .Where(module => IsFavoriteModule(module))
            .Distinct(StringComparer.Ordinal).ToList();
        // With no favorite module held, the plain favorite-ships key is the only one accepted.
        return held.Count == 0 ? [FavoriteShipsModule] : held;
    }

    /// <summary>Keeps, in held-module order, one well-formed ship id per favorite module the wearer
    /// holds, skipping ids that any module already selects or an earlier key took. Null in, null out.</summary>
    public static Dictionary<string, string>? NormalizeFavoriteExtras(
        IReadOnlyDictionary<string, string?>? values,
        IEnumerable<PersonalProfileModuleContract?>? modules,
        IEnumerable<PersonalProfileShowcaseContract?>? showcases)
    {
        if (values is null) return null;
        var held = FavoriteModulesHeld(modules, showcases);
        var used = ModuleSelections(modules);
        var normalized = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (rawId, rawShip) in values)
        {
            // Keys are trimmed and lower-cased, and when two keys fold to the same id only the
            // first in enumeration order is kept. Ship ids are not trimmed, so padded ones fail
            // the instance-id check.
            if (rawId is not null && rawShip is not null) normalized.TryAdd(rawId.Trim().ToLowerInvariant(), rawShip);
        }
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Walking the held modules rather than the input keeps the result order fixed whatever
        // order the keys came in.
        foreach (var id in held)
        {
            // used.Add both tests and records the ship, case-insensitively, so a ship that a
            // module already selects, or that an earlier held key took, is skipped for every later
            // key.
            if (!normalized.TryGetValue(id, out var ship) || !IsShipInstanceId(ship) || !used.Add(ship)) continue;
            result[id] = ship;
            if (result.Count == Math.Max(MaximumFavoriteModules, held.Count)) break;
        }
        return result;
    }

    /// <summary>Exact validity of an extras map: keys among the wearer's held favorite modules,
    /// well-formed instance ids, and no ship that any module already selects or another key holds.</summary>
    public static bool ValidFavoriteExtras(IReadOnlyDictionary<string, string?>? values,
        IEnumerable<PersonalProfileModuleContract?>? modules,
        IEnumerable<PersonalProfileShowcaseContract?>? showcases)
    {
        if (values is null) return true;
        var held = FavoriteModulesHeld(modules, showcases);
        var used = ModuleSelections(modules);
        // Keys must already be exact lower-case held ids, and used.Add rejects a ship repeated
        // across two keys. The cap is the larger of 3 and the held count, so 5 held modules allow
        // 5 entries.
        return values.Count <= Math.Max(MaximumFavoriteModules, held.Count)
            && values.All(pair => held.Contains(pair.Key, StringComparer.Ordinal)
                && IsShipInstanceId(pair.Value!) && used.Add(pair.Value!));
    }

    /// <summary>
    /// Null rows, null id lists and null ids are skipped; the ids are not checked for form.
    /// </summary>
    private static HashSet<string> ModuleSelections(IEnumerable<PersonalProfileModuleContract?>? modules) =>
        new((modules ?? Array.Empty<PersonalProfileModuleContract?>())
            .Where(module => module is not null)
            .SelectMany(module => module!.FavoriteShipIds ?? Array.Empty<string>())
            .Where(id => id is not null), StringComparer.OrdinalIgnoreCase);
}
