/*
 * Holds a picture as a packed byte buffer with three bytes per pixel in row-major order, and
 * builds cropped or resized copies in new buffers. Load fills it through WicImageDecoder. Resize
 * runs a horizontal pass first and then a vertical pass over that result. Both passes use
 * fixed-point weights from Coefficients and round through Clip, and a pass is skipped when that
 * dimension already matches.
 */
using static System.Buffer;
using MIREBEX.Core.Utils;

namespace MIREBEX.Core.AI;

/// <summary>
/// 文字检测/识别用的原图：BGR 裸字节 + Resize/Crop。
///
/// Resize 是双线性（三角核）的纯整数定点实现：
///   1. 一维系数预算 = round(系数 * 2^22)
///   2. 横向：整数乘加，加 2^21 后 >> 22，饱和到 [0,255]
///   3. 纵向：同样，>> 22，饱和
///   缩小时核宽随缩放比例扩大。
///
/// Crop 是裸字节切片搬运，无数值路径。
/// </summary>
internal sealed class TextPicture(int width, int height, byte[] bgr)
{
    public readonly int Width = width;
    public readonly int Height = height;
    public readonly byte[] Bgr = bgr;

    /// <summary>
    /// Pixel-count limit handed to the decoder by both Load overloads.
    /// </summary>
    private const long MaxPixels = 67108864;

    /// <summary>
    /// Weights are scaled by 2^22, so a weight of 1.0 is stored as 4194304.
    /// </summary>
    private const int Precision = 22;   // 定点小数位：22 位

    public static TextPicture? Load(string path)
    {
        // Returns null whenever TryDecodeBgr reports failure, so callers must check the result.
        if (!WicImageDecoder.TryDecodeBgr(path, MaxPixels, out var bgr, out var width, out var height))
            return null;
        return new(width, height, bgr);
    }

    public static TextPicture? Load(Byte[] data)
    {
        if (!WicImageDecoder.TryDecodeBgr(data, MaxPixels, out var bgr, out var width, out var height))
            return null;
        return new(width, height, bgr);
    }

    /// <summary>
    /// 裸字节切片搬运 → 无数值路径。
    /// </summary>
    public TextPicture Crop(Int32 x0, Int32 y0, Int32 x1, Int32 y1)
    {
        // The box is half-open, [x0,x1) by [y0,y1). Each output row is one BlockCopy of w*3 bytes
        // starting at ((y0+y)*Width+x0)*3; for example x0=2, y0=1, Width=10 gives a first source
        // offset of 36.
        var w = x1 - x0; var h = y1 - y0;
        var bgr = new Byte[w * h * 3];
        for (var y = 0; y < h; y++)
            BlockCopy(Bgr, ((y0 + y) * Width + x0) * 3, bgr, y * w * 3, w * 3);
        return new(w, h, bgr);
    }

