/*
 * Validates member identity observations and parses strict JSON values for the official fleet.
 * Each observation must carry UTC offsets and a validity window of at most five seconds, and it
 * can also be checked against a current time. The TimeProvider overload supplies that time and
 * turns clock skew into a server clock's time failure. Utc parses strict UTC timestamps,
 * RequireProperties checks an object's property names, and OfficialFleetPublicId reads positive
 * integer ids; malformed input throws the Invalid exception of the identity or read-model type.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using GarreRa.HostRuntime.Account;

namespace GarreRa.HostRuntime.OfficialFleet;

/// <summary>A member identity together with the UTC window in which its observation is valid.</summary>
internal sealed record OfficialFleetMemberIdentityObservation(OfficialFleetMemberIdentity Identity, DateTimeOffset IdentityObservedAtUtc, DateTimeOffset IdentityValidUntilUtc)
{
    /// <summary>Ensures every observation is in UTC with a validity window of at most five seconds and, when the time is checked, is neither in the future nor expired.</summary>
    internal static void EnsureCurrent(IEnumerable<OfficialFleetMemberIdentityObservation> rows, DateTimeOffset now, bool checkTime = true)
    {
        foreach (var r in rows)
        {
            // A window of exactly five seconds passes, for example observed at 12:00:00Z and valid
            // until 12:00:05Z, while 12:00:06Z or equal times throw.
            if (r.IdentityObservedAtUtc.Offset != TimeSpan.Zero || r.IdentityValidUntilUtc.Offset != TimeSpan.Zero || r.IdentityValidUntilUtc <= r.IdentityObservedAtUtc || r.IdentityValidUntilUtc - r.IdentityObservedAtUtc > TimeSpan.FromSeconds(5)) { throw OfficialFleetMemberIdentity.Invalid(); }
            if (checkTime && (OfficialFleetServerClock.IsFuture(r.IdentityObservedAtUtc, now) || OfficialFleetServerClock.IsExpired(r.IdentityValidUntilUtc, now))) { throw new AccountBridgeHostException("official_fleet.identity_clock_skew", false, default(HttpStatusCode?), null); }
        }
    }

    /// <summary>Checks the observations against the clock's current time; on a server clock, clock skew is reported as the clock's time failure.</summary>
    internal static void EnsureCurrent(IEnumerable<OfficialFleetMemberIdentityObservation> rows, TimeProvider clock)
    {
        // With any clock other than OfficialFleetServerClock, the skew exception propagates
        // unchanged.
        try { EnsureCurrent(rows, clock.GetUtcNow()); }
        catch (AccountBridgeHostException ex) when (ex.Code == "official_fleet.identity_clock_skew" && clock is OfficialFleetServerClock server) { throw server.TimeFailure(); }
    }

    internal static DateTimeOffset Utc(JsonElement value)
    {
        var t = value.GetString();
        // Only "Z" or "+00:00" offsets match, with up to seven fraction digits; the length cap
        // bounds the input before the regex runs.
        if (t is null || t.Length > 40 || !Regex.IsMatch(t, @"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\.[0-9]{1,7})?(?:Z|\+00:00)\z", RegexOptions.CultureInvariant) || !DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) || parsed.Offset != TimeSpan.Zero) { throw OfficialFleetMemberIdentity.Invalid(); }
        return parsed;
    }

    private static void RequireProperties(JsonElement value, string[] @required, string[]? optional = null)
    {
        if (value.ValueKind != JsonValueKind.Object) { throw OfficialFleetMemberIdentity.Invalid(); }
        var names = value.EnumerateObject().Select(static p => p.Name).ToArray();
        // Rejects duplicate names, missing required names, and any name that is neither required
        // nor optional.
        if (names.Distinct(StringComparer.Ordinal).Count() != names.Length || required.Any(n => !names.Contains(n)) || names.Any(n => !required.Contains(n) && (optional is null || !optional.Contains(n)))) { throw OfficialFleetMemberIdentity.Invalid(); }
    }
}
internal static class OfficialFleetPublicId
{
    internal static long Read(JsonElement value)
    {
        var text = value.ValueKind == JsonValueKind.String ? value.GetString() : value.ValueKind == JsonValueKind.Number ? value.GetRawText() : null;
        // Accepts a JSON string or number of one to nineteen digits with no leading zero, so zero,
        // signs and decimals fail; nineteen-digit values above long.MaxValue fail the parse.
        if (text is null || text.Length is < 1 or > 19 || text[0] is < '1' or > '9' || text.Any(static c => c is < '0' or > '9') || !long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var id)) { throw OfficialFleetReadModel.Invalid(); }
        return id;
    }
}
