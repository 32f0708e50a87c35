namespace GarreRa.Core.Overlay;

/// <summary>One overlay window's box in the layout stage (top-left, logical px).</summary>
public readonly record struct OverlayVisorRect(float X, float Y, float W, float H)
{
    public float Right => X + W;
    public float Bottom => Y + H;

    public bool Contains(float x, float y)
        => x >= X && x <= Right && y >= Y && y <= Bottom;

    /// <summary>
    /// Uses strict comparisons, so boxes that only share an edge do not hit, while Contains counts
    /// edges as inside.
    /// </summary>
    public bool Hits(OverlayVisorRect other)
        => X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;
}

/// <summary>Named places for the movable visor windows.
/// Side slots (L-*/R-*) anchor the window's top corner; the top slots anchor the body's top corner; B-mid centers the body.
/// Windows in one side column are stacked so they do not overlap; when a column overflows, its last window moves to a free
/// slot on another side (<see cref="Arrange(Dictionary{string, string}, IReadOnlyDictionary{string, ValueTuple{float, float}}, float, int)"/>).
/// Priority: team, events, chat; positions are clamped <see cref="ScreenMargin"/> from the work-area edge.</summary>
public static class OverlayVisorLayout
{
    /// <summary>The movable visor windows.</summary>
    public static readonly string[] Groups = { Team, Events, Chat };
    /// <summary>The place keys.</summary>
    public static readonly string[] SlotKeys =
        { "L-top", "L-mid", "L-bottom", "R-top", "R-mid", "R-bottom", "T-left", "T-right", "B-mid" };

    /// <summary>Default placement.</summary>
    public static IReadOnlyDictionary<string, string> DefaultLayout { get; } = new Dictionary<string, string>
    {
        [Team] = "R-mid", [Events] = "R-top", [Chat] = "L-bottom",
    };

    public const string Team = "team", Events = "events", Chat = "chat";
    /// <summary>The places a window in that group may use (Team: the side places only).</summary>
    public static IReadOnlyList<string> Allowed(string group)
        => group == Team ? SlotKeys.Where(IsSideSlot).ToArray() : SlotKeys;
    /// <summary>Outer edge / gap between windows / min chat height.</summary>
    public const float Edge = 56, Gap = 18, ChatMinHeight = 104;
    /// <summary>The order priority: team, events, chat.</summary>
    private static readonly string[] Priority = { Team, Events, Chat };
    /// <summary>Distance from the display edge when clamping a window back inside.</summary>
    public const float ScreenMargin = 8;
    /// <summary>Bottom of the R-bottom slot and the tops of the L-mid and R-mid slots.</summary>
    public const float RightBottom = 790, LeftMidTop = 415.59f, RightMidTop = 385.59f;

    /// <summary>Whether a slot belongs to a side ("L-*" or "R-*").</summary>
    public static bool IsSideSlot(string slot) => slot.Length > 0 && (slot[0] == 'L' || slot[0] == 'R');
    /// <summary>Whether the slot anchors the window's RIGHT edge.</summary>
    public static bool IsRightAligned(string slot) => (slot.Length > 0 && slot[0] == 'R') || slot == "T-right";
    /// <summary>Top-left of a window in a slot: side places a margin from an edge, top places around the display center.</summary>
    /// <param name="h">The measured box height, used by the places anchored at a bottom line.</param>
    public static (float X, float Y) Place(string slot, float w, float h, float layoutWidth) => slot switch
    {
        "L-top" => (Edge, 132),
        "L-mid" => (Edge, LeftMidTop),
        "L-bottom" => (Edge, MathF.Min(877 - h, MathF.Max(668, 772 - h / 2))),
        "R-top" => (layoutWidth - Edge - w, 150),
        "R-mid" => (layoutWidth - Edge - w, RightMidTop),
        "R-bottom" => (layoutWidth - Edge - w, RightBottom - h),
        "T-left" => (MathF.Max(384, layoutWidth / 2 - 470 - w / 2), 250),
        "T-right" => (MathF.Min(layoutWidth / 2 + 470 - w / 2, layoutWidth - Edge - w - 24 - w), 250),
        // B-mid: centered, its bottom at y = 846.
        _ => (layoutWidth / 2 - w / 2, 846 - h),
    };

