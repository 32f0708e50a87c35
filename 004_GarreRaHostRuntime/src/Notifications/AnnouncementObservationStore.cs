using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Notifications;

/// <summary>
/// Which organization announcements each account has already seen, in
/// <c>announcement-observations-v1/&lt;owner&gt;.json</c>: its slots (one per community and one for
/// the official fleet, each bound to an announcement identity and policy key, with an epoch that
/// moves whenever the binding changes) and the keys of the baselines and announcements seen. Keys
/// are hashes, so the file names no community and no announcement.
/// </summary>
internal sealed class AnnouncementObservationStore(string root)
{
    internal const string Folder = "announcement-observations-v1";
    private const int MaximumBytes = 4 * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 8 };
    private readonly string _directory = Path.Combine(Path.GetFullPath(root), Folder);

    internal static string Owner(BridgeAccountContext context) => Hash(context.Environment, context.Authority, context.Subject);

    internal static string Slot(string identity, bool official) => (official ? "official:" : "community:") + identity;

    internal static string Binding(string? identity, string policyKey) => Hash(identity, policyKey);

    internal static string Baseline(string owner, string identity, string policyKey, long epoch) =>
        Hash("baseline", owner, identity, policyKey, epoch.ToString(System.Globalization.CultureInfo.InvariantCulture));

    internal static string Key(string owner, string identity, string id) => Hash("announcement", owner, identity, id.ToUpperInvariant());

    internal string PathFor(string owner) => Path.Combine(_directory, owner + ".json");

    /// <summary>
    /// The owner's snapshot; a missing file is an empty one. Content that is not a snapshot throws
    /// <see cref="InvalidDataException"/> or <see cref="JsonException"/>.
    /// </summary>
    internal Snapshot ReadSnapshot(string owner)
    {
        var path = PathFor(owner);
        if (!File.Exists(path)) return new();
        var info = new FileInfo(path);
        if (info.Length > MaximumBytes || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException();
        var snapshot = JsonSerializer.Deserialize<Snapshot>(File.ReadAllBytes(path), Json) ?? throw new InvalidDataException();
        if (snapshot.SchemaVersion != 1 || snapshot.Slots is null || snapshot.Keys is null
            || snapshot.Slots.Any(pair => pair.Value is null || pair.Value.Slot != pair.Key || pair.Value.Epoch < 0))
            throw new InvalidDataException();
        return snapshot;
    }

    /// <summary>
    /// Replaces the owner's file in one step while <paramref name="current"/> holds.
    /// </summary>
    internal void WriteSnapshot(string owner, Snapshot data, Func<bool> current)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(data, Json);
        if (bytes.Length > MaximumBytes) throw new InvalidDataException("The observations are too large.");
        if (!current()) return;
        Directory.CreateDirectory(_directory);
        var path = PathFor(owner);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static string Hash(params string?[] parts) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(parts)))[..32].ToLowerInvariant();

    internal sealed class Snapshot
    {
        public int SchemaVersion { get; set; } = 1;
        public Dictionary<string, SlotState> Slots { get; set; } = new(StringComparer.Ordinal);
        public HashSet<string> Keys { get; set; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Set when a slot's binding or epoch changed since the snapshot was read.
        /// </summary>
        [JsonIgnore] public bool Changed { get; set; }

        /// <summary>
        /// Binds <paramref name="slot"/> to <paramref name="binding"/>; null retires it. Any change
        /// of binding moves the slot's epoch, so the baselines of the former binding no longer match.
        /// </summary>
        internal void Observe(string slot, string? binding, bool official)
        {
            if (!Slots.TryGetValue(slot, out var state))
            {
                if (binding is null) return;
                Slots[slot] = new() { Slot = slot, Official = official, Binding = binding, Epoch = 1 };
                Changed = true;
                return;
            }
            if (state.Binding == binding) return;
            state.Binding = binding;
            state.Epoch = checked(state.Epoch + 1);
            Changed = true;
        }
    }

    internal sealed class SlotState
    {
        public string Slot { get; set; } = "";
        public bool Official { get; set; }
        public string? Binding { get; set; }
        public long Epoch { get; set; }
    }
}
