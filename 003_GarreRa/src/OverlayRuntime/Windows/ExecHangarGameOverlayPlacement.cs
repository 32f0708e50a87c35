/*
 * Computes the pixel rectangle for the hangar card inside a game's client area, from the DPI, a
 * named position and the card's content width.
 */
using System;
using System.Linq;
using System.Drawing;
using GarreRa.HostRuntime.Tools;

namespace GarreRa.OverlayRuntime.Windows;

public static class ExecHangarGameOverlayPlacement
{
    public static Rectangle ForGame(Rectangle client, uint dpi, string position, double contentWidth = ExecHangarGameOverlayCard.CardWidth)
    {
        if (client.Width <= 0 || client.Height <= 0
            || !ExecHangarGameOverlay.Positions.Contains(position)
            || !double.IsFinite(contentWidth) || contentWidth < 1 || contentWidth > 400)
        {
            throw new ArgumentException("Invalid game placement.");
        }
        // For example, a 1920x1080 client at the origin, 144 DPI, a position starting with "top"
        // and ending with "Right", and width 140 give scale 1.5, margin 24, size 210x78, x 1686
        // and y 24.
        var scale = Math.Clamp(dpi / 96.0, .5, 4);
        // The margin never exceeds a quarter of the smaller client side, so tiny clients keep some
        // room.
        var margin = Math.Min((int)Math.Round(16 * scale), Math.Min(client.Width, client.Height) / 4);
        var availableWidth = Math.Max(1, client.Width - margin * 2);
        var availableHeight = Math.Max(1, client.Height - margin * 2);
        var width = Math.Min(availableWidth, (int)Math.Ceiling(contentWidth * scale));
        var height = Math.Min(availableHeight, (int)Math.Ceiling(ExecHangarGameOverlayCard.CardHeight * scale));
        // Prefix "top" and suffixes "Left" and "Right" match case-sensitively; other positions are
        // centred horizontally or placed at the bottom.
        var x = position.EndsWith("Left", StringComparison.Ordinal) ? client.Left + margin
            : position.EndsWith("Right", StringComparison.Ordinal) ? client.Right - margin - width
            : client.Left + (client.Width - width) / 2;
        var y = position.StartsWith("top", StringComparison.Ordinal) ? client.Top + margin
            : client.Bottom - margin - height;
        return new(x, y, width, height);
    }
}
