using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace GarreRa.Desktop;

/// <summary>
/// The visor's groups laid out and drawn in box units (the renderer scales them): the team panel
/// (heading, counts, one row per member with its health ring), the events and chat lists, the top
/// notice and the direct-message badge. Each group returns its content height. Text too wide for
/// its field becomes a marquee (<see cref="Scrolls"/>, at most
/// <see cref="OverlayVisorRenderer.MaxScrolling"/> per group, none while columns narrow) and is
/// otherwise cut with an ellipsis; health rings are left to the renderer as <see cref="Rings"/>.
/// </summary>
internal sealed class OverlayVisorDraw
{
    /// <summary>How one health ring looks now.</summary>
    internal readonly record struct HealthLook(OverlayVisorVitals Vitals, float Fraction, float Alpha, float Flash, float Glow);

    /// <summary>Where a member's health ring goes, keyed by the member's name.</summary>
    internal readonly record struct RingSpot(string Key, OverlayVisorMember Member, float X, float Y);

    /// <summary>A marquee: the run, its field (X, Y, W) and its full text width, in row and draw order.</summary>
    internal readonly record struct ScrollField(OverlayVisorRun Run, float X, float Y, float W, float TextW, int Row, int Order);

    internal const float HeaderHeight = 30, CountsHeight = 24, MemberRow = 28, EventRow = 44, ChatRow = 26, Gap = 10, Inset = 8;
    internal const float RingRadius = 7, RingSpace = 20;
    internal const double TopIntro = 0.6;
    private const float Body = 14, Small = 12, Title = 16;

    /// <summary>The team panel's columns and their share of its width.</summary>
    internal static readonly (string key, float basis)[] MemberColumns =
        [("name", 130), ("ship", 100), ("place", 110), ("status", 64)];

    internal static float EventsBoxHeight(int count) => HeaderHeight + Math.Max(0, count) * EventRow + Gap;
    internal static float ChatBoxHeight(int count) => HeaderHeight + Math.Max(0, count) * ChatRow + Gap;

    /// <summary>The team panel's width for the given column widths (the bases when none): insets and gaps included.</summary>
    internal static float TeamWidth(IReadOnlyList<float>? columns = null)
    {
        var widths = columns ?? MemberColumns.Select(c => c.basis).ToArray();
        return 2 * Inset + widths.Sum() + Gap * Math.Max(0, widths.Count - 1);
    }

    /// <summary>Whether the top notice still plays its intro, the given seconds after it appeared.</summary>
    internal static bool TopAnimating(double sinceNotice) => sinceNotice >= 0 && sinceNotice < TopIntro;

    /// <summary>A member's health ring: track and fill, a white flash after a hit and a glow after a revive.</summary>
    internal static void HealthRing(OverlayVisorPainter p, OverlayVisorStyle st, float x, float y, HealthLook look)
    {
        var color = look.Vitals switch
        {
            OverlayVisorVitals.Alive => look.Fraction >= 0.5f ? st.Ok : look.Fraction >= 0.25f ? st.Warn : st.Bad,
            OverlayVisorVitals.Downed => st.Warn,
            OverlayVisorVitals.Ended => st.Bad,
            _ => st.Dim,
        };
        p.Ring(x, y, RingRadius, look.Fraction, color, 2.2f, alpha: look.Alpha);
        if (look.Flash > 0) p.Ring(x, y, RingRadius, 1, new Color4(1, 1, 1, 1), 2.2f, 0, look.Flash);
        if (look.Glow > 0) p.Ring(x, y, RingRadius + 2, 1, color, 4f, 0, look.Glow * 0.5f);
    }

    private readonly OverlayVisorPainter _p;
    private readonly OverlayVisorStyle _st;
    private readonly bool _right;
    private readonly double _now;
    private readonly float _width;
    private int _scrolling;

    internal OverlayVisorDraw(OverlayVisorPainter painter, OverlayVisorStyle style, bool right, double now, float width)
    {
        _p = painter; _st = style; _right = right; _now = now; _width = width;
    }

    /// <summary>The team panel's column widths; the bases when not set.</summary>
    internal IReadOnlyList<float> Columns { get; init; } = MemberColumns.Select(c => c.basis).ToArray();

    /// <summary>While columns narrow, overflowing text is cut rather than started as a marquee.</summary>
    internal bool Narrowing { get; init; }

    /// <summary>No heading: the list stands on its own (the chat without its plate).</summary>
    internal bool Bare { get; init; }

    /// <summary>A fixed content height for the team panel; 0 grows with its rows.</summary>
    internal float FixedHeight { get; init; }

    internal List<RingSpot> Rings { get; } = [];
    internal List<ScrollField> Scrolls { get; } = [];

    internal float HeaderWidth(OverlayVisorScene s) =>
        2 * Inset + Math.Max(_p.Measure(s.TeamHeading, false, FontWeight.SemiBold, Title), CountsWidth(s));

