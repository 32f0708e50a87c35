/*
 * Checks a JSON member-identity document against the exact set of member ids the caller asked for,
 * and turns it into a map keyed by member id. Parse first checks the envelope: schema version 1, a
 * matching source reference, and a members array with one row per requested id. It then checks
 * each row's shape and its state-dependent fields. Any breach throws the one exception built by
 * Invalid with the Unavailable code, so callers get the whole map or nothing.
 */
using System.Text;
using System.Text.Json;

namespace GarreRa.HostRuntime.OfficialFleet;

internal sealed record OfficialFleetMemberIdentity(
    long MemberId, string State, string? BusinessSubjectId = null,
    string? Callsign = null, string? AvatarImageData = null)
{
    internal const string Unavailable = "official_fleet.identity_unavailable";
    internal static GarreRa.HostRuntime.Account.AccountBridgeHostException Invalid() =>
        new(Unavailable, false);
    // Visible identity must carry one valid opaque subject and callsign in the
    // same row; every non-visible row carries none of subject, callsign or avatar.
    // Avatar data is display-only and is never an identity key.
    internal static IReadOnlyDictionary<long, OfficialFleetMemberIdentity> Parse(
        JsonElement root, string sourceRef, IReadOnlyCollection<long> requested)
    {
        // The root must be an object whose property names are exactly these three, with no extras
        // and no repeats.
        RequireProperties(root, new[] { "schemaVersion", "sourceRef", "members" });
        // The length check and the per-row id checks together force a one-to-one match. Repeated
        // requested ids can never pass: for requested [5, 5], two rows are needed, but the set
        // holds only 5 and a second 5 is refused.
        if (root.GetProperty("schemaVersion").GetInt32() != 1
            || root.GetProperty("sourceRef").GetString() != sourceRef
            || root.GetProperty("members") is not { ValueKind: JsonValueKind.Array } members
            || members.GetArrayLength() != requested.Count) throw Invalid();
        HashSet<long> expected = requested.ToHashSet();
        var result = new Dictionary<long, OfficialFleetMemberIdentity>();
        foreach (JsonElement member in members.EnumerateArray())
        {
            RequireProperties(member, new[] { "memberId", "state" }, new[] {
                "businessSubjectId", "callsign", "avatarImageData" });
            long id = member.GetProperty("memberId").GetInt64();
            string state = member.GetProperty("state").GetString()!;
            // ContainsKey rejects a member id that appears in two rows. Only the three listed
            // states are accepted.
            if (!expected.Contains(id) || result.ContainsKey(id)
                || state is not ("unlinked" or "visible" or "restricted")) throw Invalid();
            string? subject = OptionalString(member, "businessSubjectId");
            string? callsign = OptionalString(member, "callsign");
            string? avatar = OptionalString(member, "avatarImageData");
            // For unlinked and restricted rows, any subject, callsign or avatar at all fails, even
            // though the row is otherwise valid.
            if (state is not "visible")
            {
                if (subject is not null || callsign is not null || avatar is not null) throw Invalid();
            }
            else
            {
                // The subject is "fenlaria-v1:" plus 64 lowercase hex characters, 12 + 64 = 76.
                bool validSubject = subject is { Length: 76 }
                    && subject.StartsWith("fenlaria-v1:", StringComparison.Ordinal)
                    && subject.AsSpan(12).IndexOfAnyExcept("0123456789abcdef") < 0;
                // The callsign must be 1 to 128 characters long, with no surrounding whitespace
                // and no control characters. For example, " Ace" fails the Trim comparison.
                bool validCallsign = callsign is { Length: > 0 and <= 128 }
                    && callsign == callsign.Trim() && !callsign.Any(char.IsControl);
                if (!validSubject || !validCallsign) throw Invalid();
                // The avatar must be at most 4096 characters and already equal to its normalized
                // form at 3072. Input that Normalize would change is refused, not rewritten.
                if (avatar is not null && (avatar.Length > 4096
                    || GarreRa.HostRuntime.PartyRooms.RoomAvatarProjection.Normalize(avatar, 3072) != avatar)) throw Invalid();
            }
            // Add cannot hit a duplicate key here, because ContainsKey was checked above.
            result.Add(id, new(id, state, subject, callsign, avatar));
        }
        return result;
    }
    /// <summary>
    /// An absent property and an explicit JSON null both come back as null.
    /// </summary>
    private static string? OptionalString(JsonElement row, string key) =>
        row.TryGetProperty(key, out var value) && value.ValueKind is not JsonValueKind.Null
            ? value.GetString() : null;
    /// <summary>
    /// Property names are compared ordinally. Repeated names in one object fail the Distinct count.
    /// When no optional list is given, any name outside the required list fails.
    /// </summary>
    private static void RequireProperties(
        JsonElement value, string[] required, string[]? optional = null)
    {
        if (value.ValueKind is not JsonValueKind.Object) throw Invalid();
        var names = value.EnumerateObject().Select(p => p.Name).ToArray();
        if (names.Distinct(StringComparer.Ordinal).Count() != names.Length
            || required.Any(n => !names.Contains(n))
            || names.Any(n => !required.Contains(n) && optional?.Contains(n) != true))
            throw Invalid();
    }
}
