/*
 * Draws an animated achievement toast as a WPF element: a glass card with cut left corners that
 * slides in, holds and slides out, with an unlit-to-lit sweep and edge glows. The constructor
 * resolves the localized title, memory line, rarity line and artwork for an achievement id.
 * PrepareGlass bakes the static card face at one DPI scale into unlit and lit bitmaps, a glow
 * bitmap and per-count summary drawings. OnRender composites those layers every frame from the
 * elapsed time that Advance stores. Advance also stores the queued-card count and asks for a
 * redraw only when the picture can change. After LifetimeMilliseconds nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarreRa.OverlayRuntime.Windows;

internal sealed class AchievementCelebrationCard : FrameworkElement
{
    /// <summary>
    /// Size of the card plate. The element is this size plus Bleed on every side, which leaves room
    /// for edge glows outside the plate.
    /// </summary>
    internal const double CardWidth = 364;
    internal const double CardHeight = 108;
    internal const double Bleed = 24;
    /// <summary>
    /// The hold phase starts once EntryMilliseconds has passed. The exit phase is counted in
    /// LifetimeMilliseconds only when motion is not reduced.
    /// </summary>
    internal const double HoldMilliseconds = 4500;
    internal const double ExitMilliseconds = 300;
    /// <summary>
    /// Plate covers the whole card. Art is the 80×80 artwork square. Etch starts above the card and
    /// runs past its right edge, so the Outline clip crops the brand mark.
    /// </summary>
    private static readonly Rect Plate = new(0, 0, CardWidth, CardHeight);
    private static readonly Rect Art = new(18, 14, ArtSize, ArtSize);
    private static readonly Rect Etch = new(196, -40, 188, 188);
    internal const double CutWidth = 22;
    internal const double CutHeight = 12;
    /// <summary>
    /// Closed outline that cuts both left corners by 22 units across and 12 units down. Glass, glow
    /// and sweep layers are clipped to it.
    /// </summary>
    private static readonly Geometry Outline = Polygon(new Point(CutWidth, 0), new Point(CardWidth, 0), new Point(CardWidth, CardHeight), new Point(CutWidth, CardHeight), new Point(0, CardHeight - CutHeight), new Point(0, CutHeight));
    /// <summary>
    /// Shared by every card and loaded on first use. Each is null if the pack resource fails to
    /// load.
    /// </summary>
    private static readonly Lazy<ImageSource?> DarkMark = new(() => Load("startup_meteor_mark.png", "Brand"));
    private static readonly Lazy<ImageSource?> LightMark = new(() => Load("notification_mark_light.png", "Brand"));
    private static readonly Lazy<ImageSource?> Star = new(() => Load("startup_meteor_star.png", "Brand"));
    private readonly bool _light, _reduced;
    private readonly string _locale, _name, _memory;
    /// <summary>
    /// The text column starts at x = 114, right of the artwork, which ends at 98. It is at most 232
    /// wide, so it stops at 346, inside the 364 plate.
    /// </summary>
    private const double TextX = 114, TextWidth = 232, ArtSize = 80, RefractionRun = 198;
    private readonly int _summaryCount;
    private readonly ImageSource? _earned, _locked;
    private readonly Palette _palette;
    /// <summary>
    /// Baked layers for one DPI scale. They are built by PrepareGlass, or lazily by the first
    /// OnRender.
    /// </summary>
    private GlassCache? _glass;
    /// <summary>
    /// Milliseconds since the card started, set only through Advance.
    /// </summary>
    private double _elapsed;
    /// <summary>
    /// False until the first Advance, so the first call always accepts the queue count.
    /// </summary>
    private bool _hasFrame;
    private int _remaining;
    /// <summary>
    /// Cached "+N" drawing. It is reset when the count or the DPI scale changes.
    /// </summary>
    private DrawingGroup? _queueLabel;

    /// <summary>
    /// Maps time linearly onto 0..1 across [start, end] and clamps it. For example, 440 in 280..600
    /// gives 0.5.
    /// </summary>
    private static double Fraction(double time, double start, double end) => Math.Clamp((time - start) / (end - start), 0, 1);
    /// <summary>
    /// Cubic ease-out: 0.5 maps to 0.875.
    /// </summary>
    private static double EaseOut(double value) => 1 - Math.Pow(1 - value, 3);
    /// <summary>
    /// Smoothstep: starts and ends with zero slope, and 0.5 maps to 0.5.
    /// </summary>
    private static double Smooth(double value) => value * value * (3 - 2 * value);
    /// <summary>
    /// Half-sine bump that is 0 at and outside both ends and peaks at 1 at 0.5.
    /// </summary>
    private static double Pulse(double progress) => progress is <= 0 or >= 1 ? 0 : Math.Sin(Math.PI * progress);

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Once the lifetime has passed the element stays blank. The caller's timeline decides when
        // the element is removed.
        if (_elapsed >= LifetimeMilliseconds) return;
        if (_glass is null) PrepareGlass(VisualTreeHelper.GetDpi(this).PixelsPerDip);
        var glass = _glass!;
        var still = IsStill(_elapsed);
        // Milliseconds past the end of the hold; 0 during entry and hold.
        var exit = Math.Max(0, _elapsed - EntryMilliseconds - HoldMilliseconds);
        // Horizontal slide offset. On entry the card eases in from 364 to 0 over the first 300 ms;
        // at 150 ms the fraction is 0.5, EaseOut gives 0.875, and x = 45.5. On exit it stays put
        // until 110 ms and then slides right until 300 ms.
        var x = still ? 0 : _elapsed < EntryMilliseconds
            ? CardWidth * (1 - EaseOut(Fraction(_elapsed, 0, ExitMilliseconds)))
            : CardWidth * Smooth(Fraction(exit, 110, ExitMilliseconds));
        var front = still
            ? 1
            : EaseSweep(_elapsed, exit);
        // Boundary between the unlit part on the left and the lit part on the right, snapped to
        // whole device pixels. For example, front 0.5 at scale 1.25 gives 182 × 1.25 = 227.5,
        // which rounds to 228, and 228 / 1.25 = 182.4.
        var split = Math.Clamp(Math.Round(CardWidth * (1 - front) * glass.Scale) / glass.Scale, 0, CardWidth);
        dc.PushTransform(new TranslateTransform(Bleed + x, Bleed));
        // The lit side grows leftward from the right edge as front rises toward 1.
        if (split > 0) DrawSide(dc, glass, false, 0, split);
        if (split < CardWidth) DrawSide(dc, glass, true, split, CardWidth);
        DrawQueueCount(dc, glass.Scale, split);
        DrawLight(dc, glass, _palette, still, exit, front);
        dc.Pop();
        // The seam is pushed without the slide offset, so it stays at the element's right edge
        // while the card moves under it.
        dc.PushTransform(new TranslateTransform(Bleed, Bleed));
        // Seam strength rises over the first 140 ms and falls together with the exit slide.
        var edgeDepth = still ? 1 : EaseOut(Fraction(_elapsed, 0, 140)) * (1 - Smooth(Fraction(exit, 110, ExitMilliseconds)));
        DrawSeam(dc, _palette, edgeDepth);
        dc.Pop();
    }

    /// <summary>
    /// Sweep front: 0 until 280 ms, eased to 1 by 600 ms, then eased back to 0 over the first 150
    /// ms of exit.
    /// </summary>
    private static double EaseSweep(double elapsed, double exit)
        => Smooth(Fraction(elapsed, 280, 600)) * (1 - Smooth(Fraction(exit, 0, 150)));

    private void DrawSide(DrawingContext dc, GlassCache glass, bool lit, double left, double right)
    {
        // A clip is pushed only when the range is narrower than the card, which avoids the extra
        // clip when one side fills it.
        var clipped = right - left < CardWidth;
        if (clipped) dc.PushClip(new RectangleGeometry(new Rect(left, 0, right - left, CardHeight)));
        dc.DrawImage(lit ? glass.Lit : glass.Unlit, Plate);
        if (_summaryCount > 0)
        {
            // A summary card shows the name drawing for the count reached at this time. The key is
            // always one of the counts prepared in PrepareGlass.
            var names = glass.SummaryNames[SummaryCountAt(_elapsed)];
            dc.DrawDrawing(lit ? names.Lit : names.Unlit);
        }
        if (clipped) dc.Pop();
    }

    private void DrawQueueCount(DrawingContext dc, double scale, double split)
    {
        // Nothing is drawn when no cards are queued or when split is at the right edge, which
        // means nothing is lit.
        if (_remaining <= 0 || split >= CardWidth) return;
        _queueLabel ??= Drawing(drawing =>
        {
            // The label is right-aligned to x = 352 and trimmed to 40 units.
            var label = Format("+" + _remaining, 10.5, false, Brush(Hex(_light ? 5466229 : 11189447)), scale, maxWidth: 40);
            drawing.DrawText(label, new Point(352 - label.Width, 10));
        });
        // Clipped to the lit side, so "+N" appears only as the sweep reveals it.
        dc.PushClip(new RectangleGeometry(new Rect(split, 0, CardWidth - split, CardHeight)));
        dc.DrawDrawing(_queueLabel);
        dc.Pop();
    }

    private void DrawSeam(DrawingContext dc, Palette palette, double progress)
    {
        // Width, brightness and the inner line all grow with RarityLevel, and the light theme
        // mutes them through LightStrength (0.55).
        if (progress <= 0) return;
        var alpha = progress * palette.SeamAlpha * LightStrength;
        dc.DrawRectangle(Gradient(palette.Seam, 0, palette.Seam, alpha * .32, false), null, new Rect(CardWidth - CutWidth, 0, CutWidth, CardHeight));
        var vermilion = RarityLevel == 0 ? 1.6 : 2.4;
        dc.DrawRectangle(Brush(palette.Seam, alpha), null, new Rect(CardWidth - vermilion, 0, vermilion, CardHeight));
        // Only rarity 2 gets the thin inner line, 5 units from the edge and inset 8 units top and
        // bottom.
        if (RarityLevel == 2) dc.DrawRectangle(Brush(palette.Secondary, alpha * .62), null, new Rect(CardWidth - 5, 8, 1, CardHeight - 16));
    }

    private void DrawLight(DrawingContext dc, GlassCache glass, Palette palette, bool still, double exit, double front)
    {
        if (front is > 0 and < 1)
        {
            // A 26-wide band trails the sweep front. Pulse(front) makes it brightest halfway
            // through the sweep and invisible at either end.
            var split = CardWidth * (1 - front);
            dc.PushClip(Outline);
            dc.DrawRectangle(Gradient(palette.Secondary, 0, palette.Secondary, .32 * LightStrength * Pulse(front), false), null, new Rect(split - 26, 0, 26, CardHeight));
            dc.Pop();
        }
        // The baked glow fades up and back down between 380 ms and the end of entry, capped at 900
        // ms. Common cards show it at 60%.
        var entry = still ? 0 : Pulse(Fraction(_elapsed, 380, Math.Min(900, EntryMilliseconds)));
        if (entry > 0 && glass.Glow is { } glow)
        {
            dc.PushOpacity(entry * (RarityLevel == 0 ? .6 : 1));
            dc.DrawImage(glow, Plate);
            if (_summaryCount > 0 && glass.SummaryNames[SummaryCountAt(_elapsed)].Glow is { } drawing) dc.DrawDrawing(drawing);
            dc.Pop();
        }
        if (front > 0)
        {
            // During entry the top and bottom edges start at full strength and decay to the
            // palette's resting EdgeAlpha between 600 and 900 ms. They run only from the sweep
            // front, but never left of the corner cut.
            var energy = still || exit > 0 ? palette.EdgeAlpha : 1 - (1 - palette.EdgeAlpha) * Fraction(_elapsed, 600, Math.Min(900, EntryMilliseconds));
            var leftHorizontal = Math.Max(CutWidth, CardWidth * (1 - front));
            LongEdges(dc, palette.Main, energy, leftHorizontal, CardWidth);
        }
        // The corner edges appear between 560 and 640 ms, then settle to EdgeAlpha by 980 ms, or
        // sooner if entry ends sooner.
        var cut = still || exit > 0 ? palette.EdgeAlpha : Fraction(_elapsed, 560, 640) * (1 - (1 - palette.EdgeAlpha) * Fraction(_elapsed, 640, Math.Min(980, EntryMilliseconds)));
        // ArtSize (80) sets the duration here: the corner edges fade out over the first 80 ms of
        // exit.
        cut *= 1 - Smooth(Fraction(exit, 0, ArtSize));
        if (cut > 0)
        {
            EdgeLight(dc, palette.Secondary, cut, 1.4, CutWidth, .7, .6, CutHeight);
            EdgeLight(dc, palette.Secondary, cut, 1.4, CutWidth, CardHeight - .7, .6, CardHeight - CutHeight);
            // Rarer cards also light the left vertical edge between the two cuts, brighter for
            // rarity 2.
            if (RarityLevel > 0) EdgeLight(dc, palette.Main, cut * (RarityLevel == 2 ? .55 : .3), 1, .6, CutHeight, .6, CardHeight - CutHeight);
        }
        // In the hold phase, and for the whole life of a reduced card, the remaining effects are
        // skipped.
        if (still) return;
        if (RarityLevel == 2)
        {
            var sweep = Fraction(_elapsed, 700, 1060);
            if (sweep is > 0 and < 1)
            {
                // For rarity 2, a 60-wide highlight crosses the top and bottom edges between 700
                // and 1060 ms, with its left end moving from 364 to 22.
                var center = CardWidth - 342 * Smooth(sweep);
                LongEdges(dc, palette.Secondary, Pulse(sweep), center, Math.Min(CardWidth, center + 60), 2);
            }
            // Between 980 and 1100 ms a star grows up to 30 units and shrinks again, centred at
            // (11, 6) on the top-left cut.
            var grant = Pulse(Fraction(_elapsed, 980, 1100));
            if (grant > 0 && Star.Value is { } star)
            {
                var size = 30 * grant;
                dc.PushOpacity(grant * LightStrength);
                dc.DrawImage(star, FitImage(star, new Rect(11 - size / 2, 6 - size / 2, size, size)));
                dc.Pop();
            }
        }
    }

    private void LongEdges(DrawingContext dc, Color color, double alpha, double left, double right, double width = 1.2)
    {
        // The top edge sits at y = 0.7. The bottom edge, at 0.7 inside the bottom, is drawn at 80%
        // of the strength.
        EdgeLight(dc, color, alpha, width, left, .7, right, .7);
        EdgeLight(dc, color, alpha * .8, width, left, CardHeight - .7, right, CardHeight - .7);
    }

    private void EdgeLight(DrawingContext dc, Color color, double alpha, double width, double x1, double y1, double x2, double y2)
    {
        // Three stacked strokes along the same segment: a faint 7-wide halo, a 3.2-wide mid glow
        // and a core of the given width.
        var energy = alpha * LightStrength;
        Line(dc, color, .06 * energy, 7, x1, y1, x2, y2);
        Line(dc, color, .16 * energy, 3.2, x1, y1, x2, y2);
        Line(dc, color, energy, width, x1, y1, x2, y2);
    }

    internal AchievementCelebrationCard(string locale, bool light, bool reduced, string id = "first-entry", int rank = 0,
        string? displayName = null, string? localImagePath = null, GarreRa.HostRuntime.Achievements.ContractRecordLines? record = null,
        int summaryCount = 0, string? rarityTier = null, int? rarityBasisPoints = null)
    {
        // A null locale falls back to the current UI culture's name.
        _locale = locale ?? CultureInfo.CurrentUICulture.Name;
        _light = light;
        _reduced = reduced;
        // Only the "fenlaria-summary" id carries a batch count, clamped to 0–4096. Any other id draws a
        // single achievement.
        _summaryCount = id == "fenlaria-summary" ? Math.Clamp(summaryCount, 0, 4096) : 0;
        // The element measures 412 × 156: the plate plus 24 units of bleed on each side.
        Width = CardWidth + Bleed * 2;
        Height = CardHeight + Bleed * 2;
        ClipToBounds = true;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        // Traditional is read once here for use inside the title table below.
        var traditional = Traditional;
        (RarityLevel, RarityLine) = _summaryCount == 0
            ? DescribeRarity(id.StartsWith("fenlaria-", StringComparison.Ordinal), rarityTier, rarityBasisPoints)
            : (0, "");
        _palette = Palette.Create(light, RarityLevel);
        // Each entry gives the asset prefix, the title and the memory line. The hangar ids use
        // short prefixes, and any id not listed falls back to the first-entry assets and text.
        var (set, title, memory) = id switch
        {
            "contract-first" => (id, English ? "Open for Business" : traditional ? "開張大吉" : "开张大吉", ""),
            "contract-tsg-lead" => (id, English ? "TSG · Leader" : traditional ? "打擊群·領隊" : "打击群·领队", ""),
            "contract-tsg-complete" => (id, English ? "TSG · Triumph" : traditional ? "打擊群·凱旋" : "打击群·凯旋", ""),
            "contract-tsg-swift" => (id, English ? "TSG · Blitz" : traditional ? "打擊群·閃擊" : "打击群·闪击", ""),
            "contract-tsg-deathless" => (id, English ? "TSG · Undying" : traditional ? "打擊群·不滅" : "打击群·不灭", ""),
            "journey-lorville" => (id, English ? "Lorville Dusk" : traditional ? "羅威爾黃昏" : "罗威尔黄昏", English ? "Dusk lingers; the towers stand like mountains" : traditional ? "夕照未盡，塔影如山" : "夕照未尽，塔影如山"),
            "journey-area18" => (id, English ? "Neon Area18" : traditional ? "霓虹十八區" : "霓虹十八区", English ? "The city that never dims" : traditional ? "燈火通明，不眠不休" : "灯火通明，不眠不休"),
            "journey-orison" => (id, English ? "Orison Above the Clouds" : traditional ? "雲上奧里森" : "云上奥里森", English ? "A city afloat on a sea of cloud" : traditional ? "雲海之上，自有人間" : "云海之上，自有人间"),
            "journey-new-babbage" => (id, English ? "Snowfall over New Babbage" : traditional ? "雪落新巴貝奇" : "雪落新巴贝奇", English ? "Snow falls quietly; the lights come on to meet you" : traditional ? "雪落無聲，燈火相迎" : "雪落无声，灯火相迎"),
            "journey-stanton" => (id, English ? "Stanton Pilgrimage" : traditional ? "巡禮斯坦頓" : "巡礼斯坦顿", English ? "Four cities reached; the stars are home" : traditional ? "四城皆至，星海為家" : "四城皆至，星海为家"),
            "journey-levski" => (id, English ? "Levski in the Rock" : traditional ? "岩中列夫斯基" : "岩中列夫斯基", English ? "Deep in the rock, the lights still burn" : traditional ? "岩壁深處，自有燈火" : "岩壁深处，自有灯火"),
            "journey-pyro-majors" => (id, English ? "First Steps in Pyro" : traditional ? "初探派羅" : "初探派罗", English ? "A lawless star, first seen up close" : traditional ? "無主之地，初見火光" : "无主之地，初见火光"),
            "journey-pyro-all" => (id, English ? "Walker of the Fire Sea" : traditional ? "火海行者" : "火海行者", English ? "Across the sea of fire, every harbour known" : traditional ? "火海茫茫，處處留航" : "火海茫茫，处处留航"),
            "journey-grimhex" => (id, English ? "Lawless Grim HEX" : traditional ? "法外六角灣" : "法外六角湾", English ? "A hidden reef in the ring, a harbour of its own" : traditional ? "環中暗礁，自成一港" : "环中暗礁，自成一港"),
            "hangar-home" => ("home", English ? "Fleet Builder" : traditional ? "艦隊成軍" : "舰队成军", English ? "And all I ask is a tall ship\nand a star to steer her by;" : traditional ? "滿船清夢壓星河" : "满船清梦压星河"),
            "hangar-collection" => ("collection", English ? "Model Collector" : traditional ? "型號收藏家" : "型号收藏家", English ? "I am a part of all\nthat I have met;" : traditional ? "星河欲轉千帆舞" : "星河欲转千帆舞"),
            "hangar-paths" => ("paths", English ? "Every Role Covered" : traditional ? "全能機庫" : "全能机库", English ? "I dwell in Possibility -" : traditional ? "大海從魚躍，長空任鳥飛" : "大海从鱼跃，长空任鸟飞"),
            _ => ("first-entry", English ? "First Light" : "初入星海", English ? "Look’d up in perfect silence\nat the stars" : traditional ? "星漢燦爛，若出其裏" : "星汉灿烂，若出其里"),
        };
        // A positive rank appends its Roman numeral after a " · " separator.
        _name = title + (rank > 0 ? " · " + Core.Achievements.HangarAchievementPolicy.Roman(rank) : "");
        _memory = memory;
        // Award ids take their memory from the record in this locale, or an empty string when
        // there is no record.
        if (Core.Achievements.ContractAchievementPolicy.IsAward(id)) _memory = record?.For(_locale) ?? "";
        var tiered = id is "hangar-home" or "hangar-collection" or "hangar-paths";
        // Picks the tier image for hangar ids; ranks outside 1..5 use image 1. For example,
        // hangar-home at rank 3 loads home-3.png.
        var image = rank is >= 1 and <= 5 ? rank : 1;
        _earned = Load(tiered ? $"{set}-{image}.png" : set + "-earned.png");
        // If the id has no locked image, the first-entry locked image is used.
        _locked = Load(set + "-locked.png") ?? Load("first-entry-locked.png");
        // An FENLARIA achievement with a display name replaces the built-in title, memory and artwork
        // with its own local files.
        if (id.StartsWith("fenlaria-", StringComparison.Ordinal) && displayName is not null)
        {
            _name = displayName;
            _memory = "";
            // The locked path is derived from the earned path by swapping its suffix. Either image
            // is null when LoadLocal rejects the path or cannot decode it.
            _earned = LoadLocal(localImagePath);
            _locked = LoadLocal(localImagePath?.Replace("-512.webp", "-locked-512.webp", StringComparison.Ordinal));
        }
        if (_summaryCount > 0)
        {
            // A summary card shows the count as its name and points to the achievement centre. It
            // has no artwork, so DrawArtwork falls back to the brand mark.
            _name = SummaryName(_summaryCount);
            _memory = English ? "See them in the achievement centre" : "到成就中心查看";
            _earned = _locked = null;
        }
        // Gives screen readers the achievement's name.
        AutomationProperties.SetName(this, (English ? "Achievement unlocked: " : "成就已解锁：") + _name);
    }

    /// <summary>
    /// Any locale starting with "en" gets English text. Only a "zh-TW" prefix gets Traditional
    /// Chinese, and every other locale gets Simplified Chinese.
    /// </summary>
    private bool English => _locale.StartsWith("en", StringComparison.OrdinalIgnoreCase);
    private bool Traditional => _locale.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Entry lasts 760, 820 or 1100 ms depending on rarity, and 0 when motion is reduced.
    /// </summary>
    internal double EntryMilliseconds => _reduced ? 0 : RarityLevel switch { 1 => 820, 2 => 1100, _ => 760 };
    /// <summary>
    /// For example, a rare card that is not reduced lives 820 + 4500 + 300 = 5620 ms, and a reduced
    /// card lives 4500 ms.
    /// </summary>
    internal double LifetimeMilliseconds => EntryMilliseconds + HoldMilliseconds + (_reduced ? 0 : ExitMilliseconds);
    internal bool HasArtwork => _earned is not null && _locked is not null;
    internal string Memory => _memory;
    internal int RarityLevel { get; }
    internal string RarityLine { get; }

    private string SummaryName(int count)
        => English ? $"{count} more FENLARIA achievement{(count == 1 ? "" : "s")} unlocked"
            : Traditional ? $"另有 {count} 個 FENLARIA 成就已解鎖" : $"另有 {count} 个 FENLARIA 成就已解锁";

    internal int SummaryCountAt(double elapsed)
    {
        // Counts up from 1 to the total in 21 steps, 17 ms apart, starting at 420 ms. For example,
        // with 100 cards at 500 ms the step is floor(80 / 17) = 4, giving 0.2 and a count of 1 +
        // floor(99 × 0.2) = 20. Before 420 ms the count is 1.
        if (_summaryCount == 0 || _reduced || elapsed >= 760) return _summaryCount;
        var step = Math.Clamp(Math.Floor((elapsed - 420) / 17), 0, 20) / 20;
        return 1 + (int)Math.Floor((_summaryCount - 1) * step);
    }
    private (int Level, string Line) DescribeRarity(bool fenlaria, string? tier, int? basisPoints)
    {
        // Fenlaria tiers use upper-case names, and EPIC and LEGENDARY share level 2. Other ids use
        // "rare" and "veryRare". Any other tier gives level 0 with no label.
        var (level, label) = fenlaria
            ? tier switch
            {
                "RARE" => (1, English ? "Rare" : "稀有"),
                "EPIC" => (2, English ? "Epic" : Traditional ? "史詩" : "史诗"),
                "LEGENDARY" => (2, English ? "Legendary" : Traditional ? "傳說" : "传说"),
                _ => (0, ""),
            }
            : tier switch
            {
                "rare" => (1, English ? "Rare" : "稀有"),
                "veryRare" => (2, English ? "Ultra rare" : Traditional ? "極稀有" : "极稀有"),
                _ => (0, ""),
            };
        // Basis points must lie between 0 and 10 000, where 10 000 means all players. A missing or
        // out-of-range value leaves only the tier label.
        if (basisPoints is not int value || value is < 0 or > 10_000) return (level, label);
        // One decimal, invariant culture: 1234 becomes "12.3". Values under 10 are reported as
        // fewer than 0.1%.
        var percent = (value / 100.0).ToString("0.0", CultureInfo.InvariantCulture);
        var sentence = English
            ? (value < 10 ? "Earned by fewer than 0.1% of players" : $"Earned by {percent}% of players")
            : (value < 10 ? (Traditional ? "少於 0.1%" : "少于 0.1%") : $"{percent}%") + (Traditional ? " 的玩家獲得" : " 的玩家获得");
        // Without a tier label the line is the percentage sentence alone.
        return (level, label.Length == 0 ? sentence : $"{label} · {sentence}");
    }

    private static ImageSource? Load(string file, string folder = "Achievements")
    {
        try
        {
            // Reads from this assembly's pack resources under Assets/{folder}. Any exception
            // returns null, and callers treat null as "no image".
            var image = new BitmapImage(new Uri($"pack://application:,,,/GarreRa.OverlayRuntime.Windows;component/Assets/{folder}/{file}"));
            image.Freeze();
            return image;
        }
        catch { return null; }
    }

    /// <summary>
    /// A path is accepted only directly inside Assets/Achievements, with one of the three fenlaria
    /// prefixes and a -512.webp ending. Any "..", backslash or further slash rejects it. A failed
    /// decode returns null.
    /// </summary>
    private static ImageSource? LoadLocal(string? relative)
    {
        if (relative is null
            || (!relative.StartsWith("Assets/Achievements/fenlaria-holiday-", StringComparison.Ordinal)
                && !relative.StartsWith("Assets/Achievements/fenlaria-daily-", StringComparison.Ordinal)
                && !relative.StartsWith("Assets/Achievements/fenlaria-event-", StringComparison.Ordinal))
            || !relative.EndsWith("-512.webp", StringComparison.Ordinal)
            || relative.Contains("..", StringComparison.Ordinal)
            || relative.Contains('\\')
            || relative["Assets/Achievements/".Length..].Contains('/'))
            return null;
        try
        {
            // The accepted relative path is resolved against the application's base directory.
            using var decoded = SkiaSharp.SKBitmap.Decode(Path.Combine(AppContext.BaseDirectory, relative));
            if (decoded is null) return null;
            // Converts the pixels to 32-bit BGRA so they can be passed to BitmapSource.Create at
            // 96 DPI.
            using var bitmap = decoded.Copy(SkiaSharp.SKColorType.Bgra8888);
            var image = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96,
                PixelFormats.Pbgra32, null, bitmap.GetPixels(), bitmap.ByteCount, bitmap.RowBytes);
            image.Freeze();
            return image;
        }
        catch { return null; }
    }

    /// <summary>
    /// The mark variant follows the theme.
    /// </summary>
    private ImageSource? Mark => _light ? LightMark.Value : DarkMark.Value;
    /// <summary>
    /// The light theme mutes every light effect to 55%.
    /// </summary>
    private double LightStrength => _light ? .55 : 1;

    private bool IsStill(double ms)
        => ms < LifetimeMilliseconds && (_reduced || (ms >= EntryMilliseconds && ms <= EntryMilliseconds + HoldMilliseconds));

    internal void Advance(double elapsed, int remaining)
    {
        var previous = _elapsed;
        // The queue count is accepted only on the first call or during the entry phase. Later
        // counts are ignored until the card ends.
        var queueChanged = (!_hasFrame || (!_reduced && previous < EntryMilliseconds)) && _remaining != remaining;
        if (queueChanged)
        {
            _remaining = remaining;
            _queueLabel = null;
        }
        _hasFrame = true;
        _elapsed = elapsed;
        // Redraws when the count changes, or when time moves and either the old or the new moment
        // is animated. Consecutive hold frames are skipped.
        if (queueChanged || (elapsed != previous && (!IsStill(elapsed) || !IsStill(previous)))) InvalidateVisual();
    }

    internal void PrepareGlass(double scale)
    {
        // Calling again at the same scale is a no-op, so callers can call it on every DPI check.
        if (_glass?.Scale == scale) return;
        var layout = MeasureText(scale);
        var summaryFrames = new Dictionary<int, (DrawingGroup Unlit, DrawingGroup Lit, DrawingGroup? Glow)>();
        if (_summaryCount > 0)
            foreach (var count in Enumerable.Range(0, 21).Select(step => SummaryCountAt(420 + step * 17)).Distinct())
            {
                var name = SummaryName(count);
                summaryFrames[count] = (
                    Drawing(drawing => DrawName(drawing, layout, false, name)),
                    Drawing(drawing => DrawName(drawing, layout, true, name)),
                    _reduced ? null : Drawing(drawing => DrawNameGlow(drawing, layout, name)));
            }
        // Forces the lazy star to load now, instead of during the animation.
        if (!_reduced && RarityLevel == 2) _ = Star.Value;
        _glass = new GlassCache(scale,
            Bake(scale, drawing => DrawGlass(drawing, layout, _palette, false)),
            Bake(scale, drawing => DrawGlass(drawing, layout, _palette, true)),
            _reduced ? null : Bake(scale, drawing => DrawEngravingGlow(drawing, layout)),
            summaryFrames);
        // The "+N" label was formatted at the old scale, so it is rebuilt.
        _queueLabel = null;
        InvalidateVisual();
    }

    private void DrawGlass(DrawingContext dc, TextLayout text, Palette palette, bool lit)
    {
        dc.PushClip(Outline);
        var white = Colors.White;
        var black = Colors.Black;
        var depth = _light ? .95 : .93;
        // Layers, bottom to top: the base gradient, the top and bottom highlight and shadow lines,
        // a right-edge sheen, a diagonal glint, the etched mark, the artwork, then the text.
        dc.DrawRectangle(Gradient(Hex(_light ? 0xF4F7FA : 0x0E151C), depth,
            Hex(_light ? 0xE4EBF0 : 0x06090D), depth, true), null, Plate);
        Line(dc, white, _light ? .85 : .16, 1, CutWidth, .5, CardWidth, .5);
        dc.DrawRectangle(Gradient(black, _light ? .14 : .32, black, 0, true), null, new Rect(0, 1, CardWidth, 4));
        Line(dc, white, _light ? .54 : .045, 1, 25, 4.5, CardWidth, 4.5);
        Line(dc, white, _light ? .5 : .06, 1, CutWidth, 105.5, CardWidth, 105.5);
        Line(dc, black, _light ? .15 : .6, 1, CutWidth, 107.5, CardWidth, 107.5);
        dc.DrawRectangle(Gradient(white, 0, white, _light ? .62 : .07, false), null, new Rect(338, 0, 26, CardHeight));
        dc.DrawGeometry(Brush(white, _light ? .34 : .025), null,
            Polygon(new Point(314, 0), new Point(350, 0), new Point(152, CardHeight), new Point(116, CardHeight)));
        // The light theme always uses a dark slate mark. The dark theme uses the rarity colour
        // only when lit and rarer than common.
        var mark = _light ? Hex(0x203344) : lit && RarityLevel > 0 ? palette.Main : white;
        DrawEtch(dc, mark, lit ? palette.EtchAlpha : .05, true);
        DrawArtwork(dc, palette, lit);
        Engrave(dc, English ? "ACHIEVEMENT UNLOCKED" : Traditional ? "成就已解鎖" : "成就已解锁", 10.5, true,
            text.Top, palette.Main, .6, lit, text.Scale);
        // Summary names are drawn per count in DrawSide, not baked here, because the count changes
        // during entry.
        if (_summaryCount == 0) DrawName(dc, text, lit, _name);
        // The memory line may wrap to two lines.
        Engrave(dc, _memory, 11.5, false, text.MemoryY, Hex(_light ? 0x536875 : 0xAABCC7),
            .5, lit, text.Scale, 2);
        Engrave(dc, RarityLine, 10.5, true, text.RarityY,
            RarityLevel == 0 ? Hex(_light ? 0x536875 : 0x91A5B2) : palette.Main,
            .5, lit, text.Scale);
        dc.Pop();
    }

    private void DrawEtch(DrawingContext dc, Color tint, double alpha, bool shadow)
    {
        if (Mark is not { } source) return;
        // The mark is used as an opacity mask, so the gradient takes the mark's shape.
        var brush = new ImageBrush(source) { Stretch = Stretch.Uniform };
        brush.Freeze();
        if (shadow)
        {
            var rect = Etch;
            // The shadow copy is offset one unit right and down.
            rect.Offset(1, 1);
            dc.PushOpacityMask(brush);
            dc.DrawRectangle(Gradient(Colors.Black, 0, Colors.Black, alpha * .65, false), null, rect);
            dc.Pop();
        }
        dc.PushOpacityMask(brush);
        // Fades in from left to right, from 12% to the full alpha.
        dc.DrawRectangle(Gradient(tint, alpha * .12, tint, alpha, false), null, Etch);
        dc.Pop();
    }

    private void DrawArtwork(DrawingContext dc, Palette palette, bool lit)
    {
        dc.PushClip(new RectangleGeometry(Art));
        dc.DrawRectangle(Brush(Hex(_light ? 0xD2DCE4 : 0x030508)), null, Art);
        // Lit uses the earned image. Unlit uses the locked image, or the earned image if there is
        // no locked one. With no earned image, the brand mark is drawn instead.
        var artwork = _earned is null ? null : lit ? _earned : _locked ?? _earned;
        if (artwork is not null)
        {
            dc.DrawImage(artwork, Art);
        }
        else if (Mark is { } mark)
        {
            dc.PushOpacity(lit ? 1 : .3);
            // The mark fallback sits 12 units inside the square and is drawn at 30% when unlit.
            var inset = Rect.Inflate(Art, -12, -12);
            dc.DrawImage(mark, FitImage(mark, inset));
            dc.Pop();
        }
        var sheen = Gradient(Colors.White, _light ? .36 : .17, Colors.White, 0);
        sheen.StartPoint = new(1, 0);
        sheen.EndPoint = new(0, 1);
        dc.DrawRectangle(sheen, null, Art);
        // Inner shadows on the left and top edges, followed by coloured rims on the right and
        // bottom edges, make the square look set into the glass.
        dc.DrawRectangle(Gradient(Colors.Black, _light ? .27 : .65, Colors.Black, 0, false), null, new Rect(Art.X, Art.Y, 9, Art.Height));
        dc.DrawRectangle(Gradient(Colors.Black, _light ? .22 : .52, Colors.Black, 0, true), null, new Rect(Art.X, Art.Y, Art.Width, 6));
        var color = lit ? palette.Main : Colors.White;
        Line(dc, color, lit ? .75 * LightStrength : .08, 1, Art.Right - .5, Art.Top, Art.Right - .5, Art.Bottom);
        Line(dc, color, lit ? .45 * LightStrength : .06, 1, Art.Left, Art.Bottom - .5, Art.Right, Art.Bottom - .5);
        dc.Pop();
    }

    private static Rect FitImage(ImageSource image, Rect bounds)
    {
        // Scales uniformly to fit and centres the image. For example, a 200×100 image in a 56×56
        // box scales by 0.28 to 56×28, placed 14 units down.
        var scale = Math.Min(bounds.Width / image.Width, bounds.Height / image.Height);
        var width = scale * image.Width;
        var height = scale * image.Height;
        return new(bounds.X + (bounds.Width - width) / 2, bounds.Y + (bounds.Height - height) / 2, width, height);
    }

    internal TextLayout MeasureText(double scale)
    {
        // A name longer than 9 characters starts at 17 instead of 20. English names with a " · "
        // rank are capped at 15.
        var nameSize = _name.Length > 9 ? 17.0 : 20.0;
        if (English && _name.Contains(" · ", StringComparison.Ordinal)) nameSize = Math.Min(nameSize, 15);
        var width = Format(_name, nameSize, true, Brushes.Black, scale, maxWidth: 10000).Width;
        if (width > TextWidth)
            nameSize = Math.Max(_summaryCount > 0 ? 11.5 : 14, Math.Floor(nameSize * TextWidth / width * 2) / 2);
        // The heading height is always measured with the Chinese heading, whatever the locale.
        var titleHeight = Format("成就已解锁", 10.5, true, Brushes.Black, scale).Height;
        var nameHeight = Format(_name, nameSize, true, Brushes.Black, scale).Height;
        var memoryHeight = _memory.Length == 0 ? 0 : 2 + Format(_memory, 11.5, false, Brushes.Black, scale, 2).Height;
        var rarityHeight = RarityLine.Length == 0 ? 0 : 3 + Format(RarityLine, 10.5, true, Brushes.Black, scale).Height;
        // Centres the whole text stack vertically. Each empty line adds no height.
        var top = (CardHeight - titleHeight - 3 - nameHeight - memoryHeight - rarityHeight) / 2;
        var nameY = top + titleHeight + 3;
        // Memory starts 2 below the name. The rarity line starts 3 below the name plus the memory
        // block, whose height already includes its 2-unit gap.
        return new(scale, nameSize, top, nameY, nameY + nameHeight + 2, nameY + nameHeight + memoryHeight + 3,
            CardHeight - top, Math.Max(0, memoryHeight - 2));
    }

    internal sealed record TextLayout(double Scale, double NameSize, double Top, double NameY, double MemoryY, double RarityY, double Bottom, double MemoryHeight);

    private void DrawName(DrawingContext dc, TextLayout text, bool lit, string name)
        => Engrave(dc, name, text.NameSize, true, text.NameY, Hex(_light ? 0x182B36 : 0xE8F0F5), 1, lit, text.Scale);

    private void Engrave(DrawingContext dc, string value, double size, bool bold, double y, Color ink, double depth, bool lit, double scale, int lines = 1)
    {
        if (value.Length == 0) return;
        // One FormattedText is reused three times by changing its brush: a dark shadow 1 unit
        // below, a highlight 0.7 above, and then the ink itself. Unlit text uses a muted grey.
        var shadow = Format(value, size, bold, Brush(Colors.Black, (_light ? .22 : .6) * depth), scale, lines);
        dc.DrawText(shadow, new Point(TextX, y + 1));
        shadow.SetForegroundBrush(Brush(Colors.White, (_light ? .7 : .09) * depth));
        dc.DrawText(shadow, new Point(TextX, y - .7));
        shadow.SetForegroundBrush(lit ? Brush(ink) : Brush(Hex(_light ? 0xAABAC6 : 0x465662), .55));
        dc.DrawText(shadow, new Point(TextX, y));
    }

    private void DrawEngravingGlow(DrawingContext dc, TextLayout text)
    {
        // The glow layer holds a faint tinted etch plus the name outline. Summary name glows come
        // from per-count drawings instead.
        dc.PushClip(Outline);
        DrawEtch(dc, _light ? Hex(0x203344) : _palette.Main, .15 * LightStrength, false);
        if (_summaryCount == 0) DrawNameGlow(dc, text, _name);
        dc.Pop();
    }

    private void DrawNameGlow(DrawingContext dc, TextLayout text, string name)
    {
        // Builds an outline geometry of the name at the same position as the engraved text, then
        // strokes it with a wide faint pen and a narrow brighter one.
        var geometry = Format(name, text.NameSize, true, Brushes.White, text.Scale).BuildGeometry(new(TextX, text.NameY));
        dc.DrawGeometry(null, Pen(_palette.Main, .12 * LightStrength, 6), geometry);
        dc.DrawGeometry(null, Pen(_palette.Main, .26 * LightStrength, 2.2), geometry);
    }

    private FormattedText Format(string value, double size, bool bold, Brush brush, double scale, int lines = 1, double maxWidth = TextWidth)
    {
        // English puts Segoe UI first and Chinese puts Microsoft YaHei UI first, each with the
        // other as fallback. Text beyond maxWidth or the line limit ends in an ellipsis.
        var typeface = new Typeface(new FontFamily(English ? "Segoe UI, Microsoft YaHei UI" : "Microsoft YaHei UI, Segoe UI"),
            FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal);
        return new FormattedText(value, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, brush, scale)
        {
            MaxTextWidth = maxWidth,
            MaxLineCount = lines,
            Trimming = TextTrimming.CharacterEllipsis,
        };
    }

    private sealed record Palette(Color Main, Color Secondary, Color Seam, double SeamAlpha, double EdgeAlpha, double EtchAlpha)
    {
        /// <summary>
        /// Colours and alphas are chosen by theme and rarity level (0, 1 or 2). Higher levels give
        /// stronger seam, edge and etch alphas.
        /// </summary>
        internal static Palette Create(bool light, int tier) => light
            ? tier switch
            {
                2 => new(Hex(0xA8740A), Hex(0xD9A23A), Hex(0xA8740A), .95, .85, .22),
                1 => new(Hex(0x1580B0), Hex(0x2F6BFF), Hex(0x1580B0), .8, .65, .16),
                _ => new(Hex(0x5E7888), Hex(0x1580B0), Hex(0x1580B0), .55, .4, .08),
            }
            : tier switch
            {
                2 => new(Hex(0xF2C35B), Hex(0xFFE3A1), Hex(0xF2C35B), .95, .85, .22),
                1 => new(Hex(0x54C7EA), Hex(0x2F7BFF), Hex(0x54C7EA), .8, .65, .16),
                _ => new(Hex(0xB9CCD8), Hex(0x54C7EA), Hex(0x5E7888), .55, .4, .08),
            };
    }

    private sealed record GlassCache(double Scale, BitmapSource Unlit, BitmapSource Lit, BitmapSource? Glow,
        Dictionary<int, (DrawingGroup Unlit, DrawingGroup Lit, DrawingGroup? Glow)> SummaryNames);

    private static DrawingGroup Drawing(Action<DrawingContext> draw)
    {
        var group = new DrawingGroup();
        // Records the drawing and freezes it, so it can be replayed on every frame.
        using (var context = group.Open()) draw(context);
        group.Freeze();
        return group;
    }

    private static BitmapSource Bake(double scale, Action<DrawingContext> draw)
    {
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var context = visual.RenderOpen()) draw(context);
        // Rendered at scale × 96 DPI, so the bitmap matches device pixels. For example, scale 1.5
        // gives 546 × 162 pixels.
        var dpi = scale * 96;
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(CardWidth * scale), (int)Math.Ceiling(CardHeight * scale), dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Unpacks 0xRRGGBB into an opaque colour.
    /// </summary>
    private static Color Hex(int value) => Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
    /// <summary>
    /// Alpha is clamped to 0..1 and rounded to a byte, so 0.5 becomes 128.
    /// </summary>
    private static Color Tint(Color color, double alpha) => Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), color.R, color.G, color.B);
    private static SolidColorBrush Brush(Color color, double alpha = 1) => new(Tint(color, alpha));
    private static Pen Pen(Color color, double alpha, double width) => new(Brush(color, alpha), width);

    private static LinearGradientBrush Gradient(Color from, double fromAlpha, Color to, double toAlpha, bool vertical = false)
        => new(Tint(from, fromAlpha), Tint(to, toAlpha), vertical ? 90 : 0);

    private static void Line(DrawingContext dc, Color color, double alpha, double width, double x1, double y1, double x2, double y2)
        => dc.DrawLine(Pen(color, alpha, width), new Point(x1, y1), new Point(x2, y2));

    private static Geometry Polygon(Point start, params Point[] rest)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // The figure is closed and filled, so the result can be used both as a clip and as a
            // fill.
            context.BeginFigure(start, true, true);
            context.PolyLineTo(rest, true, false);
        }
        geometry.Freeze();
        return geometry;
    }
}
