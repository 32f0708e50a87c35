/*
 * Builds OverlayAppearancePreviewFrame instances and checks how the constructor rewrites the
 * display settings it is given and which arguments it rejects with exceptions. Item produces
 * layout entries that share one position and height, so only the key and the width vary between
 * tests. A final test checks the lock value of RibbonRevealProfile for the event chrome at two
 * points of its reveal.
 */
using GarreRa.Core.Overlay;
using GarreRa.Desktop;
using GarreRa.DesignPreviews.VerdictNext;

namespace GarreRa.OverlayRuntime.Tests;

/// <summary>What an appearance preview frame accepts and the settings it previews with.</summary>
public sealed class AppearancePreviewTests
{
    /// <summary>
    /// The default width of 0.3 is accepted, while the 0.01 used below is refused.
    /// </summary>
    private static InformationOverlayLayoutItem Item(string key, double width = 0.3) =>
        new(key, 0.1, 0.1, width, 0.2, OverlayHorizontalAnchor.Left, OverlayVerticalAnchor.Top, false, 1, 0.5, 1);

    [Fact]
    public void A_preview_takes_the_chosen_skin_and_its_locked_theme_and_never_plays_the_startup_transition()
    {
        // Every value in this block is one the frame is expected to override.
        var settings = OverlayDisplaySettings.Default with
        {
            Theme = OverlayVisualTheme.Drake, AutoThemeByShip = true, EnableStartupTransition = true,
            AnimationFrameRate = OverlayAnimationFrameRate.Off,
        };
        // The leading 3 is a non-negative number; -1 is refused with ArgumentOutOfRangeException.
        var frame = new OverlayAppearancePreviewFrame(3, OverlaySkin.NightShadow, settings, [Item("Members"), Item("Chat")],
            OverlayAppearanceOptions.Empty, "en");
        Assert.Equal(OverlaySkin.NightShadow, frame.Settings.Skin);
        Assert.Equal(OverlayVisualTheme.NightShadow, frame.Settings.Theme);
        Assert.False(frame.Settings.AutoThemeByShip);
        Assert.False(frame.Settings.EnableStartupTransition);
        Assert.Same(OverlayAppearanceOptions.Empty, frame.Settings.AppearanceOptions);
        // The barrage animates at 60 Hz even though the settings turn animation off.
        Assert.Equal(OverlayAnimationFrameRate.Hz60, frame.BarrageFrameRate);

        // An ordinary skin keeps the chosen theme, but not one a locked skin owns.
        var plain = new OverlayAppearancePreviewFrame(0, OverlaySkin.Default, settings with { Theme = OverlayVisualTheme.Verdict },
            [Item("Notice")], OverlayAppearanceOptions.Empty, "zh");
        // The Verdict theme is replaced by Default, while AutoThemeByShip stays on for this skin.
        Assert.Equal(OverlayVisualTheme.Default, plain.Settings.Theme);
        Assert.True(plain.Settings.AutoThemeByShip);
    }

    [Fact]
    public void A_preview_refuses_a_skin_without_preview_an_unknown_language_and_a_bad_layout()
    {
        var settings = OverlayDisplaySettings.Default;
        OverlayAppearancePreviewFrame Frame(OverlaySkin skin, string language, params InformationOverlayLayoutItem[] layout) =>
            new(0, skin, settings, layout, OverlayAppearanceOptions.Empty, language);
        // Rejected in order: Aurora has no preview, fr is no accepted language, the layout is
        // empty, the key chat differs from Chat in case, a key repeats, a width is too small, and
        // nine items are too many.
        Assert.Throws<ArgumentException>(() => Frame(OverlaySkin.Aurora, "en", Item("Chat")));
        Assert.Throws<ArgumentException>(() => Frame(OverlaySkin.Default, "fr", Item("Chat")));
        Assert.Throws<ArgumentException>(() => Frame(OverlaySkin.Default, "en"));
        Assert.Throws<ArgumentException>(() => Frame(OverlaySkin.Default, "en", Item("chat")));
        Assert.Throws<ArgumentException>(() => Frame(OverlaySkin.Default, "en", Item("Chat"), Item("Chat")));
        Assert.Throws<ArgumentException>(() => Frame(OverlaySkin.Default, "en", Item("Chat", 0.01)));
        Assert.Throws<ArgumentException>(() => Frame(OverlaySkin.Default, "en", Enumerable.Repeat(0, 9).Select(_ => Item("Chat")).ToArray()));
        Assert.Throws<ArgumentOutOfRangeException>(() => new OverlayAppearancePreviewFrame(-1, OverlaySkin.Default, settings, [Item("Chat")], OverlayAppearanceOptions.Empty, "en"));
    }

    [Fact]
    public void The_event_rail_locks_near_the_end_of_its_reveal_not_with_its_spine()
    {
        // Halfway through the reveal nothing is locked yet; at the end the lock is complete.
        Assert.Equal(0, RibbonRevealProfile.At(ChromeKind.Event, .5).Lock);
        Assert.Equal(1, RibbonRevealProfile.At(ChromeKind.Event, 1).Lock);
    }
}
