/*
 * Computes the timing of a scene change in which two copies of a diagonal seam, shifted apart by
 * an offset, close over the view, swap scenes while shut and reopen. SealGeometry turns seconds
 * into that offset and, by bisection, into the time each module's anchor point is uncovered. A
 * module's entry progress starts at that time. TransitionClock drives the seconds and decides
 * which scene is shown. RibbonRevealProfile turns a module's 0-to-1 progress into reveal values
 * for its parts. TransitionLayout supplies the anchors, so both the clock length and module
 * progress depend on it.
 */
namespace GarreRa.DesignPreviews.VerdictNext;

using System;
using System.Linq;
using System.Windows;

internal readonly record struct RibbonRevealProfile (double Anchor, double Rail, double Body, double Content,
    double Lock, double Energy) {
    internal static RibbonRevealProfile At (ChromeKind kind, double progress) {
        // Segment rescales p so that d maps to 0 and e maps to 1 before smoothing; e.g. progress
        // .5 with the window .00 to .16 passes 3.125 on.
        double Segment (double p, double d, double e) => LightingTimeline.Smooth ((p - d) / (e - d));
        var progress01 = Math.Clamp (progress, 0, 1);
        // Event and announcement modules take their values from their own frame types, and their
        // Energy is the complement of the shell or span reveal.
        if (kind == ChromeKind.Event) {
            EventRailFrame frame = EventRailFrame.At (progress01);
            return new (frame.Spine, frame.Shell, frame.Shell, frame.Content, frame.Lock, 1 - frame.Shell);
        }

        if (kind == ChromeKind.Announcement) {
            NoticeChromeFrame frame = NoticeChromeFrame.At (progress01);
            return new (frame.Anchor, frame.Span, frame.Aperture, frame.Content, frame.Span, 1 - frame.Span);
        }

        // For ordinary chrome each part has its own window, so the anchor finishes by .16 while
        // content only starts at .60; Energy is sin of pi times its segment, which reaches 1 when
        // that segment is .5.
        return kind != ChromeKind.Announcement
            ? new (Segment (progress01, .00, .16), Segment (progress01, .10, .69), Segment (progress01, .25, .79), Segment (progress01, .60, .96),
                Segment (progress01, .20, .76), Math.Sin (Math.PI * Segment (progress01, .10, .98)))
            : new (
                Segment (progress01, .00, .15), Segment (progress01, .12, .73), Segment (progress01, .25, .84), Segment (progress01, .60, .98),
                Segment (progress01, .08, .38), Math.Sin (Math.PI * Segment (progress01, .12, .96))
            );
    }
}

internal sealed record TransitionOptions (bool PairedOrdinary, bool ShowSample, bool Glow, bool Sweep, double GlowStrength, double SweepStrength,
    double PanelOpacity, double LightSeconds, double EventSeconds, bool AutoEvents, EventFrame Events, double AnnouncementVisibility = 1,
    double EventVisibility = 1) {
    internal static TransitionOptions Default => new (true, false, true, true, .8, .95, .88, 0, 0, true, EventSequence.Sample (0));
}

internal sealed record TransitionLayout (Rect Ordinary, Rect Announcement, Rect Events) {
    /// <summary>
    /// In the paired layout the ordinary panel is 600 tall instead of 460.
    /// </summary>
    internal static TransitionLayout Default (bool paired = true) => new (
        new (56, 352, 400, paired ? 600 : 460),
        new (850, 64, 860, 112), new (1944, 630, 560, 240)
    );

    /// <summary>
    /// The module starts entering once the seam uncovers this point.
    /// </summary>
    internal Point Anchor (ChromeKind kind) => kind switch {
        ChromeKind.Announcement => new (Announcement.X + 26.5, Announcement.Y + 56),
        ChromeKind.Event => new (Events.Right - 15, Events.Y + 77),
        _ => new (Ordinary.X + 29, Ordinary.Y + 15)
    };
}

internal static class SealGeometry {
    internal const double Width = 2560;
    internal const double Height = 1440;
    internal const double Travel = 1320;
    internal const double CloseStart = .22;
    internal const double ClosedAt = .82;
    internal const double OpenAt = 1.04;
    internal const double ClearAt = 1.68;
    /// <summary>
    /// Halfway through the closed hold: .82 + (1.04 - .82) / 2 = .93, when the clock swaps scenes.
    /// </summary>
    internal const double SwitchAt = ClosedAt + (OpenAt - ClosedAt) / 2;

    /// <summary>
    /// The end points lie far outside the canvas, so every on-screen y falls on an inner segment.
    /// </summary>
    internal static readonly Point[] Seam = [
        new (5000, -3000), new (1760, 240), new (1704, 240), new (1704, 296), new (1320, 680), new (1320, 744),
        new (616, 1448), new (-2200, 4264)
    ];

    /// <summary>
    /// Smootherstep on clamped x, 6x^5 - 15x^4 + 10x^3, with zero slope at 0 and 1.
    /// </summary>
    internal static double Ease (double x) {
        x = Math.Clamp (x, 0, 1);
        return x * x * x * (x * (x * 6 - 15) + 10);
    }

    /// <summary>
    /// Before OpenAt the offset shrinks from 1320 at .22 to 0 at .82 and stays 0; from OpenAt it
    /// grows back to 1320 at 1.68.
    /// </summary>
    internal static double Offset (double seconds) => seconds < OpenAt ? Travel * (1 - Ease ((seconds - CloseStart) / (ClosedAt - CloseStart))) :
        Travel * Ease ((seconds - OpenAt) / (ClearAt - OpenAt));

