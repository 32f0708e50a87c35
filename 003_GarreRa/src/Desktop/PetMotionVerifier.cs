/*
 * Two separate tools live here. The first turns leap, rail and screen-edge transfer plans into one
 * Plan shape and sends it to the matching safety check. Proof checks a Plan a few steps per call
 * until it is accepted, rejected or cancelled. The second, PetTextLayoutCache, is a bounded cache
 * of disposable layouts keyed by text, format identity and size, with a self-check of its rules.
 */
using System.Runtime.CompilerServices;

namespace GarreRa.Desktop;

internal static class PetSupportTransfer
{
    /// <summary>
    /// Each cel becomes one step: a cel with a non-empty Support gets Ground contact and a landing
    /// at its X and Floor, and a cel with no support gets Air contact and no landing. Leap plans
    /// are neither outer rail nor screen edge, and Left is false.
    /// </summary>
    internal static Plan FromLeap(PetPlaneTransfer.Plan leap) =>
        new(leap.From, leap.To, leap.Epoch, leap.Cels.Select(c => new PetRailTransfer.Step(c, c.Support.Length != 0 ? PetRailTransfer.Contact.Ground : PetRailTransfer.Contact.Air, c.Support.Length == 0 ? null : new PetPlaneTransfer.Landing(c.Support, true, c.X, c.Floor))).ToArray(), false, false, false);
    internal static Plan FromRail(PetRailTransfer.Plan rail) => new(rail.From, rail.To, rail.Epoch, rail.Steps, true, rail.Left, false);
    internal static Plan FromScreenEdge(PetScreenEdgeTransfer.Plan edge) => new(edge.From, edge.To, edge.Epoch, edge.Steps, false, edge.Left, true);
    /// <summary>
    /// ScreenEdge is tested first, so a plan with both flags set goes to the screen-edge check. The
    /// plane check receives the cels, while rail and screen-edge checks receive the steps and Left.
    /// </summary>
    internal static bool Safe(Plan plan, IReadOnlyList<PetShellGeometry.Module> modules, PetDecorationLayout.Box screen, IReadOnlyList<PetDecorationLayout.Box> content, IReadOnlyList<PetDecorationLayout.Resolved> props) =>
        !plan.ScreenEdge ? (!plan.OuterRail ? PetPlaneTransfer.Safe(new(plan.From, plan.To, plan.Epoch, plan.Cels), modules, screen, content, props) : PetRailTransfer.Safe(new(plan.From, plan.To, plan.Left, plan.Epoch, plan.Steps), modules, screen, content, props)) : PetScreenEdgeTransfer.Safe(new(plan.From, plan.To, plan.Left, plan.Epoch, plan.Steps), modules, screen, content, props);

    internal enum ProofState { Pending, Accepted, Rejected, Cancelled }

    internal sealed class Plan
    {
        internal PetPlaneTransfer.Landing From { get; }
        internal PetPlaneTransfer.Landing To { get; }
        internal int Epoch { get; }
        internal bool OuterRail { get; }
        internal bool ScreenEdge { get; }
        internal bool Left { get; }
        internal IReadOnlyList<PetRailTransfer.Step> Steps { get; }
        internal IReadOnlyList<PetPlaneTransfer.Cel> Cels { get; }
        internal Plan(PetPlaneTransfer.Landing from, PetPlaneTransfer.Landing to, int epoch, IReadOnlyList<PetRailTransfer.Step> steps, bool outerRail, bool left, bool screenEdge = false)
        { From = from; To = to; Epoch = epoch; Steps = steps.ToArray(); Cels = Steps.Select(s => s.Cel).ToArray(); OuterRail = outerRail; Left = left; ScreenEdge = screenEdge; }
        /// <summary>
        /// Keeps the endpoints, epoch and flags but swaps in a new step list, so Proof can check a
        /// window of steps through the normal Safe dispatch.
        /// </summary>
        internal Plan WithSteps(IReadOnlyList<PetRailTransfer.Step> steps) => new(From, To, Epoch, steps, OuterRail, Left, ScreenEdge);
    }

