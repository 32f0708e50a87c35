/*
 * Turns JSON fleet data into a typed profile, and a members page into an anonymous object with
 * fixed defaults. A malformed or out-of-range value throws the data_invalid exception from
 * Invalid. Text reads optional strings with a length cap and is the base of Url.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;

namespace GarreRa.HostRuntime.OfficialFleet;

internal static class OfficialFleetReadModel
{
	internal static OfficialFleetProfile Profile(JsonElement data, string sourceRef, string sid)
	{
		// The payload must match the requested source reference and sid, with the sid compared
		// case-insensitively. An unavailable flag set to true also rejects it.
		if (sourceRef != $"officialFleet:{OfficialFleetPublicId.Read(data.GetProperty("id"))}" ||
			!string.Equals(Text(data, "sid", 128), sid, StringComparison.OrdinalIgnoreCase) ||
			data.TryGetProperty("unavailable", out var unavailable) && unavailable.ValueKind == JsonValueKind.True) throw Invalid();
		// A missing or null count stays null. A non-number or out-of-range value makes GetInt32
		// throw, which FromException also maps to data_invalid.
		int? count = !data.TryGetProperty("membersCount", out var value) || value.ValueKind == JsonValueKind.Null ? null : value.GetInt32();
		if (count is < 0) throw Invalid();
		var description = Text(data, "description", 32768);
		if (description != null)
		{
			// Script and style blocks are removed with their content first, so their code is not
			// left as text. Each regex has a 100 ms timeout.
			description = Regex.Replace(description, "<(script|style)\\b[^>]*>.*?</\\1\\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromMilliseconds(100));
			// Tags become spaces so that words stay apart, then entities are decoded:
			// "<p>A</p><p>B</p>" ends as "A  B".
			description = System.Net.WebUtility.HtmlDecode(Regex.Replace(description, "<[^>]*>", " ", RegexOptions.None, TimeSpan.FromMilliseconds(100))).Trim();
		}
		var primary = Text(data, "language", 256);
		// Only 21 entries are read, enough to catch more than 20 tags. Tags without a name are
		// dropped after that cut.
		var tags = data.TryGetProperty("tags", out var tagValues) && tagValues.ValueKind == JsonValueKind.Array
			? tagValues.EnumerateArray().Take(21).Select(row => Text(row, "name", 128)).Where(name => name != null).Cast<string>().ToArray()
			: Array.Empty<string>();
		if (tags.Length > 20) throw Invalid();
		// The single language becomes a one-element array. Image URLs that fail the HTTPS check
		// become null instead of throwing.
		return new(Url(data, "banner"), count, description, Text(data, "customDescription", 8192),
			Text(data, "primaryFocus", 256), Text(data, "secondaryFocus", 256), primary == null ? Array.Empty<string>() : [primary],
			Text(data, "model", 256), Text(data, "commitment", 256), Text(data, "roleplay", 256), Text(data, "archetype", 256), tags,
			Url(data, "image"), Url(data, "backgroundImage"));
	}

	/// <summary>
	/// The reference function turns a member id into its reference string. When identities is
	/// passed, every listed id needs an entry, or an exception is thrown.
	/// </summary>
	internal static object Members(JsonElement data, string sourceRef, int pageNumber, int pageSize, string search,
		Func<long, string> reference,
		IReadOnlyDictionary<long, GarreRa.HostRuntime.OfficialFleet.OfficialFleetMemberIdentity>? identities = null,
		long? selfMemberId = null)
	{
		var total = data.GetProperty("total").GetInt32();
		var list = data.GetProperty("list");
		if (total < 0 || list.ValueKind != JsonValueKind.Array || list.GetArrayLength() > pageSize || list.GetArrayLength() > total) throw Invalid();
		var ids = new HashSet<long>();
		var members = list.EnumerateArray().Select(row =>
		{
			var id = OfficialFleetPublicId.Read(row.GetProperty("userId"));
			if (id <= 0 || !ids.Add(id)) throw Invalid();
			var identity = identities == null ? null :
				identities.GetValueOrDefault(id) ?? throw GarreRa.HostRuntime.OfficialFleet.OfficialFleetMemberIdentity.Invalid();
			var visible = identity?.State == "visible";
			var restricted = identity?.State == "restricted";
			var memberReference = reference(id);
			// A visible identity shows its callsign, and a restricted one shows a dash with no
			// avatar. Other members fall back to their nickname or a dash.
			var handle = visible ? identity!.Callsign : restricted ? "—" : Text(row, "nickname", 256) ?? "—";
			return new
			{
				memberRef = memberReference,
				handle,
				displayName = "",
				avatarUrl = visible || restricted ? null : AvatarUrl(row),
				rank = Text(row, "organizationRank", 128),
				identitySource = visible ? "garreRa" : restricted ? "restricted" : "fenlaria",
				avatarImageData = visible ? identity!.AvatarImageData : null,
				garreRaMemberRef = visible ? reference(id) : null,
				isSelf = visible && id == selfMemberId ? true : (bool?)null,
				shipCount = (int?)null,
				presence = "unknown",
				linked = visible ? true : (bool?)null,
				voice = new { state = "unknown" },
				location = new { state = "unknown" },
				activity = new { state = "unknown" },
				canManage = false
			};
		}).ToArray();
		// The page count rounds up with a minimum of 1: a total of 45 with a page size of 20 gives
		// 3, and a total of 0 gives 1.
		return new
		{
			version = 1,
			sourceRef,
			search,
			page = pageNumber,
			pageSize,
			filter = "all",
			members,
			total,
			pageCount = Math.Max(1, (int)Math.Ceiling(total / (double)pageSize)),
			onlineCount = (int?)null,
			linkedCount = (int?)null,
			memberSource = "fenlariaRegisteredMembers",
			filters = new[] { "all" }
		};
	}

	private static string? AvatarUrl(JsonElement data)
	{
		if (!data.TryGetProperty("avatar", out var value) || value.ValueKind == JsonValueKind.Null) return null;
		// A string avatar yields the absolute URI from Validate, or null. Any other JSON kind
		// throws.
		return value.ValueKind == JsonValueKind.String ? RsiAvatarImage.Validate(value.GetString())?.AbsoluteUri : throw Invalid();
	}

	private static string? Url(JsonElement data, string key)
	{
		var value = Text(data, key, 2048);
		return value != null && Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
			uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && uri.Host.Length > 0 ? value : null;
	}

	private static string? Text(JsonElement data, string key, int limit)
	{
		if (!data.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null) return null;
		// The length is checked before trimming, so surrounding whitespace counts toward the
		// limit. A blank string gives null.
		if (value.ValueKind != JsonValueKind.String || value.GetString()!.Length > limit) throw Invalid();
		return string.IsNullOrWhiteSpace(value.GetString()) ? null : value.GetString()!.Trim();
	}

	internal static AccountBridgeHostException Invalid() => new("official_fleet.data_invalid", false);
}