    /// <summary>一维双线性系数预算（定点）。
    /// 返回 bounds[2*outSize]（每个输出像素的 start,len）+ weights[outSize*width]（Int32，放大 2^22）。
    ///
    /// 核为三角核：tri(t)=max(0,1 - |t|/scale)，scale=max(1,inSize/outSize)。
    /// 每个输出像素的权重先归一化，再四舍五入（远离零）为整数。</summary>
    private static void Coefficients(Int32 inSize, Int32 outSize,
        out Int32[] bounds, out Int32[] weights, out Int32 width)
    {
        var scale = (Double)inSize / outSize;
        var invScale = 1 / Math.Max(scale, 1);
        var half = Math.Max(scale, 1);

        // Example: shrinking 100 to 50 gives scale 2, half 2, invScale 0.5 and 5 weight slots per
        // output. Enlarging 50 to 100 gives scale 0.5, half 1 and 3 slots.
        width = (Int32)Math.Ceiling(half) * 2 + 1;
        bounds = new int[outSize * 2];
        weights = new int[outSize * width];
        var ws = new double[width];

        for (var x = 0; x < outSize; x++)
        {
            // 输出像素中心在输入坐标系中的位置
            var fi  = (x + 0.5) * scale;
            // With scale 2 and x=0, fi is 1. (Int32)(-0.5) truncates to 0, so start is 0, end is
            // (Int32)3.5 = 3, and len is 3.
            var start = Math.Max(0, (Int32)(fi - half + 0.5));

            // 窗口 [start, end)，裁剪到 inSize 内
            var end   = Math.Min(inSize, (Int32)(fi + half + 0.5));
            var len   = end - start;

            var sum = 0.0;
            for (var i = 0; i < len; ++i)
            {
                // Continuing that example gives distances 0.25, 0.25 and 0.75, raw weights 0.75,
                // 0.75 and 0.25, and sum 1.75. Normalised and scaled, these become 1797559,
                // 1797559 and 599186, which total exactly 4194304.
                var fx = Math.Abs((i + start - fi + 0.5) * invScale);
                sum += ws[i] = fx < 1 ? 1 - fx : 0;
            }

            // Each row is padded with zeros out to width, so x*width+k indexing stays aligned for
            // every output pixel.
            for (var i = 0; i < width; ++i)
            {
                var wf = i < len && sum != 0 ? ws[i] / sum : 0;  // 窗外或权重和为 0 时写 0
                // 四舍五入（远离零）
                weights[x * width + i] = (Int32)(wf < 0
                    ? (wf * (1 << Precision) - 0.5)
                    : (wf * (1 << Precision) + 0.5));
            }

            bounds[x * 2] = start;
            bounds[x * 2 + 1] = len;
        }
    }

    /// <summary>(v>>22) 后饱和到 [0,255]。</summary>
    private static Byte Clip(Int64 v)
    {
        // Together with the 2^21 bias added by the callers, the shift rounds to nearest. For
        // example, 100.5*2^22 plus 2^21 gives 101.
        v >>= Precision;
        return v < 0 ? (Byte)0 : v > 255 ? (Byte)255 : (Byte)v;
    }

    public TextPicture Resize(Int32 nw, Int32 nh)
    {
        var now = this;
        if (nw != Width)
        {
            Coefficients(Width, nw, out var hb, out var hw, out var hn);
            var nb = new Byte[nw * Height * 3];
            for (var r = 0; r < Height; ++r)
            {
                var ri = r * Width * 3;
                for (var x = 0; x < nw; ++x)
                {
                    var x0 = hb[x * 2]; var xn = hb[x * 2 + 1];
                    // 舍入偏置 2^21（半个定点单位）
                    var b = 1L << 21;
                    var g = b;
                    var red = b;

                    for (var k = 0; k < xn; ++k)
                    {
                        var weight = hw[x * hn + k];
                        var idx = ri + (x0 + k) * 3;
                        // Int64 is used because a single term can reach 255*4194304, and several
                        // such terms would overflow Int32.
                        b += (Int64)now.Bgr[idx] * weight;
                        g += (Int64)now.Bgr[idx + 1] * weight;
                        red += (Int64)now.Bgr[idx + 2] * weight;
                    }

                    var off = (r * nw + x) * 3;
                    nb[off]     = Clip(b);
                    nb[off + 1] = Clip(g);
                    nb[off + 2] = Clip(red);
                }
            }
            now = new(nw, Height, nb);
        }
        if (nh != now.Height)
        {
            Coefficients(now.Height, nh, out var vb, out var vw, out var vn);
            // The vertical pass uses a row stride of nw*3. This is correct because now already has
            // width nw, either from the horizontal pass or because nw equalled Width.
            var nb = new Byte[nw * nh * 3];
            for (var y = 0; y < nh; ++y)
            {
                var y0 = vb[y * 2]; var yn = vb[y * 2 + 1];
                for (var x = 0; x < nw; ++x)
                {
                    var i0 = x * 3;
                    for (var c = 0; c < 3; ++c)
                    {
                        var acc = 1L << 21;
                        for (Int32 ky = 0; ky < yn; ++ky)
                            acc += (Int64)now.Bgr[(y0 + ky) * nw * 3 + i0 + c] * vw[y * vn + ky];
                        nb[(y * nw + x) * 3 + c] = Clip(acc);
                    }
                }
            }
            now = new(nw, nh, nb);
        }
        // When both sizes already match, this instance itself is returned rather than a copy.
        return now;
    }
}
