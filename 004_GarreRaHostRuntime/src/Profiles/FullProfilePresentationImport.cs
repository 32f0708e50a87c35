/*
 * Converts a legacy profile migration view into a new local profile, and fails with a
 * `LocalProfileException` whenever the stored choices and presentation do not line up exactly.
 * Favourite ship codes are resolved against the hangar snapshot, modules are ordered into a
 * layout, the activity rhythm label is mapped to a key, and the availability settings are checked.
 * The finished content then goes through `LocalPersonalProfileStore.Validate` before it is
 * returned.
 */
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Profiles;

internal static class FullProfilePresentationImport
{
    internal static LocalProfileContent Project(
        GarreRa.HostRuntime.Auth.LegacyProfileMigrationView view,
        GarreRa.HostRuntime.Hangar.LocalHangarSnapshot? hangar)
    {
        var presentation = view.Presentation;
        var content = presentation?.Content;
        var choices = view.Choices;
        // Only version-2 choices that keep the legacy call sign are accepted, with an empty,
        // non-null reselection list. Their module ids must match the content modules in the same
        // order.
        if (choices == null || choices.Version != 2 || !choices.UseLegacyCallSign
            || choices.NeedsReselection is not { Length: 0 }
            || presentation is null || content is null
            || content.Modules is null || content.FavoriteShipCodes is null || content.SkilledRoles is null
            || content.SupportCapabilities is null || content.ParticipationInterests is null
            || !choices.Modules.SequenceEqual(content.Modules.Select(m => m.Id))
            || !choices.ReplaceModules.SequenceEqual(choices.Modules)
            || view.SelectedContent is not null)
        {
            throw new LocalProfileException("profile_local.invalid_request");
        }

        var ids = new List<string>();
        foreach (var code in content.FavoriteShipCodes)
        {
            // The hangar is checked inside the loop, so an empty favourites list imports even
            // without a usable snapshot.
            if (hangar is null || hangar.Partial || hangar.Revision <= 0)
            {
                throw new LocalProfileException("profile_local.import_reselection_required");
            }
            // A code matches by ship id or pledge key across current and former ships, and
            // Distinct collapses repeats of one id. A code that hits two different ids fails
            // below.
            var matches = hangar.Ships.Concat(hangar.FormerShips ?? [])
                .Where(s => s.Id == code || s.PledgeKey == code)
                .Select(s => s.Id).Distinct().ToArray();
            // A code is rejected if it is ambiguous, matches nothing, or resolves to an id an
            // earlier code already claimed.
            if (matches.Length != 1 || ids.Contains(matches[0]))
            {
                throw new LocalProfileException("profile_local.import_reselection_required");
            }
            ids.Add(matches[0]);
        }

        // Only the "favorite-ships" module carries the resolved ids. Every other layout entry gets
        // null.
        var layout = content.Modules.OrderBy(m => m.Order).Select(m => new LocalProfileLayout(
            m.Id, m.Span, m.IsVisible, m.Position,
            m.Id == "favorite-ships" ? ids.ToArray() : null)).ToArray();
        if (ids.Count > 0 && !layout.Any(m => m.Id == "favorite-ships"))
        {
            throw new LocalProfileException("profile_local.import_reselection_required");
        }
        var rhythm = content.ActivityRhythm switch
        {
            "休闲" => "casual",
            "稳定活跃" => "regular",
            "高频活跃" => "intensive",
            "周末为主" => "weekends",
            "不固定" => "irregular",
            _ => throw new LocalProfileException("profile_local.invalid_request")
        };
        // Shown online time needs windows and a time zone. Windows kept while online time is
        // hidden require reselection instead.
        if ((content.ShowOnlineTime && (content.AvailabilityWindows is not { Length: > 0 } || string.IsNullOrWhiteSpace(content.AvailabilityTimeZoneId))) ||
            (!content.ShowOnlineTime && content.AvailabilityWindows is { Length: > 0 }))
        {
            throw new LocalProfileException(content.ShowOnlineTime
                ? "profile_local.invalid_request"
                : "profile_local.import_reselection_required");
        }
        var availability = content.ShowOnlineTime
            ? content.AvailabilityWindows.Select(w =>
                new LocalProfileTimeWindow(w.Days, w.StartTime, w.EndTime)).ToArray()
            : [];
        var imported = new LocalProfileContent(
            presentation.CallSign,
            content.Introduction,
            presentation.AvatarStyle,
            presentation.WallpaperId,
            layout,
            ids,
            new LocalProfilePlayStyle(
                content.SkilledRoles,
                content.ParticipationInterests,
                content.SupportCapabilities),
            new LocalProfileSchedule(
                content.AvailabilityTimeZoneId ?? "",
                rhythm,
                availability),
            true,
            null,
            null,
            null,
            null);
        LocalPersonalProfileStore.Validate(imported);
        return imported;
    }
}
