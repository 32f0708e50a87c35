/*
 * Tracks direct-message create events per conversation so that long-poll callers can learn which
 * targets changed without a full refresh. Apply raises EventReceived while it holds _gate, and
 * ObserveDirectMessageHint runs from that event. It validates a hint, drops duplicates, then
 * stamps every target of the conversation with a new _socialVersion and signals waiters. A hint
 * that is malformed or does not match a known conversation instead raises _genericSocialVersion,
 * and DirectMessageChanges then refuses comparisons against older versions.
 */
using System.Text.Json;

namespace GarreRa.HostRuntime.Realtime;

internal sealed partial class RelayRealtimeClient
{
    /// <summary>
    /// Per conversation, the highest sequence accepted and the message ids seen; the whole map is
    /// cleared once a new conversation would push it past 2000 entries.
    /// </summary>
    readonly Dictionary<string, (long Sequence, HashSet<string> Ids)> _directHints = new(StringComparer.Ordinal);
    bool _directMessageEventsObserved;
    /// <summary>
    /// Maps a conversation to its target ids; it is consulted only while _directTargetOwner equals
    /// the current _bearer.
    /// </summary>
    Dictionary<string, string[]> _directTargets = new(StringComparer.Ordinal);
    string? _directTargetOwner;
    /// <summary>
    /// Target id mapped to the _socialVersion at which a direct message last touched it.
    /// </summary>
    readonly Dictionary<string, long> _directTargetVersions = new(StringComparer.Ordinal);
    bool _unknownDirectHintObserved;
    /// <summary>
    /// Callers whose version is below this floor get CanCompare false and must refresh everything.
    /// </summary>
    long _genericSocialVersion;

    internal void SetDirectMessageTargets(
        string bearer, Dictionary<string, string[]> targets, CancellationToken token = default)
    {
        lock (_gate)
        {
            token.ThrowIfCancellationRequested();
            _directTargetOwner = bearer;
            _directTargets = targets;
            // Drops version stamps for targets that no longer appear in any conversation.
            HashSet<string> active = new(targets.Values.SelectMany(v => v), StringComparer.Ordinal);
            foreach (string id in _directTargetVersions.Keys.Where(k => !active.Contains(k)).ToArray())
                _directTargetVersions.Remove(id);
        }
    }

    /// <summary>
    /// Example: version 5, target A stamped 7, target B stamped 4, floor 3 gives (true, [A]);
    /// version 2 gives (false, []) because 2 is below the floor.
    /// </summary>
    internal (bool CanCompare, string[] Ids) DirectMessageChanges(
        string bearer, string instance, long version)
    {
        lock (_gate)
        {
            HashSet<string> active = new(_directTargets.Values.SelectMany(v => v), StringComparer.Ordinal);
            return _bearer == bearer && instance == _instance && version >= _genericSocialVersion
                ? (true, _directTargetVersions.Where(p => p.Value > version && active.Contains(p.Key)).Select(p => p.Key).ToArray())
                : (false, Array.Empty<string>());
        }
    }

    internal bool DirectMessagesPushHealthy
    {
        // True only after a matching hint has arrived since the last reset.
        get { lock (_gate) return _state == State.Connected && _directMessageEventsObserved; }
    }

    void ResetDirectMessageHints()
    {
        _directHints.Clear();
        _directMessageEventsObserved = false;
        _directTargetVersions.Clear();
        _unknownDirectHintObserved = false;
        // Sets the floor to the current counter, so any version from before the reset cannot
        // compare.
        _genericSocialVersion = _socialVersion;
    }

    void ObserveDirectMessageHint(string type, JsonElement data)
    {
        // Only a valid create carries the E2EE hint.
        if (type != "dm.message.created") return;
        if (!TryDirectMessageHint(data, out string conversation, out string id, out long sequence))
        { InvalidateUnknownDirectHint(); return; }
        // A hint for another bearer's targets, or for an unknown conversation, counts as unknown.
        if (_directTargetOwner != _bearer || !_directTargets.TryGetValue(conversation, out string[]? targets))
        { InvalidateUnknownDirectHint(); return; }
        _directMessageEventsObserved = true;
        if (_directHints.TryGetValue(conversation, out var cached))
        {
            // Skips replays: the sequence is not newer than the cached one, or the id was already
            // seen.
            if (sequence <= cached.Sequence || cached.Ids.Contains(id)) return;
        }
        if (_directHints.Count >= 2000 && !_directHints.ContainsKey(conversation)) _directHints.Clear();
        // When there is no entry, cached is the default tuple and its Ids is null, so a fresh set
        // is made.
        HashSet<string> ids = cached.Ids ?? new HashSet<string>(StringComparer.Ordinal);
        if (ids.Count >= 1000) ids.Clear();
        ids.Add(id);
        _directHints[conversation] = (sequence, ids);
        _socialVersion++;
        // Every target in the conversation gets the same new version, which DirectMessageChanges
        // compares against.
        foreach (string target in targets) _directTargetVersions[target] = _socialVersion;
        Signal();
    }

    void InvalidateUnknownDirectHint()
    {
        // An unmatched or malformed hint forces a full refresh.
        _unknownDirectHintObserved = true;
        _socialVersion++;
        // Raising the floor to the new version makes every earlier caller version non-comparable.
        _genericSocialVersion = _socialVersion;
        Signal();
    }

    static bool TryDirectMessageHint(JsonElement data, out string conversation, out string id, out long sequence)
    {
        conversation = id = ""; sequence = 0;
        if (data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("conversation", out JsonElement conversationE)
            || conversationE.ValueKind != JsonValueKind.String
            || !data.TryGetProperty("message", out JsonElement message)
            || message.ValueKind != JsonValueKind.Object
            || !message.TryGetProperty("id", out JsonElement idE) || idE.ValueKind != JsonValueKind.String
            || !message.TryGetProperty("sequence", out JsonElement sequenceE)
            || sequenceE.ValueKind != JsonValueKind.Number || !sequenceE.TryGetInt64(out sequence)
            || sequence <= 0) return false;
        conversation = conversationE.GetString()!; id = idE.GetString()!;
        // Both strings must be 1 to 256 characters and not all whitespace, and the sequence must
        // be positive.
        return conversation.Length is > 0 and <= 256 && !string.IsNullOrWhiteSpace(conversation)
            && id.Length is > 0 and <= 256 && !string.IsNullOrWhiteSpace(id);
    }
}