    /// <summary>The widest text of each team column, the name with room for its ring.</summary>
    internal float[] NaturalColumns(IReadOnlyList<OverlayVisorMember> members) =>
        Enumerable.Range(0, MemberColumns.Length).Select(i => members.Select(m =>
            _p.Measure(Cell(m, i), false, FontWeight.Medium, Body) + (i == 0 ? RingSpace : 0)).DefaultIfEmpty(0).Max()).ToArray();

    internal float EventsNaturalWidth(OverlayVisorScene s) => 2 * Inset + s.Events.Select(e =>
        Math.Max(_p.Measure(e.Title, false, FontWeight.SemiBold, Body) + Gap + _p.Measure(e.Time, true, FontWeight.Medium, Small),
            _p.Measure(e.Detail, false, FontWeight.Normal, Small))).Append(_p.Measure(s.EventsTitle, false, FontWeight.SemiBold, Title)).Max();

    internal float ChatNaturalWidth(OverlayVisorScene s) => 2 * Inset + s.Chat.Select(c =>
        _p.Measure(c.Who, false, FontWeight.SemiBold, Body) + 6 + _p.Measure(c.Text, false, FontWeight.Normal, Body))
        .Append(Bare ? 0 : _p.Measure(s.ChatTitle, false, FontWeight.SemiBold, Title)).Max();

    internal float Team(OverlayVisorScene s)
    {
        Heading(s.TeamHeading, _width);
        // The counts line: online, in game and same server, each with its label.
        var x = Inset;
        foreach (var (value, label) in new[] { s.Online, s.InGame, s.SameServer }.Zip(s.CountLabels))
        {
            _p.Text(value.ToString(System.Globalization.CultureInfo.InvariantCulture), x, HeaderHeight, true, FontWeight.SemiBold, Body, _st.Accent);
            x += _p.Measure(value.ToString(System.Globalization.CultureInfo.InvariantCulture), true, FontWeight.SemiBold, Body) + 4;
            _p.Text(label, x, HeaderHeight + 1, false, FontWeight.Normal, Small, _st.Dim);
            x += _p.Measure(label, false, FontWeight.Normal, Small) + Gap;
        }
        if (s.RealtimeUnknown.Length > 0) _p.Text(s.RealtimeUnknown, x, HeaderHeight + 1, false, FontWeight.Normal, Small, _st.Warn);
        var y = HeaderHeight + CountsHeight;
        var limit = FixedHeight > 0 ? FixedHeight : float.PositiveInfinity;
        for (var row = 0; row < s.Members.Count && y + MemberRow <= limit; row++, y += MemberRow)
        {
            var m = s.Members[row];
            var alpha = m.State is OverlayVisorMemberState.InGame or OverlayVisorMemberState.AppOnly ? 1f : 0.6f;
            if (m.Pinned) _p.Fill(Inset - 4, y + 4, 2, MemberRow - 8, _st.Accent, alpha);
            var cx = Inset;
            for (var column = 0; column < MemberColumns.Length && column < Columns.Count; column++)
            {
                var w = Columns[column];
                var tx = cx;
                if (column == 0)
                {
                    if (m.Vitals != OverlayVisorVitals.None) Rings.Add(new(m.Name, m, cx + RingRadius, y + MemberRow / 2));
                    tx += RingSpace;
                }
                var color = column switch { 1 => _st.Dim, 2 => m.SameServer ? OverlayVisorStyle.PlaceTone : _st.Dim, 3 => OverlayVisorStyle.StatusInk, _ => _st.Ink };
                Field(new(Cell(m, column), false, column == 0 ? FontWeight.SemiBold : FontWeight.Medium, Body, color), tx, y + 5, w - (tx - cx), row, column, alpha);
                cx += w + Gap;
            }
        }
        if (s.PageLabel.Length > 0)
        {
            _p.Text(s.PageLabel, Inset, y + 2, true, FontWeight.Medium, Small, _st.Dim);
            y += 20;
        }
        return FixedHeight > 0 ? FixedHeight : y;
    }

    internal float Events(OverlayVisorScene s)
    {
        var y = Heading(s.EventsTitle, _width);
        for (var row = 0; row < s.Events.Count; row++, y += EventRow)
        {
            var e = s.Events[row];
            var alpha = e.Opacity * (1 - e.Leave) * e.LeaveFrom;
            if (alpha <= 0.001f) continue;
            // Unrevealed events slide in from their own side.
            var dx = (1 - Math.Clamp(e.Reveal, 0, 1)) * 24 * (_right ? 1 : -1);
            var tone = _st.Tone(e.Tone);
            _p.Fill(Inset + dx - 4, y + 6, 2, EventRow - 12, tone, alpha);
            var time = _p.Measure(e.Time, true, FontWeight.Medium, Small);
            Field(new(e.Title, false, FontWeight.SemiBold, Body, _st.Ink), Inset + dx, y + 4, _width - 2 * Inset - time - Gap, row, 0, alpha);
            _p.Text(e.Time, _width - Inset - time + dx, y + 6, true, FontWeight.Medium, Small, _st.Dim, alpha);
            Field(new(e.Detail, false, FontWeight.Normal, Small, tone), Inset + dx, y + 24, _width - 2 * Inset, row, 1, alpha);
        }
        return y;
    }

