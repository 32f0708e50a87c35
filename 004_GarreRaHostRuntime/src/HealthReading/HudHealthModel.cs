/*
 * Parses the SBHH binary health-model file into three template lists, a fixed set of CNN weight
 * tensors and two tuning constants, throwing InvalidDataException on anything out of range.
 * Load(path) opens the file and passes the stream to Load(Stream). That overload first reads every
 * block into a name-keyed map and only then looks up the blocks it needs, so block order in the
 * file does not matter. HudHealthSample is a plain record of the values kept for one reading tick.
 */
using System.Text;

namespace GarreRa.HostRuntime.HealthReading;

/// <summary>SBHH blob: tiny HUD CNN + matching templates.</summary>
internal sealed class HudHealthModel
{
    public const string FileName = "hud-health-v1.bin";

    /// <summary>
    /// Holds one template per entry of the plus.scales block, in the same index order. Each
    /// template's Scale is copied from that entry.
    /// </summary>
    public readonly List<HudTemplate> Plus = new();
    /// <summary>
    /// Either empty or the same length as Plus. When present, each entry shares the plus scale at
    /// its index.
    /// </summary>
    public readonly List<HudTemplate> Alt = new();
    public readonly List<HudTemplate> Pct = new();
    /// <summary>
    /// Keyed by the layer name without the "cnn." prefix. Every entry has exactly the shape listed
    /// in CnnShapes.
    /// </summary>
    public readonly Dictionary<string, (int[] Shape, float[] Data)> Cnn = new(StringComparer.Ordinal);
    /// <summary>
    /// Default that const.r0_thr replaces when present. Must end up within 10..80.
    /// </summary>
    public float R0 = 30f;
    /// <summary>
    /// Default that const.r0_thr replaces when present. Must end up strictly between 0 and 1.
    /// HudIconLocator also uses it as the minimum score for accepting a tracked match.
    /// </summary>
    public float Thr = 0.45f;

    /// <summary>
    /// Each of these ten tensors is required and must match its shape exactly, dimension by
    /// dimension.
    /// </summary>
    private static readonly (string Name, int[] Shape)[] CnnShapes =
    {
        ("f.0.weight",new[]{16,1,3,3}),("f.0.bias",new[]{16}),
        ("f.3.weight",new[]{32,16,3,3}),("f.3.bias",new[]{32}),
        ("f.6.weight",new[]{48,32,3,3}),("f.6.bias",new[]{48}),
        ("f.10.weight",new[]{64,144}),("f.10.bias",new[]{64}),
        ("f.13.weight",new[]{11,64}),("f.13.bias",new[]{11}),
    };

    public static HudHealthModel Load(string path)
    {
        using var fs = File.OpenRead(path);
        return Load(fs);
    }

    public static HudHealthModel Load(Stream stream)
    {
        using var r = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        // A stream shorter than four bytes yields a shorter string here, so it fails this check
        // too.
        if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "SBHH")
            throw new InvalidDataException("not a health model");
        int ver = r.ReadInt32();
        if (ver != 1) throw new InvalidDataException($"unsupported health model version {ver}");
        int blockCount = r.ReadInt32();
        if (blockCount <= 0 || blockCount > 4096)
            throw new InvalidDataException("bad block count");
        var blocks = new Dictionary<string, (int[] Shape, float[] Data)>(StringComparer.Ordinal);
        for (int b = 0; b < blockCount; b++)
        {
            int nameLen = r.ReadInt32();
            if (nameLen <= 0 || nameLen > 256)
                throw new InvalidDataException("bad block name");
            var name = Encoding.UTF8.GetString(r.ReadBytes(nameLen));
            int rank = r.ReadInt32();
            if (rank <= 0 || rank > 4)
                throw new InvalidDataException("bad block rank");
            var shape = new int[rank];
            // Kept as a long because four dimensions of up to 4096 each overflow int. The
            // 1,000,000 limit is checked before the cast, so the byte count passed to ReadBytes
            // stays at or below 4,000,000.
            long total = 1;
            for (int i = 0; i < rank; i++)
            {
                shape[i] = r.ReadInt32();
                if (shape[i] <= 0 || shape[i] > 4096)
                    throw new InvalidDataException("bad block shape");
                total *= shape[i];
            }
            if (total > 1_000_000)
                throw new InvalidDataException("block too large");
            var data = new float[total];
            // ReadBytes returns fewer bytes at end of stream rather than throwing, which the
            // length check below catches.
            var raw = r.ReadBytes((int)total * 4);
            if (raw.Length != total * 4)
                throw new InvalidDataException("truncated block");
            Buffer.BlockCopy(raw, 0, data, 0, raw.Length);
            foreach (var v in data)
                if (!float.IsFinite(v))
                    throw new InvalidDataException("non-finite value in " + name);
            // If a name appears twice, the later block replaces the earlier one.
            blocks[name] = (shape, data);
        }

