/*
 * Serves guide-state read and update bridge requests: it validates each envelope and its list of
 * operations, then reads or rewrites a JSON file kept per profile through GuideStateStore.
 * DispatchAsync holds one lock per dispatcher. It rejects a request whose session generation or
 * profile scope no longer matches, and it turns every exception into a response instead of
 * throwing. An update checks the shape of its ops first, then replays them on the stored state
 * twice: once as a dry run, and again under an exclusive lock file before the temp file replaces
 * the state file.
 */
using System.Buffers;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.NativeBridge;
using GuideScope = GarreRa.HostRuntime.Onboarding.FirstUseModeRuntime.GuideScope;

namespace GarreRa.HostRuntime.Onboarding;

/// <summary>Stable bridge request/response adapter for persisted First-use/Beginner guidance state.</summary>
public sealed class GuideStateBridgeDispatcher : IBridgeRequestDispatcher {
  public const string Capability = "guide.state.v1"; public const string ReadRequest = "guide.state.read";
  public const string UpdateRequest = "guide.state.update";
  private readonly GuideStateStore _store; private readonly Func<GuideScope?> _scope; private readonly Func<long> _generation; private readonly object _gate = new();
  /// <summary>
  /// Only these two request names reach the store; any other name is rejected as an invalid
  /// request.
  /// </summary>
  private volatile bool _disposed; public static bool Handles(string name) => name is ReadRequest or UpdateRequest;
  internal GuideStateBridgeDispatcher(string root, Func<GuideScope?> scope, Func<long> generation) { _store = new(root); _scope = scope; _generation = generation; }
  /// <summary>
  /// Subscribing or unsubscribing does nothing, so this dispatcher pushes no events.
  /// </summary>
  public event Action<BridgeEnvelope>? EventReady { add { } remove { } }
  public ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken token = default) {
    // The lock runs requests to one dispatcher one at a time. The handlers below map errors as
    // follows: LocalFirstUseException keeps its code, cancellation gets a cancelled response,
    // JSON, argument, lookup and invalid-operation errors become guide.invalid_request, and
    // anything else, such as an IOException, becomes guide.storage_failed.
    lock (_gate)
      try {
        token.ThrowIfCancellationRequested(); BridgeEnvelopeValidator.ValidateWireShape(request); BridgeEnvelopeValidator.RequireCurrentVersion(request);
        // An envelope that carries any account context is refused, and so is any message type
        // other than "request".
        if (request.MessageType != "request" || request.AccountContext is not null || !Handles(request.Name)) GuideStateStore.Invalid();
        var ops = Validate(request.Payload, request.Name == UpdateRequest);
        // A negative SessionGeneration never matches. Disposal, cancellation or a generation bump
        // all count as a changed context.
        bool Current() => !_disposed && request.SessionGeneration >= 0 && request.SessionGeneration == _generation() && !token.IsCancellationRequested;
        // The scope is read once. Live also requires that a fresh read of the scope still compares
        // equal to it, so a profile switch during the store call is caught.
        if (!Current()) return ValueTask.FromResult(Error(request, "guide.context_changed")); var scope = _scope(); bool Live() => Current() && scope == _scope();
        // With no scope there is no profile to read, so the response reports status "unavailable"
        // instead of an error.
        if (scope is null) return ValueTask.FromResult(new BridgeDispatchBatch(BridgeEnvelope.Response(request, new { schemaVersion = 1, status = "unavailable" }), Array.Empty<BridgeEnvelope>()));
        // Live is checked again after the store returns, so a change that arrives after the write
        // still yields guide.context_changed and no stale state is shown.
        var state = request.Name == ReadRequest ? _store.Read(scope.ProfileId) : _store.Update(scope.ProfileId, ops, Live); if (!Live()) return ValueTask.FromResult(Error(request, "guide.context_changed"));
        var response = BridgeEnvelope.Response(request, new { schemaVersion = 1, status = "ready", state.Eligible, state.Seen, checklist = new { state.Checklist.Collapsed, state.Checklist.Dismissed, state.Checklist.Celebrated, state.Checklist.Done } });
        return ValueTask.FromResult(new BridgeDispatchBatch(response, Array.Empty<BridgeEnvelope>()));
      } catch (LocalFirstUseException error) { return ValueTask.FromResult(Error(request, error.Code)); } catch (OperationCanceledException) { return ValueTask.FromResult(new BridgeDispatchBatch(BridgeEnvelope.CancelledResponse(request with { AccountContext = null }), Array.Empty<BridgeEnvelope>())); } catch (Exception error) when (error is JsonException or InvalidOperationException or ArgumentException or KeyNotFoundException) { return ValueTask.FromResult(Error(request, "guide.invalid_request")); } catch { return ValueTask.FromResult(Error(request, "guide.storage_failed")); }
  }
  private static JsonElement[] Validate(JsonElement payload, bool update) {
    // A read must carry an empty object. An update must carry exactly one property, "ops".
    Fields(payload, update ? ["ops"] : [], update ? 1 : 0); if (!update) return [];
    // Between 1 and 16 operations are accepted per update.
    var ops = payload.GetProperty("ops"); if (ops.ValueKind != JsonValueKind.Array || ops.GetArrayLength() is < 1 or > 16) GuideStateStore.Invalid();
    var array = ops.EnumerateArray().ToArray();
    foreach (var op in array) {
      if (op.ValueKind != JsonValueKind.Object || !op.TryGetProperty("op", out var kind) || kind.ValueKind != JsonValueKind.String) GuideStateStore.Invalid(); var name = op.GetProperty("op").GetString();
      switch (name) {
        case "markSeen" or "markDone":
          // The id must match ValidId. For example, "tour.intro" passes, while "Tour" and "1tour"
          // fail.
          Fields(op, ["op", "id"], 2); if (op.GetProperty("id").ValueKind != JsonValueKind.String || !GuideStateStore.ValidId(op.GetProperty("id").GetString())) GuideStateStore.Invalid(); break;
        case "markEligible" or "resetSeen" or "resetChecklist":
          Fields(op, ["op"], 1); break;
        case "setChecklist":
          // The count check is not exact, so besides "op" at least one flag must appear. Each flag
          // that appears must be a JSON boolean.
          Fields(op, ["op", "collapsed", "dismissed", "celebrated"], 2, false); foreach (var p in op.EnumerateObject()) if (p.Name != "op" && p.Value.ValueKind is JsonValueKind.True or JsonValueKind.False) {
          } else if (p.Name == "op") {
          } else GuideStateStore.Invalid(); break;
        default: GuideStateStore.Invalid(); break;
      }
    }
    return array;
  }
  /// <summary>
  /// Rejects any name outside allowed and any repeated name. When exact is true, the number of
  /// names must equal count; otherwise count is a minimum.
  /// </summary>
  private static void Fields(JsonElement value, string[] allowed, int count, bool exact = true) { if (value.ValueKind != JsonValueKind.Object) GuideStateStore.Invalid(); var names = value.EnumerateObject().Select(p => p.Name).ToArray(); if ((exact ? names.Length != count : names.Length < count) || names.Except(allowed, StringComparer.Ordinal).Any() || names.Distinct(StringComparer.Ordinal).Count() != names.Length) GuideStateStore.Invalid(); }
  /// <summary>
  /// The account context is removed from every error reply. All codes share one generic message.
  /// </summary>
  private static BridgeDispatchBatch Error(BridgeEnvelope request, string code) => new(BridgeEnvelope.ErrorResponse(request with { AccountContext = null }, new BridgeError(code, "Guide state could not be saved or read.", true)), Array.Empty<BridgeEnvelope>());
  /// <summary>
  /// Only sets a flag. Later dispatches fail the Current check, and an update already in progress
  /// fails before it commits.
  /// </summary>
  public void Dispose() => _disposed = true;
}
internal sealed record GuideChecklist([property: JsonRequired] bool Collapsed, [property: JsonRequired] bool Dismissed, [property: JsonRequired] bool Celebrated, [property: JsonRequired] string[] Done);
internal sealed record GuideState([property: JsonRequired] int SchemaVersion, [property: JsonRequired] bool Eligible, [property: JsonRequired] string[] Seen, [property: JsonRequired] GuideChecklist Checklist) {
  /// <summary>
  /// A profile with no saved file would start from schema 1, not eligible, with nothing seen and
  /// nothing done.
  /// </summary>
  internal static GuideState Empty => new(1, false, Array.Empty<string>(), new(false, false, false, Array.Empty<string>()));
}
internal sealed partial class GuideStateStore {
  /// <summary>
  /// Web defaults give camelCase names. Unknown members are rejected, names must match in case, and
  /// nesting is capped at depth 8.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, PropertyNameCaseInsensitive = false, MaxDepth = 8 };
  private readonly string _directory; public GuideStateStore(string root) => _directory = Path.Combine(Path.GetFullPath(root), "guide-state-v1");
  /// <summary>
  /// Each profile maps to a file named by the lowercase hex SHA-256 of its UTF-8 bytes, which is
  /// always 64 characters followed by ".json".
  /// </summary>
  internal string StatePath(string profile) { var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(profile))).ToLowerInvariant(); return Path.Combine(_directory, digest + ".json"); }
  /// <summary>
  /// Allows 1 to 48 characters: a lowercase letter, then lowercase letters, digits, dots or
  /// hyphens.
  /// </summary>
  internal static bool ValidId(string? id) => id is not null && System.Text.RegularExpressions.Regex.IsMatch(id, @"\A[a-z][a-z0-9.-]{0,47}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
  internal static void Invalid() => throw new LocalFirstUseException("guide.invalid_request");
  internal GuideState Update(string profile, JsonElement[] ops, Func<bool> current) {
    // The first Apply is a dry run, so bad ops or full lists fail before the code checks paths,
    // creates the directory or takes the lock.
    Apply(Read(profile), ops); var path = StatePath(profile); Safe(path); Safe(path + ".lock"); if (!current()) throw new LocalFirstUseException("guide.context_changed"); Directory.CreateDirectory(_directory);
    // FileShare.None makes the lock file exclusive, so a second writer fails to open it. State is
    // re-read under the lock so that changes made meanwhile are kept. Serialized state over 8192
    // bytes is refused.
    using var gate = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); var value = Apply(Read(profile), ops); var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json); if (bytes.Length > 8192) Invalid();
    // The temp file is flushed to disk before it replaces the state file, and paths and context
    // are checked once more just before the swap. The finally block removes the temp file if the
    // swap did not consume it.
    var temporary = Path.Combine(_directory, Guid.NewGuid().ToString("N") + ".tmp"); try { using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { output.Write(bytes); output.Flush(true); } Safe(path); if (!current()) throw new LocalFirstUseException("guide.context_changed"); if (File.Exists(path)) File.Replace(temporary, path, null!); else File.Move(temporary, path); return value; } finally { if (File.Exists(temporary)) File.Delete(temporary); }
  }
  /// <summary>
  /// Ops apply in order. For example, [resetSeen, markSeen "a"] leaves Seen as ["a"].
  /// </summary>
  internal static GuideState Apply(GuideState value, JsonElement[] ops) {
    foreach (var op in ops) {
      switch (op.GetProperty("op").GetString()) {
        case "markSeen": value = value with { Seen = Add(value.Seen, op, 64) }; break;
        case "resetSeen": value = value with { Seen = Array.Empty<string>() }; break;
        case "markEligible": value = value with { Eligible = true }; break;
        case "markDone": value = value with { Checklist = value.Checklist with { Done = Add(value.Checklist.Done, op, 16) } }; break;
        // Clears the three flags but keeps the Done list.
        case "resetChecklist": value = value with { Checklist = new(false, false, false, value.Checklist.Done) }; break;
        // A flag left out of the op keeps its current value.
        case "setChecklist": { var current = value.Checklist; value = value with { Checklist = new(op.TryGetProperty("collapsed", out var c) ? c.GetBoolean() : current.Collapsed, op.TryGetProperty("dismissed", out var d) ? d.GetBoolean() : current.Dismissed, op.TryGetProperty("celebrated", out var e) ? e.GetBoolean() : current.Celebrated, current.Done) }; break; }
        default: Invalid(); break;
      }
    }
    return value;
  }
  /// <summary>
  /// An id already present is a no-op even when the list is full. A new id on a full list is
  /// invalid; the cap is 64 for Seen and 16 for Done.
  /// </summary>
  private static string[] Add(string[] values, JsonElement op, int max) { var id = op.GetProperty("id").GetString()!; if (values.Contains(id, StringComparer.Ordinal)) return values; if (values.Length >= max) Invalid(); return [.. values, id]; }
  /// <summary>
  /// A null array fails. Otherwise every id must pass ValidId, with no repeats and no more than max
  /// entries.
  /// </summary>
  private static bool Ids(string[] ids, int max) => ids is not null && ids.Length <= max && ids.All(ValidId) && ids.Distinct().Count() == ids.Length;
  /// <summary>
  /// Walks nested objects recursively and throws on a repeated property name. Values inside arrays
  /// are not visited.
  /// </summary>
  private static void Unique(JsonElement node) { if (node.ValueKind != JsonValueKind.Object) return; var names = new HashSet<string>(StringComparer.Ordinal); foreach (var property in node.EnumerateObject()) { if (!names.Add(property.Name)) throw new JsonException(); Unique(property.Value); } }
  /// <summary>
  /// Walks from the full path up to the root and throws IOException if any existing component is a
  /// reparse point. Components that do not exist yet are skipped.
  /// </summary>
  private static void Safe(string path) { for (string? current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current)) { try { if (File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint)) throw new IOException(); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { } } }
}