    /// <summary>Places that cover the fixed game HUD (1920-base coordinates, x shifted by <c>layoutWidth − 1920</c>).</summary>
    public static IReadOnlyList<(string Id, OverlayVisorRect Rect)> GameHud(float layoutWidth)
    {
        // The HUD is defined on a 1920-wide base. Right-anchored parts shift by the full extra
        // width, and centered parts shift by half of it.
        float shift = layoutWidth - 1920, half = shift / 2;
        return new[]
        {
            ("ship-panel", new OverlayVisorRect(20, 0, 340, 390)),
            ("heading", new OverlayVisorRect(660 + half, 15, 600, 60)),
            ("corner-icon", new OverlayVisorRect(1700 + shift, 35, 185, 100)),
            ("game-chat", new OverlayVisorRect(60, 420, 380, 230)),
            ("ladder-left", new OverlayVisorRect(0, 340, 45, 390)),
            ("ladder-right", new OverlayVisorRect(layoutWidth - 45, 320, 45, 420)),
            ("crosshair", new OverlayVisorRect(570 + half, 440, 600, 320)),
            ("speed", new OverlayVisorRect(830 + half, 860, 260, 80)),
            ("vitals", new OverlayVisorRect(35, 895, 260, 150)),
            ("key-hints", new OverlayVisorRect(1660 + shift, 845, 225, 200)),
        };
    }

    /// <summary>Top-left of the direct-message badge: on the right, above y = 845.</summary>
    public static (float X, float Y) DirectMessageBadge(float w, float h, float layoutWidth) => (layoutWidth - Edge - w, 845 - h - 14);

    /// <summary>Sort key: top place before middle before bottom.</summary>
    private static int Order(string slot) => slot.EndsWith("top", StringComparison.Ordinal) ? 0 : slot.EndsWith("mid", StringComparison.Ordinal) ? 1 : 2;


    // ------------------------------------------------------------------
    // Arrangement: windows in the same side column are stacked without overlap,
    // and free windows are moved apart vertically when they overlap.
    // ------------------------------------------------------------------

    /// <summary>Per side the highest window top (Ceiling) and the lowest column bottom (Floor).</summary>
    private static readonly Dictionary<char, (float Ceiling, float Floor)> Limit = new() { ['L'] = (110, 877), ['R'] = (150, 790) };

    /// <summary>Preferred order of the places a window moves to when its side column overflows.</summary>
    private static readonly string[] Pref = { "B-mid", "T-left", "T-right", "R-top", "R-mid", "R-bottom", "L-top", "L-mid", "L-bottom" };