        var m = new HudHealthModel();
        if (!blocks.TryGetValue("plus.scales", out var ps))
            throw new InvalidDataException("missing plus scales");
        // The number of plus templates comes from the plus.scales length. With four scales, the
        // missing plus.3 throws "missing or bad plus template" before the three-scale check
        // further down is reached.
        for (int i = 0; i < ps.Data.Length; i++)
        {
            if (!blocks.TryGetValue($"plus.{i}", out var pb) || !Template2D(pb.Shape, 8, 96))
                throw new InvalidDataException("missing or bad plus template");
            m.Plus.Add(new HudTemplate { H = pb.Shape[0], W = pb.Shape[1], Data = pb.Data, Scale = ps.Data[i] });
        }

        // The alternate set is all-or-nothing. Any key starting with "alt." requires alt.0 through
        // alt.{n-1}, each with valid template dimensions.
        if (blocks.Keys.Any(k => k.StartsWith("alt.", StringComparison.Ordinal)))
        {
            for (int i = 0; i < ps.Data.Length; i++)
            {
                if (!blocks.TryGetValue($"alt.{i}", out var ab) || !Template2D(ab.Shape, 8, 96))
                    throw new InvalidDataException("missing or bad alternate template");
                m.Alt.Add(new HudTemplate { H = ab.Shape[0], W = ab.Shape[1], Data = ab.Data, Scale = ps.Data[i] });
            }
        }

        // Scans upward from pct.0 and stops at the first missing index. Given pct.0, pct.1 and
        // pct.3, only two templates load.
        for (int i = 0; ; i++)
        {
            if (!blocks.TryGetValue($"pct.{i}", out var pb)) break;
            if (!Template2D(pb.Shape, 4, 36) || pb.Shape[1] > 92)
                throw new InvalidDataException("bad percent template");
            m.Pct.Add(new HudTemplate { H = pb.Shape[0], W = pb.Shape[1], Data = pb.Data });
        }

        foreach (var (name, shape) in CnnShapes)
        {
            if (!blocks.TryGetValue("cnn." + name, out var blk))
                throw new InvalidDataException("missing " + name);
            if (!blk.Shape.SequenceEqual(shape))
                throw new InvalidDataException($"{name} has shape [{string.Join(',', blk.Shape)}], expected [{string.Join(',', shape)}]");
            m.Cnn[name] = blk;
        }

        if (ps.Data.Length != 3 || ps.Data.Any(v => v < 0.5f || v > 2.0f))
            throw new InvalidDataException("bad plus scales");
        // A const block with fewer than two values is ignored, leaving the defaults in place.
        if (blocks.TryGetValue("const.r0_thr", out var c) && c.Data.Length >= 2)
        {
            m.R0 = c.Data[0];
            m.Thr = c.Data[1];
        }

        // Requires exactly three plus templates and at least one percent template.
        if (m.Plus.Count != 3 || m.Pct.Count == 0)
            throw new InvalidDataException("incomplete health model");
        if (m.R0 is < 10 or > 80 || m.Thr <= 0 || m.Thr >= 1)
            throw new InvalidDataException("bad model constants");
        return m;
    }

    /// <summary>
    /// True only for a rank-2 shape whose height and width both fall within min..max inclusive.
    /// </summary>
    private static bool Template2D(int[] shape, int min, int max)
        => shape.Length == 2 && shape[0] >= min && shape[0] <= max && shape[1] >= min && shape[1] <= max;

}

/// <summary>Per-tick result.</summary>
internal sealed class HudHealthSample
{
    public double T;
    public string State = "";
    public float Score;
    public double Cx, Cy;
    public bool FullSearch;
    public double? RingEst;
    public float PctScore;
    public int ArcDeg = -1;
    public int? CnnRaw;
    public int? Display;
    /// <summary>
    /// Three slots, each null until assigned.
    /// </summary>
    public float[][] Probs = new float[3][];
    public bool FoldedFull;
    public bool Evidence;
    public int? FrameDigits;
    public double? FrameRing;
    public double P;
    public double MsLocate, MsRing, MsDigits, MsHmm, MsTotal;
    public bool RingUnreliable;
    public bool InPlace;
    public bool OffHomeRejected;
    public bool BigDropStarted;
    public bool BigDropShown;
    public bool BigDropAbandoned;
    public string Note = "";
}