    internal sealed class Proof
    {
        private readonly Plan _plan;
        private readonly PetShellGeometry.Module[] _modules;
        private readonly PetDecorationLayout.Box _screen;
        private readonly PetDecorationLayout.Box[] _content;
        private readonly PetDecorationLayout.Resolved[] _props;
        private readonly Func<bool> _contextIsCurrent;
        private int _next;
        private ProofState _state;

        /// <summary>
        /// Reading State checks the context callback. Once the context is stale the proof becomes
        /// Cancelled and stays Cancelled, even if the context later reports current again.
        /// </summary>
        internal ProofState State { get { if (_state != ProofState.Cancelled && !_contextIsCurrent()) _state = ProofState.Cancelled; return _state; } }
        internal int ValidatedSteps => _next;

        internal Proof(Plan plan, IReadOnlyList<PetShellGeometry.Module> modules, PetDecorationLayout.Box screen, IReadOnlyList<PetDecorationLayout.Box> content, IReadOnlyList<PetDecorationLayout.Resolved> props, Func<bool> contextIsCurrent)
        {
            ArgumentNullException.ThrowIfNull(contextIsCurrent);
            _plan = plan;
            _modules = modules.ToArray();
            _screen = screen;
            _content = content.ToArray();
            _props = props.ToArray();
            _contextIsCurrent = contextIsCurrent;
        }

        /// <summary>
        /// Each call checks at most stepLimit new steps (1 to 32). A terminal state is returned
        /// unchanged without further checking.
        /// </summary>
        internal ProofState Advance(int stepLimit = 8)
        {
            if (stepLimit is < 1 or > 32) throw new ArgumentOutOfRangeException(nameof(stepLimit));
            if (State != ProofState.Pending) return State;
            // Rail and screen-edge plans need between 1 and 2048 steps. A plane plan with no steps
            // falls through and is checked whole in one call.
            if ((_plan.OuterRail || _plan.ScreenEdge) && (_plan.Steps.Count > 2048 || _plan.Steps.Count == 0)) return _state = ProofState.Rejected;
            if (_plan.Steps.Count == 0)
                return _state = PetSupportTransfer.Safe(_plan, _modules, _screen, _content, _props) ? ProofState.Accepted : ProofState.Rejected;
            var end = Math.Min(_plan.Steps.Count, _next + stepLimit);
            // The window starts one step before the next unchecked step, so the join between the
            // previous window and this one is checked too. With 10 steps and a limit of 8, the
            // first call checks steps 0 to 7. The second call checks steps 7 to 9 and ends
            // Accepted.
            var first = Math.Max(0, _next - 1);
            var window = new PetRailTransfer.Step[end - first];
            for (var i = 0; i < window.Length; i++) window[i] = _plan.Steps[first + i];
            if (!PetSupportTransfer.Safe(_plan.WithSteps(window), _modules, _screen, _content, _props)) return _state = ProofState.Rejected;
            _next = end;
            if (_next == _plan.Steps.Count) _state = ProofState.Accepted;
            // This returns State rather than _state, so a context that went stale during the check
            // is reported as Cancelled.
            return State;
        }
    }
}

/// <summary>
/// Layouts are owned by the cache: every stored value is disposed on Clear or Dispose, and callers
/// should not dispose what Get returns.
/// </summary>
internal sealed class PetTextLayoutCache<T> : IDisposable where T : class, IDisposable
{
    private readonly int _capacity;
    private readonly Dictionary<Key, T> _items = [];
    private readonly Func<Key, T> _create;
    internal long Creations { get; private set; }
    internal int Count => _items.Count;