    internal static double SeamX (double y) {
        for (var i = 1; i < Seam.Length; i++) {
            // Segments whose Y does not increase, like the flat step at 240, are skipped; e.g. y
            // 488 falls on the 296-to-680 segment, giving 1704 - 384 * .5 = 1512.
            if (y <= Seam[i].Y && Seam[i].Y > Seam[i - 1].Y) {
                return Seam[i - 1].X + (Seam[i].X - Seam[i - 1].X) * ((y - Seam[i - 1].Y) / (Seam[i].Y - Seam[i - 1].Y));
            }
        }

        // Past the last point, the final segment is extrapolated.
        Point a = Seam[^2], b = Seam[^1];
        return a.X + (b.X - a.X) * ((y - a.Y) / (b.Y - a.Y));
    }

    /// <summary>
    /// Exposed means right of the seam shifted one way and left of it shifted the other, so with
    /// offset 0 no point is exposed.
    /// </summary>
    internal static bool Exposed (Point point, double offset) => point.X + offset > SeamX (point.Y + offset) && point.X - offset < SeamX (point.Y - offset);
    /// <summary>
    /// Bisects 40 times between OpenAt and ClearAt for the earliest exposed time; if the anchor is
    /// never exposed it returns ClearAt.
    /// </summary>
    internal static double Arrival (Point anchor) {
        var lo = OpenAt;
        var hi = ClearAt;
        for (var i = 0; i < 40; i++) {
            var mid = (lo + hi) / 2;
            if (Exposed (anchor, Offset (mid))) {
                hi = mid;
            }
            else {
                lo = mid;
            }
        }

        return hi;
    }

    internal static double EnterDuration (ChromeKind kind) => kind switch {
        ChromeKind.Announcement => .78,
        ChromeKind.Event => .58,
        _ => .50
    };

    /// <summary>
    /// At least 2.14 s, or the latest module arrival plus its entry time plus .04.
    /// </summary>
    internal static double Duration (TransitionLayout layout) =>
        Math.Max (ClearAt + .46, Enum.GetValues<ChromeKind> ().Max (kind => Arrival (layout.Anchor (kind)) + EnterDuration (kind)) + .04);

    internal static double ModuleProgress (ChromeKind kind, double seconds, TransitionLayout layout) =>
        Math.Clamp ((seconds - Arrival (layout.Anchor (kind))) / EnterDuration (kind), 0, 1);
}

internal sealed class TransitionClock {
    /// <summary>
    /// The scene the current run ends on; SceneAfter takes it at SwitchAt or on Skip.
    /// </summary>
    private bool _destination;
    internal double Time { get; private set; }
    internal double EventSeconds { get; private set; }
    internal double LightSeconds { get; private set; }
    internal bool Active { get; private set; }
    /// <summary>
    /// False before the first Play, since Time starts at 0.
    /// </summary>
    internal bool IsOpen => !Active && Time >= Duration;
    internal bool Paused { get; set; }
    internal bool Reduced { get; private set; }
    internal bool SceneAfter { get; private set; }
    internal double Duration { get; }

    internal TransitionClock (TransitionOptions options, TransitionLayout layout) {
        EventSeconds = options.EventSeconds;
        LightSeconds = options.LightSeconds;
        Duration = SealGeometry.Duration (layout);
    }

    /// <summary>
    /// On a running clock Play only unpauses; otherwise it restarts toward the opposite scene and,
    /// under reduced motion, finishes at once.
    /// </summary>
    internal void Play () {
        if (Active) {
            Paused = false;
            return;
        }

        _destination = !SceneAfter;
        Time = 0;
        Active = true;
        Paused = false;
        if (Reduced) {
            Skip ();
        }
    }

    internal void Skip () {
        if (!Active) {
            return;
        }

        SceneAfter = _destination;
        Time = Duration;
        Active = false;
        Paused = false;
    }

    internal void SetReduced (bool reduced) {
        Reduced = reduced;
        if (reduced && Active) {
            Skip ();
        }
    }

    /// <summary>
    /// Keeps the destination of a run already active; the scene shown is the starting one before
    /// .93 and the destination from .93.
    /// </summary>
    internal void Seek (double time) {
        if (!Active) {
            _destination = !SceneAfter;
        }

        Time = Math.Clamp (time, 0, Duration);
        Active = true;
        Paused = true;
        SceneAfter = Time >= SealGeometry.SwitchAt ? _destination : !_destination;
        if (Reduced) {
            Skip ();
        }
    }

    internal void Advance (double elapsed, bool visible, bool autoEvents) {
        // A clock that has never run is neither active nor open, so it does not advance.
        if (!visible || Paused || Reduced || !double.IsFinite (elapsed) || elapsed <= 0 || !Active && !IsOpen) {
            return;
        }

        LightSeconds += elapsed;
        if (Active) {
            Time = Math.Min (Duration, Time + elapsed);
            if (Time >= SealGeometry.SwitchAt) {
                SceneAfter = _destination;
            }

            if (Time >= Duration) {
                Active = false;
            }
        }
        else if (autoEvents) {
            // Event time moves only while open, and by at most .1 s per call, so a long stall
            // cannot jump the sequence far.
            EventSeconds += Math.Min (elapsed, .1);
        }
    }
}