    /// <summary>Positions for windows in slots. A side column that does not fit between its limits moves its last window
    /// to a free slot on another side (up to three times); the rest is stacked top to bottom and pushed up as needed.
    /// May change <paramref name="layout"/>.</summary>
    public static Dictionary<string, (float X, float Y)> Arrange(
        Dictionary<string, string> layout, IReadOnlyDictionary<string, (float W, float H)> sizes, float layoutWidth, int depth = 0)
    {
        var pos = sizes.ToDictionary(kv => kv.Key, kv => Place(layout[kv.Key], kv.Value.W, kv.Value.H, layoutWidth));
        foreach (char side in new[] { 'L', 'R' })
        {
            // A stable sort keeps the order of sizes among windows in the same top/mid/bottom
            // band.
            var column = sizes.Keys.Where(id => layout[id][0] == side).OrderBy(id => Order(layout[id])).ToList();
            if (column.Count == 0) continue;
            var (ceiling, floor) = Limit[side];
            // Overflow example on the R side: the room is 790 − 150 = 640, so windows of 300 and
            // 340 need 300 + 340 + 18 = 658 and the last one moves. A single window never moves,
            // and depth stops the recursion after three moves.
            if (column.Sum(id => sizes[id].H) + Gap * (column.Count - 1) > floor - ceiling && column.Count > 1 && depth < 3)
            {
                string last = column[^1];
                // Team never leaves its column, and events stays when team shares the column, so
                // either may still overflow and get pushed up.
                bool stays = last == Team || (last == Events && column.Contains(Team));
                // Taken from every group's slot, not only the sized ones, so a move never lands on
                // a slot that is already held.
                var used = layout.Values.ToHashSet();
                var free = Allowed(last).Where(k => k[0] != side && !used.Contains(k))
                    .OrderBy(k => Array.IndexOf(Pref, k)).ToList();
                if (!stays && free.Count > 0)
                {
                    layout[last] = free[0];
                    // The whole arrangement starts over because the moved window changes both the
                    // column it left and the slot it joins.
                    return Arrange(layout, sizes, layoutWidth, depth + 1);
                }
            }
            float y = 0;
            var stacked = new List<(string Id, float Y)>();
            string? previous = null;
            foreach (string id in column)
            {
                // Team directly below events keeps its own place.
                y = id == Team && previous == Events ? pos[id].Y : MathF.Max(pos[id].Y, y);
                stacked.Add((id, y));
                y += sizes[id].H + Gap;
                previous = id;
            }
            // y already holds one trailing Gap, which is removed. Every window is shifted up by
            // the same amount but stops at the ceiling, so on a very tall column windows may
            // overlap at the ceiling.
            float overflow = MathF.Max(0, y - Gap - floor);
            foreach (var (id, top) in stacked)
                pos[id] = (pos[id].X, MathF.Max(ceiling, top - overflow));
        }
        return pos;
    }

    /// <summary>Highest top for the events window, by the side its center is on.</summary>
    public static float EventsCeiling(float x, float w, float layoutWidth)
        => x + w / 2 > layoutWidth / 2 ? Limit['R'].Ceiling : Limit['L'].Ceiling;

    /// <summary>Lowest top for the events window.</summary>
    public static float EventsFloor(float h) => 1072 - h;

    /// <summary>The area where the events and team windows overlap, or null when they don't.</summary>
    public static OverlayVisorRect? EventsOverlap(
        IReadOnlyDictionary<string, (float X, float Y)> positions, IReadOnlyDictionary<string, (float W, float H)> sizes)
    {
        // Both events and team must have positions. sizes must hold both, or the lookup throws.
        if (!positions.TryGetValue(Events, out var ev) || !positions.TryGetValue(Team, out var team)) return null;
        var events = new OverlayVisorRect(ev.X, ev.Y, sizes[Events].W, sizes[Events].H);
        var teamRect = new OverlayVisorRect(team.X, team.Y, sizes[Team].W, sizes[Team].H);
        if (!events.Hits(teamRect)) return null;
        float x = MathF.Max(events.X, teamRect.X), y = MathF.Max(events.Y, teamRect.Y);
        return new OverlayVisorRect(x, y, MathF.Min(events.Right, teamRect.Right) - x, MathF.Min(events.Bottom, teamRect.Bottom) - y);
    }