    internal PetTextLayoutCache(int capacity, Func<Key, T> create)
    { if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity)); _capacity = capacity; _create = create ?? throw new ArgumentNullException(nameof(create)); }

    internal T Get(Key key)
    {
        if (key.Format is null || key.Text is null || !float.IsFinite(key.Width) || !float.IsFinite(key.Height) || key.Width <= 0 || key.Height <= 0)
            throw new ArgumentException("Layout requires a format and finite positive dimensions");
        if (_items.TryGetValue(key, out var existing)) return existing;
        var created = _create(key);
        try
        {
            // A full cache is cleared completely rather than losing a single entry. This happens
            // after the factory has run, so a failing factory leaves the existing entries in
            // place.
            if (_items.Count >= _capacity) Clear();
            _items.Add(key, created);
            Creations++;
            return created;
        }
        catch { created.Dispose(); throw; }
    }
    internal void Clear() { foreach (var item in _items.Values) item.Dispose(); _items.Clear(); }
    public void Dispose() => Clear();

    internal readonly struct Key(string text, object format, float width, float height) : IEquatable<Key>
    {
        internal string Text { get; } = text; internal object Format { get; } = format; internal float Width { get; } = width; internal float Height { get; } = height;
        /// <summary>
        /// Format is matched by reference, not by value. GetHashCode uses
        /// RuntimeHelpers.GetHashCode so that the hash agrees with this equality.
        /// </summary>
        public bool Equals(Key other) => Text == other.Text && ReferenceEquals(Format, other.Format) && Width == other.Width && Height == other.Height;
        public override bool Equals(object? obj) => obj is Key other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Text, RuntimeHelpers.GetHashCode(Format), Width, Height);
    }

    private sealed class Fixture : IDisposable { internal int Disposals; public void Dispose() => Disposals++; }

    /// <summary>
    /// Self-check with capacity 2. A repeated key must return the same object, and a different
    /// Format object counts as a new key. A factory failure must not evict anything, and a third
    /// distinct key must clear and dispose both entries. Width and height each take part in the
    /// key, and a second Clear must not dispose anything again.
    /// </summary>
    internal static void AssertContract()
    {
        var owner = new object();
        var other = new object();
        var made = new List<Fixture>();
        using var cache = new PetTextLayoutCache<Fixture>(2, k => { if (k.Text == "failure") throw new Exception("fixture factory failure"); var fixture = new Fixture(); made.Add(fixture); return fixture; });
        var first = cache.Get(new PetTextLayoutCache<Fixture>.Key("fixture", owner, 100, 24));
        if (!ReferenceEquals(first, cache.Get(new PetTextLayoutCache<Fixture>.Key("fixture", owner, 100, 24))) || cache.Creations != 1) throw new Exception("Stable layout was recreated");
        var second = cache.Get(new PetTextLayoutCache<Fixture>.Key("fixture", other, 100, 24));
        try { cache.Get(new PetTextLayoutCache<Fixture>.Key("failure", owner, 100, 24)); throw new InvalidOperationException("Failure ignored"); }
        catch (Exception ex) when (ex.Message == "fixture factory failure") { }
        if (cache.Count != 2 || first.Disposals != 0 || second.Disposals != 0) throw new Exception("Factory failure evicted usable layouts");
        // The cache already holds two entries, so this third distinct key (width 101) clears and
        // disposes both first and second, leaving only the new entry.
        cache.Get(new PetTextLayoutCache<Fixture>.Key("fixture", other, 101, 24));
        if (cache.Count != 1 || first.Disposals != 1 || second.Disposals != 1) throw new Exception("Width or bounded eviction/release failed");
        // This differs from the previous key only by height, so it is added alongside it, giving a
        // count of 2 without eviction.
        cache.Get(new PetTextLayoutCache<Fixture>.Key("fixture", other, 101, 25));
        if (cache.Count != 2) throw new Exception("Height omitted from layout key");
        cache.Clear(); cache.Clear();
        if (cache.Count != 0 || made.Any(v => v.Disposals != 1)) throw new Exception("Reset leaked or double-disposed a layout");
    }
}
