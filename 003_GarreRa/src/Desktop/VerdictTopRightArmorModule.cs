/*
 * Builds the top-right armor piece as three slanted plates laid left to right: a white shoulder, a
 * red judgment band and a white terminal band. Each slant drops one slot height across one beam
 * width. Two ports mark the beam entry at the top-left and the rail exit at the bottom-right.
 */
using System.Numerics;

namespace GarreRa.Desktop;

internal sealed class VerdictTopRightArmorModule : IVerdictDecorationModule
{
    public string Id => "TopRightArmor";

    public VerdictModuleInstance Build(in VerdictModuleBuildContext context, in VerdictRect slot)
    {
        var builder = new VerdictLocalShapeBuilder(Id, slot);
        if (slot.IsEmpty) return builder.Build(slot);
        var metrics = Metrics.From(context, slot);
        float beam = slot.Height;
        // After one beam width is reserved, widths are claimed from the right: terminal first,
        // then judgment, and the rest goes to the left. A 20 by 3 slot outside compact mode gives
        // terminal 1.75, judgment 2, left 13.25, innerLeft 1.5 and innerRight 16.25.
        float terminal = Math.Min(metrics.TerminalBand, Math.Max(0, slot.Width - beam));
        float judgment = Math.Min(metrics.JudgmentBand, Math.Max(0, slot.Width - beam - terminal));
        float left = Math.Max(0, slot.Width - beam - judgment - terminal);
        float innerLeft = Math.Min(slot.Width, Math.Max(0, beam - metrics.BeamDepth));
        float innerRight = Math.Max(innerLeft, slot.Width - judgment - terminal);
        builder.Plate("transfer-shoulder", VerdictShapeMaterial.WhiteArmor,
            new(0, 0), new(left, 0), new(innerRight, beam), new(innerLeft, beam), new(0, metrics.BeamDepth));
        // Bands that a narrow slot squeezes to almost nothing are skipped rather than drawn as
        // slivers.
        if (judgment > 0.01f)
            builder.Plate("judgment-index", VerdictShapeMaterial.RedAccent,
                new(left, 0), new(left + judgment, 0), new(slot.Width - terminal, beam), new(innerRight, beam));
        if (terminal > 0.01f)
        {
            float f = left + judgment;
            builder.Plate("terminal-band", VerdictShapeMaterial.WhiteArmor,
                new(f, 0), new(f + terminal, 0), new(slot.Width, beam), new(slot.Width - terminal, beam));
        }
        return builder.Build(slot, [
            new VerdictModulePort(VerdictPorts.TopRightBeamIn, new Vector2(0, 0), -Vector2.UnitX, metrics.BeamDepth),
            new VerdictModulePort(VerdictPorts.TopRightRailOut, new Vector2(slot.Width, slot.Height), Vector2.UnitY, terminal)]);
    }

    readonly record struct Metrics(float BeamDepth, float JudgmentBand, float TerminalBand)
    {
        /// <summary>
        /// Compact mode lowers the judgment cap from 2.0 to 1.75, and each band is also capped by a
        /// fraction of the slot width.
        /// </summary>
        public static Metrics From(in VerdictModuleBuildContext context, in VerdictRect slot)
        {
            return new Metrics(
                Math.Min(1.5f, slot.Height),
                Math.Min(context.Compact ? 1.75f : 2.0f, slot.Width * 0.14f),
                Math.Min(1.75f, slot.Width * 0.12f));
        }
    }
}
