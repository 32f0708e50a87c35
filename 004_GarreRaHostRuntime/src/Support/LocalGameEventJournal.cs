using System.Security.Cryptography;
using System.Text;
using GarreRa.Core.Events;
using GarreRa.Core.Parsing;
using GarreRa.HostRuntime.Presence;

namespace GarreRa.HostRuntime.Support;

/// <summary>
/// What happened to the local player's game, as rows: the game starting and stopping (from the
/// game process), the player's location changing (from the log's location lines, each row with
/// the place's journey token when the journey achievements know it) and the
/// player's deaths and respawns (from the parser's events). Each new row goes to every
/// subscriber once; a line or session seen again adds nothing. The caller serializes
/// ObserveProcess and ObserveLine.
/// </summary>
public sealed class LocalGameEventJournal : IDisposable
{
    private const int RememberedIds = 4096;
    private readonly ILogEventParser _parser;
    private readonly object _gate = new();
    private readonly List<Action<LocalEventEntry>> _subscribers = [];
    private readonly HashSet<string> _seen = [];
    private readonly Queue<string> _order = new();
    private readonly GameLogSessionTracker _location = new();
    private string? _session;
    private bool _disposed;

    public LocalGameEventJournal(ILogEventParser parser) => _parser = parser;

    /// <summary>
    /// Throws ObjectDisposedException once the journal is disposed; disposing the result ends
    /// the subscription.
    /// </summary>
    public IDisposable SubscribeNewEntries(Action<LocalEventEntry> handler)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _subscribers.Add(handler);
        }

        return new Subscription(this, handler);
    }

    /// <summary>
    /// A new running game session adds GameStarted (after GameStopped for the one before); a game
    /// seen not running after a session adds GameStopped. An unknown state changes nothing.
    /// </summary>
    internal void ObserveProcess(GameProcessSession session, DateTimeOffset at)
    {
        if (session.State == "running" && session.SessionId is { } id && id != _session)
        {
            Stop(at);
            _session = id;
            _location.Reset();
            Add("presence", "GameStarted", session.StartedAt ?? at, "游戏已启动", "", "start|" + id);
        }
        else if (session.State == "notRunning")
        {
            Stop(at);
        }
    }

    /// <summary>
    /// One line of the running game's log.
    /// </summary>
    internal void ObserveLine(string line)
    {
        var at = LocalGameIdentityLine.TryTimestamp(line, DateTimeOffset.MaxValue, out var stamp, out _) ? stamp : (DateTimeOffset?)null;
        var before = _location.Arrival;
        _location.Observe(line);
        var after = _location.Snapshot(DateTimeOffset.MaxValue).Location;
        if (_location.Arrival?.Token != before?.Token && at is { } moved)
        {
            Add("location", "PlayerLocationChanged", moved, "位置：" + (after.ChineseName ?? "未知地点"),
                after.EnglishName ?? "", "location|" + line, _location.Arrival);
        }

        var parsed = _parser.TryParse(line);
        if (parsed?.Timestamp is not { } occurred)
        {
            return;
        }

        switch (parsed.Type)
        {
            case FleetEventType.LocalPlayerDeath:
                Add("life", "PlayerDied", occurred, "死亡", "", "died|" + line);
                break;
            case FleetEventType.LocalPlayerRespawn:
                Add("life", "PlayerRespawned", occurred, "重生", "", "respawned|" + line);
                break;
        }
    }

    /// <summary>
    /// What the lines read so far said about the running game's session up to <paramref name="at"/>;
    /// Empty while no game runs. The caller serializes it with ObserveProcess and ObserveLine.
    /// </summary>
    internal GameLogSessionSnapshot Session(DateTimeOffset at) => _session is null ? GameLogSessionSnapshot.Empty : _location.Snapshot(at);

    /// <summary>
    /// Control characters and runs of white space become one space, the ends are trimmed and the
    /// text is cut to limit characters without splitting a surrogate pair. Nothing left gives
    /// fallback.
    /// </summary>
    public static string NormalizeText(string? text, int limit, string fallback)
    {
        var builder = new StringBuilder();
        foreach (var c in text ?? "")
        {
            var blank = char.IsWhiteSpace(c) || char.IsControl(c);
            if (!blank)
            {
                builder.Append(c);
            }
            else if (builder.Length > 0 && builder[^1] != ' ')
            {
                builder.Append(' ');
            }
        }

        var clean = builder.ToString().Trim();
        if (clean.Length > limit)
        {
            clean = clean[..(limit > 0 && char.IsHighSurrogate(clean[limit - 1]) ? limit - 1 : limit)].TrimEnd();
        }

        return clean.Length == 0 ? fallback : clean;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _subscribers.Clear();
        }
    }

    private void Stop(DateTimeOffset at)
    {
        if (_session is { } previous)
        {
            _session = null;
            Add("presence", "GameStopped", at, "游戏已关闭", "", "stop|" + previous);
        }
    }

    private void Add(string category, string type, DateTimeOffset at, string title, string detail, string source,
        (string Token, string Evidence)? place = null)
    {
        var id = "game-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(type + "|" + source)));
        Action<LocalEventEntry>[] subscribers;
        lock (_gate)
        {
            if (_disposed || !_seen.Add(id))
            {
                return;
            }

            _order.Enqueue(id);
            if (_order.Count > RememberedIds)
            {
                _seen.Remove(_order.Dequeue());
            }

            subscribers = [.. _subscribers];
        }

        var entry = new LocalEventEntry(id, at, category, type, NormalizeText(title, 180, type), NormalizeText(detail, 500, ""))
        {
            DisplayValue = "",
            DisplayPlayer = "",
            Place = place,
        };
        foreach (var subscriber in subscribers)
        {
            subscriber(entry);
        }
    }

    private sealed class Subscription(LocalGameEventJournal journal, Action<LocalEventEntry> handler) : IDisposable
    {
        public void Dispose()
        {
            lock (journal._gate)
            {
                journal._subscribers.Remove(handler);
            }
        }
    }
}
