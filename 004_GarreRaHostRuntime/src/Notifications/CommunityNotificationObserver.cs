using GarreRa.HostRuntime.Communities;

namespace GarreRa.HostRuntime.Notifications;

/// <summary>
/// Turns successive notification feeds of one owner and generation into chat and management
/// candidates: a source's newer chat message, or a management task it did not have before. The
/// first feed of an owner, generation or source only sets the baseline, and an unbounded feed
/// resets it, so nothing old is announced.
/// </summary>
internal sealed class CommunityNotificationObserver(TimeProvider? time = null)
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly Dictionary<string, (DateTimeOffset? Chat, HashSet<string> Tasks)> _seen = new(StringComparer.Ordinal);
    private (string Owner, long Generation)? _owner;

    internal void Reset()
    {
        lock (_seen)
        {
            _seen.Clear();
            _owner = null;
        }
    }

    internal IReadOnlyList<CommunityNotificationCandidate> Observe(string owner, long generation, CommunityNotificationFeed feed)
    {
        lock (_seen)
        {
            if (!feed.IsBounded || _owner != (owner, generation))
            {
                _seen.Clear();
                _owner = feed.IsBounded ? (owner, generation) : null;
            }
            var candidates = new List<CommunityNotificationCandidate>();
            foreach (var source in feed.Sources)
            {
                var tasks = source.Tasks.Select(task => task.Key).ToHashSet(StringComparer.Ordinal);
                if (_seen.TryGetValue(source.SourceKey, out var seen))
                {
                    if (source.LatestChatAt is { } chat && (seen.Chat is null || chat > seen.Chat))
                        candidates.Add(new(source.SourceKey, NotificationEventKind.OrganizationChat, chat));
                    if (source.ManagementAvailable && tasks.Except(seen.Tasks).Any())
                        candidates.Add(new(source.SourceKey, NotificationEventKind.JoinRequest, _time.GetUtcNow()));
                }
                if (feed.IsBounded) _seen[source.SourceKey] = (source.LatestChatAt, tasks);
            }
            if (feed.CommunitiesConfirmed)
                foreach (var gone in _seen.Keys.Where(key => feed.Sources.All(source => source.SourceKey != key)).ToArray())
                    _seen.Remove(gone);
            return candidates;
        }
    }
}