    /// <summary>Positions for all windows: those with a slot are arranged by slot, free ones sit at their own corner;
    /// all are clamped into the work area and overlapping ones are moved apart vertically.</summary>
    public static Dictionary<string, (float X, float Y)> Arrange(
        Dictionary<string, OverlayVisorSpot> spots, IReadOnlyDictionary<string, (float W, float H)> sizes, float layoutWidth)
    {
        // Only windows with a slot go to the slot arrangement, which may rewrite their slots.
        // Those rewrites are copied back into spots just below.
        var slotLayout = sizes.Keys.Where(id => spots[id].Slot != null).ToDictionary(id => id, id => spots[id].Slot!);
        Dictionary<string, (float X, float Y)> pos = slotLayout.Count == 0 ? new() : Arrange(slotLayout,
            sizes.Where(kv => slotLayout.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value), layoutWidth);

        OverlayVisorRect FreeRect(string id, float y) => new(pos[id].X, y, sizes[id].W, sizes[id].H);

        foreach (var (id, slot) in slotLayout) spots[id] = OverlayVisorSpot.At(slot);
        foreach (var (id, (w, h)) in sizes)
        {
            var spot = spots[id];
            (float X, float Y) p = spot.Free ? spot.Corner(w, h) : pos[id];
            // Clamp toward the work area.
            pos[id] = (Math.Clamp(p.X, ScreenMargin, MathF.Max(ScreenMargin, layoutWidth - ScreenMargin - w)),
                       Math.Clamp(p.Y, ScreenMargin, MathF.Max(ScreenMargin, 1072 - h)));
        }

        // Free windows first, then by priority (team, events, chat); team goes right before events.
        var order = new List<string>(sizes.Keys.OrderBy(id => spots[id].Free ? 0 : 1)
            .ThenBy(id => Array.IndexOf(Priority, id)));
        int evIdx = order.IndexOf(Events), tIdx = order.IndexOf(Team);
        // Moves team to just before events even when events is free and team is slotted, so events
        // is always handled after team.
        if (evIdx >= 0 && tIdx > evIdx) { order.RemoveAt(tIdx); order.Insert(evIdx, Team); }
        // Index 0 keeps its clamped place, and each later window only avoids the ones before it.
        // Windows placed earlier are never moved again.
        for (int idx = 1; idx < order.Count; idx++)
        {
            string id = order[idx];
            List<string> placed = order.Take(idx).ToList();
            float h = sizes[id].H;
            // Events near the team window moves directly above or below it, if that spot is clear of the others.
            if (id == Events && placed.Contains(Team)
                && new OverlayVisorRect(pos[id].X, pos[id].Y - Gap, sizes[id].W, h + 2 * Gap).Hits(FreeRect(Team, pos[Team].Y)))
            {
                // If events' center is at or above team's center, it goes above team but not above
                // the ceiling; otherwise below, but not past the floor. It only ever moves further
                // away from team, never back toward it.
                float team = pos[Team].Y, to = pos[id].Y + h / 2 <= team + sizes[Team].H / 2
                    ? MathF.Min(pos[id].Y, MathF.Max(EventsCeiling(pos[id].X, sizes[id].W, layoutWidth), team - Gap - h))
                    : MathF.Max(pos[id].Y, MathF.Min(EventsFloor(h), team + sizes[Team].H + Gap));
                // Team is skipped here because at the ceiling or floor the chosen spot may still
                // touch team.
                if (!placed.Any(other => other != Team && FreeRect(id, to).Hits(FreeRect(other, pos[other].Y))))
                {
                    pos[id] = (pos[id].X, to);
                    continue;
                }
            }
            // An overlapping window moves to the nearest clear spot directly above or below an already placed one.
            if (placed.Any(other => FreeRect(id, pos[id].Y).Hits(FreeRect(other, pos[other].Y))))
            {
                // Each placed window offers one spot Gap above it and one Gap below. Spots off the
                // work area or hitting any placed window are dropped. If none remain, the window
                // stays where it is and keeps overlapping.
                List<float> candidates = placed.SelectMany<string, float>(other => new[]
                {
                    pos[other].Y - Gap - h, pos[other].Y + sizes[other].H + Gap,
                }).Where(y => y >= ScreenMargin && y + h <= 1072)
                  .Where(y => !placed.Any(other => FreeRect(id, y).Hits(FreeRect(other, pos[other].Y))))
                  .OrderBy(y => MathF.Abs(y - pos[id].Y)).ToList();
                if (candidates.Count > 0) pos[id] = (pos[id].X, candidates[0]);
            }
        }
        return pos;
    }
}
