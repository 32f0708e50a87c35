using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using GarreRa.HostRuntime.Settings;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Notifications;

/// <summary>
/// Per-account notification policy rows in <c>notification-policy-v1/&lt;sha256(account)&gt;.json</c>.
/// A missing file reads as revision 0 with no rows; unreadable content throws, which the policy
/// readers treat as "deny". Unknown JSON fields are kept and written back.
/// </summary>
internal sealed class NotificationPolicyStore
{
    internal const string Folder = "notification-policy-v1";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) },
        MaxDepth = 8,
    };
    private readonly string _directory;
    private readonly object _gate = new();

    internal NotificationPolicyStore(string root) => _directory = Path.Combine(Path.GetFullPath(root), Folder);

    /// <summary>
    /// The official fleet's policy key is its source reference, "officialFleet:" and a positive
    /// number of up to 19 digits; anything else is refused.
    /// </summary>
    internal static string OfficialFleet(string source) =>
        Regex.IsMatch(source, "^officialFleet:[1-9][0-9]{0,18}$", RegexOptions.CultureInvariant) && long.TryParse(source[14..], out _)
            ? source : throw new InvalidDataException("Invalid official fleet source.");

    internal NotificationPolicySnapshot Read(BridgeAccountContext owner)
    {
        lock (_gate) return ReadCore(owner);
    }

    /// <summary>
    /// Applies the rows on top of the saved ones, one rule per source; a row back at the default
    /// (Normal, no type rules, no quiet hours) removes the saved rule. Each source whose rule
    /// changes gets the new revision as its suppression revision, so cards admitted under the old
    /// rule are dropped. Repeating the last save's operation id returns that save instead of a
    /// conflict. Returns null when <paramref name="current"/> turns false before the write.
    /// </summary>
    internal NotificationPolicySnapshot? Save(BridgeAccountContext owner, long expectedRevision, string operationId,
        IReadOnlyList<NotificationPolicyRule> rows, Func<bool> current)
    {
        lock (_gate)
        {
            var stored = ReadCore(owner);
            if (stored.OperationId == operationId && stored.Revision == expectedRevision + 1) return stored;
            if (stored.Revision != expectedRevision) throw new NotificationSettingsConflictException();
            var revision = stored.Revision + 1;
            var rules = stored.Rules.ToList();
            var suppression = new Dictionary<string, long>(stored.SuppressionRevisions ?? new Dictionary<string, long>(), StringComparer.Ordinal);
            foreach (var row in rows)
            {
                var index = rules.FindIndex(rule => rule.Source == row.Source);
                var old = index < 0 ? null : rules[index];
                var next = old is null ? row : row with { Extra = old.Extra };
                if (Same(old ?? new NotificationPolicyRule(row.Source, NotificationSourceMode.Normal), next)) continue;
                suppression[row.Source] = revision;
                var fallback = next is { Mode: NotificationSourceMode.Normal, TypeRules: null, QuietHours: null, Extra: null };
                if (index >= 0 && fallback) rules.RemoveAt(index);
                else if (index >= 0) rules[index] = next;
                else if (!fallback) rules.Add(next);
            }
            var snapshot = stored with
            {
                Revision = revision,
                OperationId = operationId,
                Rules = [.. rules],
                SuppressionRevisions = suppression.Count == 0 ? null : suppression,
            };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot, Json);
            if (!current()) return null;
            try { LocalSettingsFile.Write(PathFor(owner), bytes); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                throw new NotificationPolicySaveException(error);
            }
            return snapshot;
        }
    }

    private NotificationPolicySnapshot ReadCore(BridgeAccountContext owner)
    {
        var bytes = LocalSettingsFile.Read(PathFor(owner));
        if (bytes is null) return new(0, "", []);
        var value = JsonSerializer.Deserialize<NotificationPolicySnapshot>(bytes, Json);
        // One rule per source; a file with a null or repeated rule is not trusted at all.
        if (value is null || value.Revision < 1 || value.OperationId is null || value.Rules is null || value.Rules.Any(rule => rule?.Source is null)
            || value.Rules.Select(rule => rule.Source).Distinct(StringComparer.Ordinal).Count() != value.Rules.Length
            || value.Rules.Any(rule => !Enum.IsDefined(rule.Mode)))
            throw new InvalidDataException("Invalid notification policy file.");
        return value;
    }

    private static bool Same(NotificationPolicyRule left, NotificationPolicyRule right) =>
        JsonSerializer.Serialize(left, Json) == JsonSerializer.Serialize(right, Json);

    private string PathFor(BridgeAccountContext owner)
    {
        if (owner is null || !owner.IsComplete) throw new InvalidDataException("The notification policy needs a complete account.");
        var hash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            new[] { Folder, owner.Environment, owner.Authority, owner.Subject }))).ToLowerInvariant();
        return Path.Combine(_directory, hash + ".json");
    }
}
