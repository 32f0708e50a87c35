/*
 * Keeps a lit phase for each overlay module and turns it, together with the mouse peek state, into
 * a brightness between the configured Idle and Lit levels. Callers feed changes through Observe
 * (directly or from two content snapshots), Wake or Configure, and report hover through SetPeek.
 * On each frame they read Level and use IsAnimating or NextTransitionAt to decide when to redraw.
 * A phase rises over Rise from its start value to 1, holds until LitUntil, then eases down to 0
 * over Fade. While the levels are disabled, Level and NextTransitionAt return null, and
 * IsAnimating and Observe return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarreRa.Core.Overlay;

namespace GarreRa.Desktop;

/// <summary>三个模块协调的<b>显示层</b>亮度，由 <see cref="OverlayCalmDisplayLevels"/> 配置。
///
/// 一个模块的有效亮度：显示层关闭时没有值，否则在
/// <c>[Idle, Lit]</c> 中按（鼠标 peek, 点亮进度）算出的进度插值。</summary>
internal sealed class OverlayCalmModulesTracker
{
    /// <summary>亮起的上升时长。</summary>
    internal static readonly TimeSpan Rise = TimeSpan.FromMilliseconds(160);

    /// <summary>亮度回落的时长。</summary>
    internal static readonly TimeSpan Fade = TimeSpan.FromMilliseconds(900);

    /// <summary>鼠标覆盖的入/出缓动时长。</summary>
    internal static readonly TimeSpan PeekBlend = TimeSpan.FromMilliseconds(120);

    /// <summary>显示层默认从关闭起步，直到 <see cref="Configure"/> 提交真实值。</summary>
    private static readonly OverlayCalmDisplayLevels Off = new(false, 1, 1, TimeSpan.FromSeconds(10), 0);

    /// <summary>
    /// A module missing from this map counts as never lit (see PhaseOf).
    /// </summary>
    private readonly Dictionary<OverlayCalmModule, Phase> _phases = new();

    private OverlayCalmDisplayLevels _levels = Off;

    private bool _peek;

    /// <summary>
    /// MinValue means peek has never changed, so NextTransitionAt skips the peek end and
    /// IsAnimating sees a span far beyond PeekBlend.
    /// </summary>
    private DateTimeOffset _peekChangedAt = DateTimeOffset.MinValue;

    internal OverlayCalmDisplayLevels Levels => _levels;

    /// <summary>应用显示层设置。若从关闭变为开启，或 Wait 改变，用“现在”重新唤醒所有模块，
    /// 让这一轮点亮从此刻重新计时。</summary>
    internal void Configure(OverlayCalmDisplayLevels levels, DateTimeOffset now)
    {
        // Only switching on or a new Wait restarts the phases; changing Idle, Lit or LightWhen
        // keeps the running phases.
        var restart = !_levels.Enabled && levels.Enabled || _levels.Wait != levels.Wait;
        _levels = levels;
        if (restart) Wake(now);
    }

    /// <summary>“唤醒所有模块”：每个模块以已完成上升的状态点亮，保持到 <c>now + Wait</c>。</summary>
    internal void Wake(DateTimeOffset now)
    {
        foreach (var module in Enum.GetValues<OverlayCalmModule>())
            _phases[module] = new Phase(now - Rise, 1, now + _levels.Wait);
    }

    /// <summary>把一个模块标记为最近亮起。显示层关闭、或不相关且 LightWhen 为默认值时不亮，返回 false；
    /// 否则从当前进度继续上升（已全亮则只延长保持时间），保持到 <c>now + Wait</c>。</summary>
    internal bool Observe(OverlayCalmModule module, bool relevant, DateTimeOffset now)
    {
        if (!_levels.Enabled) return false;
        if (!relevant && _levels.LightWhen == 0) return false;
        var from = Progress01(module, now);
        // The new rise starts from the current progress so there is no jump. For example, a module
        // halfway through its fade is at 1 - EaseOut(0.5) = 0.25 and rises again from 0.25, not
        // from 0.
        _phases[module] = from < 1
            ? new Phase(now, from, now + _levels.Wait)
            : PhaseOf(module) with { LitUntil = now + _levels.Wait };
        return true;
    }

    /// <summary>按 <see cref="OverlayCalmContent.Changes"/> 的结果逐个观察变化了的模块。</summary>
    internal void Observe(OverlayCalmContent previous, OverlayCalmContent next, DateTimeOffset now)
    {
        foreach (var (module, relevant) in OverlayCalmContent.Changes(previous, next))
            Observe(module, relevant, now);
    }

    /// <summary>鼠标进出驻留层；状态变化时记下时刻，供覆盖过渡使用。</summary>
    internal void SetPeek(bool down, DateTimeOffset now)
    {
        if (_peek == down) return;
        _peek = down;
        _peekChangedAt = now;
    }

    /// <summary>一个模块的有效亮度（介于 Idle 与 Lit 之间）；显示层关闭时返回 <c>null</c>。
    /// peek 时向全亮过渡，离开时从全亮过渡回模块自身的进度。
    /// <paramref name="animate"/> 为 false 时用稳态进度，且不做覆盖过渡。</summary>
    internal double? Level(OverlayCalmModule module, DateTimeOffset now, bool animate = true)
    {
        if (!_levels.Enabled) return null;
        var role = animate ? Progress01(module, now) : Settled01(module, now);
        var blend = animate ? Progress(now - _peekChangedAt, PeekBlend) : 1.0;
        // When peek is on, brightness moves from the module's own progress toward 1; when peek is
        // off, it moves from 1 back to that progress. For example, 60 ms after peek begins with
        // role 0.2, blend is 0.5 and p is 0.6. With animate false, blend is 1, so p is 1 while
        // peeking and role otherwise.
        var p = _peek ? Lerp(role, 1.0, blend) : (blend >= 1 ? role : Lerp(1.0, role, blend));
        return Lerp(_levels.Idle, _levels.Lit, p);
    }

    /// <summary>下一帧之后要再画一帧的最近时刻：peek 过渡的结束，和任一模块点亮的上升/保持/下降边界；
    /// 没有未来时刻或显示层关闭时为 <c>null</c>。</summary>
    internal DateTimeOffset? NextTransitionAt(DateTimeOffset now)
    {
        if (!_levels.Enabled) return null;
        DateTimeOffset? next = null;
        void Consider(DateTimeOffset at)
        {
            // Keeps the earliest time strictly after now; boundaries already passed are ignored.
            if (at > now && (next is not { } n || at < n)) next = at;
        }
        if (_peekChangedAt != DateTimeOffset.MinValue) Consider(_peekChangedAt + PeekBlend);
        foreach (var phase in _phases.Values)
        {
            // Each phase contributes the end of its rise, the start of its fade and the end of its
            // fade.
            Consider(phase.LitAt + Rise);
            Consider(phase.LitUntil);
            Consider(phase.LitUntil + Fade);
        }
        return next;
    }

    /// <summary>是否还有亮度在变化（peek 过渡中，或有模块在上升或下降中）：绘制层据此决定要不要下一帧接着重绘。
    /// 稳态返回 false，不做无谓重绘。</summary>
    internal bool IsAnimating(DateTimeOffset now)
    {
        if (!_levels.Enabled) return false;
        if (now - _peekChangedAt < PeekBlend) return true;
        // 上升或下降中。
        return _phases.Values.Any(p => now - p.LitAt < Rise || (now >= p.LitUntil && now - p.LitUntil < Fade));
    }

    /// <summary>一个模块当前的点亮记录；从未触发过就是“没亮”（<c>From == 1</c> + <c>LitUntil == MinValue</c>：
    /// 求到的进度恒为 0）。</summary>
    private Phase PhaseOf(OverlayCalmModule module) =>
        _phases.TryGetValue(module, out var phase) ? phase : new Phase(DateTimeOffset.MinValue, 1, DateTimeOffset.MinValue);

    /// <summary>上升 0 → 1，下降 1 → 0 的进度。</summary>
    private double Progress01(OverlayCalmModule module, DateTimeOffset now)
    {
        var phase = PhaseOf(module);
        // Before LitUntil, progress goes linearly from From to 1 over Rise and then stays at 1.
        // For example, 80 ms after LitAt with From 0 it is 0.5. After LitUntil it falls along the
        // ease-out curve, so 450 ms into the fade it is 1 - 0.75 = 0.25.
        return now < phase.LitUntil
            ? Lerp(phase.From, 1, Progress(now - phase.LitAt, Rise))
            : 1 - EaseOut(Progress(now - phase.LitUntil, Fade));
    }

    /// <summary>该模块在 <paramref name="now"/> 时刻的<b>稳态</b>进度：仍亮着为 1、否则为 0
    /// （不含上升与下降曲线，见 <see cref="Level"/> 的 <c>animate</c>）。</summary>
    private double Settled01(OverlayCalmModule module, DateTimeOffset now)
    {
        var phase = PhaseOf(module);
        return now < phase.LitUntil ? 1 : 0;
    }

    private static double Progress(TimeSpan elapsed, TimeSpan duration) =>
        elapsed <= TimeSpan.Zero ? 0 : Math.Min(1, elapsed / duration);

    /// <summary>
    /// The curve falls off fast at first: t = 0.5 gives 0.75.
    /// </summary>
    private static double EaseOut(double t) => 1 - (1 - t) * (1 - t);

    private static double Lerp(double from, double to, double t) => from + (to - from) * t;

    /// <summary>
    /// LitAt is when the rise starts, From is the progress it starts from, and LitUntil is when the
    /// hold ends and the fade begins.
    /// </summary>
    private readonly record struct Phase(DateTimeOffset LitAt, double From, DateTimeOffset LitUntil);
}