    internal float Chat(OverlayVisorScene s)
    {
        var y = Bare ? 0 : Heading(s.ChatTitle, _width);
        for (var row = 0; row < s.Chat.Count; row++, y += ChatRow)
        {
            var line = s.Chat[row];
            var who = _p.Measure(line.Who, false, FontWeight.SemiBold, Body) + 6;
            _p.Text(line.Who, Inset, y + 4, false, FontWeight.SemiBold, Body, _st.Accent, line.Opacity);
            Field(new(line.Text, false, FontWeight.Normal, Body, _st.Ink), Inset + who, y + 4, _width - 2 * Inset - who, row, 0, line.Opacity);
        }
        return y;
    }

    /// <summary>The top notice, centred in its 1100-wide box; it fades in over the intro.</summary>
    internal float Top(OverlayVisorScene s, double sinceNotice)
    {
        var alpha = TopAnimating(sinceNotice) ? (float)(sinceNotice / TopIntro) : 1f;
        var tone = s.NoticeIsRally ? _st.Warm : _st.Accent;
        float Centre(string text, float y, bool numeric, FontWeight weight, float size, Color4 color)
        {
            _p.Text(text, (_width - _p.Measure(text, numeric, weight, size)) / 2, y, numeric, weight, size, color, alpha);
            return y + size * 1.7f;
        }
        _p.Line(310, 56, 790, 56, tone, alpha, 1.4f);
        var y = Centre(s.NoticeTitle, 64, false, FontWeight.Bold, 22, tone);
        y = Centre(s.NoticeBody, y, false, FontWeight.Medium, Body, _st.Ink);
        if (s.NoticeTimer.Length > 0) y = Centre(s.NoticeTimer, y, true, FontWeight.SemiBold, Title, _st.Ink);
        if (s.NoticeHint.Length > 0) y = Centre(s.NoticeHint, y, false, FontWeight.Normal, Small, _st.Dim);
        _p.Line(310, y + 6, 790, y + 6, tone, alpha, 1.4f);
        return y + 12;
    }

    /// <summary>The unread direct-message badge: its text in a rounded frame.</summary>
    internal float DirectMessage(string text)
    {
        var w = Math.Min(_width, _p.Measure(text, false, FontWeight.SemiBold, Body) + 2 * Inset + 12);
        var x = _right ? _width - w : 0;
        _p.RoundStroke(x, 4, w, 30, 6, _st.Accent, 0.9f, 1.4f);
        _p.Diamond(x + Inset + 2, 19, 6, _st.Accent);
        Field(new(text, false, FontWeight.SemiBold, Body, _st.Ink), x + Inset + 12, 9, w - 2 * Inset - 12, 0, 0, 1);
        return 40;
    }

    private float Heading(string title, float width)
    {
        _p.Text(title, Inset, 4, false, FontWeight.SemiBold, Title, _st.Ink);
        _p.Line(Inset, HeaderHeight - 3, width - Inset, HeaderHeight - 3, _st.Deco, 0.6f);
        return HeaderHeight;
    }

    private float CountsWidth(OverlayVisorScene s) =>
        new[] { s.Online, s.InGame, s.SameServer }.Zip(s.CountLabels).Sum(c =>
            _p.Measure(c.First.ToString(System.Globalization.CultureInfo.InvariantCulture), true, FontWeight.SemiBold, Body) + 4
            + _p.Measure(c.Second, false, FontWeight.Normal, Small) + Gap);

    private static string Cell(OverlayVisorMember m, int column) => column switch
    {
        0 => m.Name, 1 => m.Ship, 2 => m.Place, _ => m.Status,
    };

    /// <summary>
    /// Draws a run in its field: whole when it fits, as a marquee the renderer moves when it does
    /// not and a marquee is free, else cut with an ellipsis.
    /// </summary>
    private void Field(OverlayVisorRun run, float x, float y, float w, int row, int order, float alpha)
    {
        if (run.Text.Length == 0 || w <= 0) return;
        var textW = _p.Width(run);
        if (textW <= w) { _p.Text(run.Text, x, y, run.Numeric, run.Weight, run.Size, run.Color, alpha); return; }
        if (!Narrowing && _scrolling < OverlayVisorRenderer.MaxScrolling && alpha >= 0.999f)
        {
            _scrolling++;
            Scrolls.Add(new(run, x, y, w, textW, row, order));
            return;
        }
        var text = run.Text;
        while (text.Length > 1 && _p.Measure(text + "…", run.Numeric, run.Weight, run.Size) > w) text = text[..^1];
        _p.Text(text + "…", x, y, run.Numeric, run.Weight, run.Size, run.Color, alpha);
    }
}
