/*
 * Pins the exact screen rectangles for the in-game hangar card and the achievement celebration
 * card. Both scale with DPI: 144 dpi gives a factor of 1.5, so the hangar card's 16-pixel margin
 * becomes 24 pixels. A small window shrinks the card, and a bad corner name, an empty window or
 * too wide a card is refused.
 */
using System.Drawing;
using GarreRa.OverlayRuntime.Windows;

namespace GarreRa.OverlayRuntime.Tests;

/// <summary>Where the in-game hangar card and the achievement celebration card are placed, in screen pixels.</summary>
public sealed class CardPlacementTests
{
    [Fact]
    public void The_hangar_card_sits_in_the_named_corner_of_the_game_client_scaled_by_its_dpi()
    {
        // At 144 dpi the card is 210x78. For bottomRight, 2020 - 24 - 210 = 1786 and 1130 - 24 -
        // 78 = 1028. For topCenter, 1060 - 105 = 955, and the top is 50 + 24 = 74.
        var client = new Rectangle(100, 50, 1920, 1080);
        Assert.Equal(new Rectangle(1786, 1028, 210, 78), ExecHangarGameOverlayPlacement.ForGame(client, 144, "bottomRight"));
        Assert.Equal(new Rectangle(955, 74, 210, 78), ExecHangarGameOverlayPlacement.ForGame(client, 144, "topCenter"));
        Assert.Equal(new Rectangle(116, 66, 200, 52), ExecHangarGameOverlayPlacement.ForGame(client, 96, "topLeft", 200));
    }

    [Fact]
    public void On_a_small_game_window_the_margin_and_card_shrink_to_fit_and_bad_input_is_refused()
    {
        // In a 40x40 window the margin drops to 10 and the card to 20x20.
        Assert.Equal(new Rectangle(10, 10, 20, 20), ExecHangarGameOverlayPlacement.ForGame(new Rectangle(0, 0, 40, 40), 96, "topLeft"));
        Assert.Throws<ArgumentException>(() => ExecHangarGameOverlayPlacement.ForGame(new Rectangle(0, 0, 800, 600), 96, "middle"));
        Assert.Throws<ArgumentException>(() => ExecHangarGameOverlayPlacement.ForGame(new Rectangle(0, 0, 0, 600), 96, "topLeft"));
        Assert.Throws<ArgumentException>(() => ExecHangarGameOverlayPlacement.ForGame(new Rectangle(0, 0, 800, 600), 96, "topLeft", 401));
    }

    [Fact]
    public void The_celebration_card_takes_the_bottom_right_of_the_work_area_and_shrinks_to_a_narrow_one()
    {
        // The bounds sit flush in the bottom-right corner: 1338 + 582 = 1920 and 842 + 198 = 1040.
        // The card is inset 36 pixels on the left and top only.
        var placement = AchievementCelebrationPlacement.ForWorkArea(new Rectangle(0, 0, 1920, 1040), 144);
        Assert.Equal(1.5, placement.Scale);
        Assert.Equal(new Rectangle(1338, 842, 582, 198), placement.Bounds);
        Assert.Equal(new Rectangle(1374, 878, 546, 162), placement.CardBounds);
        Assert.True(placement.ContainsCard(new Point(1800, 960)));
        // The card's own top-left corner point is reported as outside it.
        Assert.False(placement.ContainsCard(new Point(1374, 878)));

        // With no DPI scaling, the 388-pixel base width would not fit 194 pixels, so the scale
        // drops to 0.5 and the bounds become 194x66.
        var narrow = AchievementCelebrationPlacement.ForWorkArea(new Rectangle(0, 0, 194, 1040), 96);
        Assert.Equal(.5, narrow.Scale);
        Assert.Equal(new Rectangle(0, 974, 194, 66), narrow.Bounds);
        Assert.Throws<ArgumentException>(() => AchievementCelebrationPlacement.ForWorkArea(new Rectangle(0, 0, 1920, 1040), 0));
    }
}
