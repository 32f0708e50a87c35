namespace GarreRa.HostRuntime.HealthReading;

/// <summary>
/// The model's digit classifier for one 11×25 cell of brightness values (0–255): three 3×3
/// convolutions (padding 1), each followed by ReLU and 2×2 max pooling (25×11 → 12×5 → 6×2 → 3×1),
/// then a dense layer of 64 with ReLU and a dense layer of 11; the answer is the softmax over the
/// digits 0–9 and class 10, a blank cell.
/// </summary>
internal sealed class HudDigitCnn
{
    /// <summary>
    /// One cell is CellW × CellH = 275 values, stored row by row.
    /// </summary>
    public const int CellW = 11, CellH = 25, Classes = 11;

    private readonly (int[] Shape, float[] Data)[] _conv = new (int[], float[])[3];
    private readonly float[][] _convBias = new float[3][];
    private readonly (int[] Shape, float[] Data) _dense1, _dense2;
    private readonly float[] _bias1, _bias2;

    public HudDigitCnn(HudHealthModel model)
    {
        // These keys must match the tensor names in model.Cnn exactly.
        string[] convs = ["f.0", "f.3", "f.6"];
        for (int i = 0; i < convs.Length; i++)
        {
            _conv[i] = model.Cnn[convs[i] + ".weight"];
            _convBias[i] = model.Cnn[convs[i] + ".bias"].Data;
        }
        _dense1 = model.Cnn["f.10.weight"];
        _bias1 = model.Cnn["f.10.bias"].Data;
        _dense2 = model.Cnn["f.13.weight"];
        _bias2 = model.Cnn["f.13.bias"].Data;
    }

    /// <summary>
    /// Class probabilities of the cell <paramref name="patch"/> (CellH rows of CellW values).
    /// </summary>
    public float[] Predict(float[] patch)
    {
        if (patch.Length != CellW * CellH) throw new ArgumentException("The cell must be 11×25 values.", nameof(patch));
        var x = new float[patch.Length];
        // Brightness 0–255 is scaled to 0–1 before the first convolution.
        for (int i = 0; i < x.Length; i++) x[i] = patch[i] / 255f;
        int h = CellH, w = CellW, channels = 1;
        for (int layer = 0; layer < 3; layer++)
        {
            x = Convolve(x, channels, h, w, _conv[layer], _convBias[layer]);
            // Weights are laid out [out, in, 3, 3] (see the index in Convolve), so Shape[0] is the
            // channel count of the next layer.
            channels = _conv[layer].Shape[0];
            (x, h, w) = Pool(x, channels, h, w);
        }
        // After three pools, x holds channels × 3 × 1 values. Dense uses x.Length as the row
        // stride of the weights, so a first dense layer of another width reads misplaced weights
        // instead of failing.
        var hidden = Dense(x, _dense1, _bias1);
        // ReLU is applied to the hidden layer only. The last dense layer gives raw logits for
        // Softmax.
        for (int i = 0; i < hidden.Length; i++) hidden[i] = Math.Max(0f, hidden[i]);
        return Softmax(Dense(hidden, _dense2, _bias2));
    }

    // 3×3 convolution with one pixel of zero padding, then ReLU.
    private static float[] Convolve(float[] input, int inChannels, int h, int w, (int[] Shape, float[] Data) kernel, float[] bias)
    {
        int outChannels = kernel.Shape[0];
        var output = new float[outChannels * h * w];
        for (int o = 0; o < outChannels; o++)
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float sum = bias[o];
                    for (int c = 0; c < inChannels; c++)
                        for (int ky = 0; ky < 3; ky++)
                        {
                            int sy = y + ky - 1;
                            if (sy < 0 || sy >= h) continue;
                            for (int kx = 0; kx < 3; kx++)
                            {
                                int sx = x + kx - 1;
                                if (sx < 0 || sx >= w) continue;
                                sum += kernel.Data[((o * inChannels + c) * 3 + ky) * 3 + kx] * input[(c * h + sy) * w + sx];
                            }
                        }
                    // ReLU is folded into the convolution's output.
                    output[(o * h + y) * w + x] = Math.Max(0f, sum);
                }
        return output;
    }

    // 2×2 max pooling with stride 2; an odd last row or column is dropped.
    private static (float[] Output, int H, int W) Pool(float[] input, int channels, int h, int w)
    {
        // Integer halving drops the odd edge: 25×11 → 12×5 → 6×2 → 3×1.
        int ph = h / 2, pw = w / 2;
        var output = new float[channels * ph * pw];
        for (int c = 0; c < channels; c++)
            for (int y = 0; y < ph; y++)
                for (int x = 0; x < pw; x++)
                {
                    // Index of the top-left value of the 2×2 block for output (y, x).
                    int at = (c * h + 2 * y) * w + 2 * x;
                    output[(c * ph + y) * pw + x] = Math.Max(Math.Max(input[at], input[at + 1]), Math.Max(input[at + w], input[at + w + 1]));
                }
        return (output, ph, pw);
    }

    private static float[] Dense(float[] input, (int[] Shape, float[] Data) weight, float[] bias)
    {
        var output = new float[weight.Shape[0]];
        for (int o = 0; o < output.Length; o++)
        {
            float sum = bias[o];
            for (int i = 0; i < input.Length; i++) sum += weight.Data[o * input.Length + i] * input[i];
            output[o] = sum;
        }
        return output;
    }

    private static float[] Softmax(float[] logits)
    {
        // Subtracting the largest logit keeps Exp from overflowing and leaves the probabilities
        // unchanged. The largest term becomes exp(0) = 1, so total is at least 1.
        var max = logits.Max();
        var result = new float[logits.Length];
        float total = 0;
        for (int i = 0; i < logits.Length; i++) total += result[i] = MathF.Exp(logits[i] - max);
        for (int i = 0; i < result.Length; i++) result[i] /= total;
        return result;
    }
}
