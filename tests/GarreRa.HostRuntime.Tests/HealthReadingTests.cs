/*
 * Tests the HUD health reader piece by piece: a loader for a binary model blob that refuses faulty
 * blocks, a small digit network run on a hand-set model, arc and template measures on painted
 * frames, the recognizer on a black frame, and the rule that briefly keeps a reading through a
 * gap. The blobs and frames are built here, so each expected number can be traced by hand.
 */
using System.Text;
using GarreRa.HostRuntime.HealthReading;

namespace GarreRa.HostRuntime.Tests;

public sealed class HealthReadingTests
{
    /// <summary>
    /// The network blocks and their shapes; the 144 inputs of f.10 are 48 channels times three
    /// pooled values, and f.13 gives 11 classes.
    /// </summary>
    private static readonly (string Name, int[] Shape)[] Cnn =
    [
        ("f.0.weight", [16, 1, 3, 3]), ("f.0.bias", [16]), ("f.3.weight", [32, 16, 3, 3]), ("f.3.bias", [32]),
        ("f.6.weight", [48, 32, 3, 3]), ("f.6.bias", [48]), ("f.10.weight", [64, 144]), ("f.10.bias", [64]),
        ("f.13.weight", [11, 64]), ("f.13.bias", [11]),
    ];

    /// <summary>
    /// An SBHH v1 blob of <paramref name="blocks"/>: name, shape and little-endian floats each.
    /// </summary>
    private static MemoryStream Blob(IEnumerable<(string Name, int[] Shape, float[] Data)> blocks, string magic = "SBHH")
    {
        var list = blocks.ToList();
        var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            // Four magic bytes, then version 1 and the block count as little-endian Int32; each
            // block then writes its name length and UTF-8 name, its rank and dimensions, and its
            // floats.
            w.Write(Encoding.ASCII.GetBytes(magic)); w.Write(1); w.Write(list.Count);
            foreach (var (name, shape, data) in list)
            {
                w.Write(Encoding.UTF8.GetByteCount(name)); w.Write(Encoding.UTF8.GetBytes(name));
                w.Write(shape.Length); foreach (var d in shape) w.Write(d);
                foreach (var v in data) w.Write(v);
            }
        }
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// A complete model; <paramref name="weights"/> may fill a CNN block, the rest are zeros.
    /// </summary>
    private static List<(string, int[], float[])> Model(Func<string, float[], float[]>? weights = null)
    {
        // Every block the loader needs: three plus scales, a 20 × 30 pct.0 block, three 24 × 24
        // plus blocks and the CNN blocks under a cnn. prefix.
        var blocks = new List<(string, int[], float[])> { ("plus.scales", [3], [0.9f, 1f, 1.1f]), ("pct.0", [20, 30], new float[600]) };
        for (int i = 0; i < 3; i++) blocks.Add(($"plus.{i}", [24, 24], new float[576]));
        foreach (var (name, shape) in Cnn)
        {
            var data = new float[shape.Aggregate(1, (a, b) => a * b)];
            blocks.Add(("cnn." + name, shape, weights?.Invoke(name, data) ?? data));
        }
        return blocks;
    }

    [Fact]
    public void TheModelLoaderTakesACompleteBlobAndRefusesAFaultyOne()
    {
        Assert.Equal(3, HudHealthModel.Load(Blob(Model())).Plus.Count);

        var wrongShape = Model();
        // Each faulty blob breaks one rule: another magic, a final bias of 10 values instead of
        // 11, a scale of 2.5, a missing pct.0 block, and NaN values.
        wrongShape[^1] = ("cnn.f.13.bias", [10], new float[10]);
        var badScales = Model();
        badScales[0] = ("plus.scales", [3], [0.9f, 1f, 2.5f]);
        var noPercent = Model().Where(b => b.Item1 != "pct.0");
        var notFinite = Model();
        notFinite[1] = ("pct.0", [20, 30], Enumerable.Repeat(float.NaN, 600).ToArray());
        foreach (var faulty in new[] { Blob(Model(), "SBHX"), Blob(wrongShape), Blob(badScales), Blob(noPercent), Blob(notFinite) })
            Assert.Throws<InvalidDataException>(() => HudHealthModel.Load(faulty));
        var truncated = Blob(Model());
        // Dropping the last eight bytes cuts the final two floats, and any exception is accepted.
        truncated.SetLength(truncated.Length - 8);
        Assert.ThrowsAny<Exception>(() => HudHealthModel.Load(truncated));
    }

