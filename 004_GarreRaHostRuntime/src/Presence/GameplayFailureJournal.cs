using System;
using System.Collections.Generic;
using System.Globalization;
using GarreRa.HostRuntime.Support;

namespace GarreRa.HostRuntime.Presence;

// Journal stages whose failures are reported as a state, once at the
// transition into that state.
internal sealed class GameplayFailureJournal
{
    /// <summary>
    /// Writes a stage's state only on a change. Repeating the current state writes nothing and adds
    /// no count; returning to an earlier state counts again under its own key.
    /// </summary>
    internal void RecordChange(string stage, string state)
    {
        lock (_gate)
        {
            // Compared ordinally, so states differing only in case count as changes.
            if (_states.TryGetValue(stage, out var current) && current == state)
            {
                return;
            }

            _states[stage] = state;
        }

        // Only the first occurrence is written with the full message. Later
        // occurrences are written as the key with its count, each time the
        // count reaches a power of two.
        Record(stage, state, state);
    }

    internal void Record(string stage, string key, string firstLine)
    {
        long count;
        lock (_gate)
        {
            _counts.TryGetValue(stage + " " + key, out count);
            _counts[stage + " " + key] = ++count;
        }

        // Counts 1, 2, 4, 8 and so on are written; 3, 5 and 6 are not. The check uses the count
        // taken under the lock, so each count is written at most once.
        if (count == 1)
        {
            IdentityGateJournal.Event(stage, firstLine);
        }
        else if ((count & (count - 1)) == 0)
        {
            IdentityGateJournal.Event(stage, key + " count=" + count.ToString(CultureInfo.InvariantCulture));
        }
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, long> _counts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _states = new(StringComparer.Ordinal);
}