    [Fact]
    public void TheDigitNetworkRunsItsLayersInOrder()
    {
        // Channel 0 passes the cell's brightness through each convolution and pooling; the first
        // dense unit sums its three pooled values and drives class 7 against a blank bias.
        var model = HudHealthModel.Load(Blob(Model((name, data) =>
        {
            // Index 4 is the centre of the first 3 × 3 kernel, so each convolution copies input
            // channel 0 into output channel 0.
            if (name is "f.0.weight" or "f.3.weight" or "f.6.weight") data[4] = 1f;
            if (name == "f.10.weight") data[0] = data[1] = data[2] = 1f;
            // In the row-major [11, 64] weights, index 7 × 64 links dense unit 0 to class 7, while
            // the bias of 5 makes class 10 win when that unit is zero.
            if (name == "f.13.weight") data[7 * 64] = 10f;
            if (name == "f.13.bias") data[10] = 5f;
            return data;
        })));
        var cnn = new HudDigitCnn(model);

        var bright = cnn.Predict(Enumerable.Repeat(255f, 275).ToArray());
        var dark = cnn.Predict(new float[275]);

        Assert.Equal(7, Array.IndexOf(bright, bright.Max()));
        Assert.Equal(10, Array.IndexOf(dark, dark.Max()));
        Assert.Equal(1f, bright.Sum(), 3);
        // One cell won by class 7 reads 7, while cells won by class 10 give no value.
        Assert.Equal(7, HudDigitReader.RawValue([bright, null, null]));
        Assert.Null(HudDigitReader.RawValue([dark, dark, null]));
    }

    private static void Paint(HudPanelFrame f, int x, int y, byte b, byte g, byte r)
    {
        int o = (y * HudPanelFrame.W + x) * 3;
        (f.Bgr[o], f.Bgr[o + 1], f.Bgr[o + 2]) = (b, g, r);
    }

    [Fact]
    public void TheRingArcIsMeasuredClockwiseFromTheTop()
    {
        var frame = new HudPanelFrame();
        for (int deg = 0; deg < 360; deg++)
        {
            var a = deg * Math.PI / 180;
            byte v = deg < 180 ? (byte)220 : (byte)70;
            // Angle 0 sits straight above the centre and grows clockwise on screen; the first half
            // of the circle is bright and the second dark, so about 180 degrees is expected.
            Paint(frame, (int)Math.Round(300 + 30 * Math.Sin(a)), (int)Math.Round(200 - 30 * Math.Cos(a)), v, v, v);
        }

        Assert.InRange(HudRing.ArcDegrees(frame, 300, 200, 30), 178, 182);
        // No ring is painted around x = 600, and the measure returns -1.
        Assert.Equal(-1, HudRing.ArcDegrees(frame, 600, 200, 30));
    }

    [Fact]
    public void TemplatesAndTheColourPlusAreFoundWhereTheyAre()
    {
        var frame = new HudPanelFrame();
        // A 24-pixel plus with 8-pixel arms in one colour, and below it a filled 24-pixel square
        // in the same colour, which the plus finder must pass over.
        for (int y = 0; y < 24; y++)
            for (int x = 0; x < 24; x++)
                if (x is >= 8 and < 16 || y is >= 8 and < 16) Paint(frame, 400 + x, 100 + y, 40, 200, 240);
        for (int y = 0; y < 24; y++)
            for (int x = 0; x < 24; x++) Paint(frame, 100 + x, 300 + y, 40, 200, 240);
        var edges = HudImageOps.EdgeRegion(frame, 0, 0, HudPanelFrame.W, HudPanelFrame.H);
        var template = new HudTemplate { H = 28, W = 28, Data = HudImageOps.EdgeRegion(frame, 398, 98, 28, 28) };

        // The template is cut from the edges around the plus with a 2-pixel margin, so searching x
        // 350 to 450 and y 50 to 150 in steps of 1 finds it at (398, 98).
        var (score, x0, y0) = HudImageOps.MatchBest(edges, HudPanelFrame.W, HudPanelFrame.H, template, 350, 450, 50, 150, 1);
        var hit = new HudColourPlus().Find(HudColourPlus.Map(frame), 0, 0, HudPanelFrame.W, HudPanelFrame.H, true);

        Assert.True(score > 0.99f);
        Assert.Equal((398, 98), (x0, y0));
        Assert.NotNull(hit);
        // 400 + 11.5 and 100 + 11.5 are the middle of the 24-pixel plus.
        Assert.Equal((411.5, 111.5), (hit.Value.Cx, hit.Value.Cy));
        Assert.Equal(1.2, hit.Value.Scale, 3);
    }

    [Fact]
    public void ABlackFrameIsReportedAsBlack()
    {
        var recognizer = new HudHealthRecognizer(HudHealthModel.Load(Blob(Model())));

        Assert.Equal("black", recognizer.Process(new HudPanelFrame(), 0, 8).State);
    }

    [Fact]
    public void AShortGapKeepsTheLastValueOnlyAfterAFullOrRaisedRead()
    {
        var gap = new SelfHealthShortGap();
        gap.Next(80, SelfHealthHoldOutcome.Reading, false, 0);

        // After a reading of 80, a Raised miss keeps 80, and a second miss at 0.7 seconds no
        // longer does.
        Assert.Equal((80, true), gap.Next(null, SelfHealthHoldOutcome.Raised, false, 0.5));
        Assert.Equal(((int?)null, false), gap.Next(null, SelfHealthHoldOutcome.Raised, false, 0.7));
        gap.Next(99, SelfHealthHoldOutcome.Reading, false, 1);
        // An AlreadyFull miss after 99 and a Held miss after 50 both give no value.
        Assert.Equal(((int?)null, false), gap.Next(null, SelfHealthHoldOutcome.AlreadyFull, true, 1.2));
        gap.Next(50, SelfHealthHoldOutcome.Reading, false, 2);
        Assert.Equal(((int?)null, false), gap.Next(null, SelfHealthHoldOutcome.Held, false, 2.1));
    }
}
