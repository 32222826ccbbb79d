/*
 * Holds an image as a packed BGR byte array, rows top-down at 3 bytes per pixel with no row
 * padding, and converts GDI+ images into it. Load can apply the EXIF orientation tag to the Image
 * before From copies its pixels. From copies 24- and 32-bit bitmaps row by row, blending partial
 * alpha over white, and redraws any other format onto a white 24bpp bitmap first. Crop and Resize
 * build new Pictures; Resize runs a horizontal then a vertical triangle-filter pass with
 * fixed-point weights from Coefficients, and Clip scales the sums back to bytes. Word and Line
 * carry recognized text with its box values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace KitOcrNpu
{
    /// <summary>BGR图像（行自上而下，每像素3字节）。</summary>
    public sealed class Picture
    {
        /// <summary>
        /// Fixed-point shift for resampling weights: a weight of 1.0 is stored as 2^22 = 4194304,
        /// and Clip shifts sums back down by the same amount.
        /// </summary>
        private const int Precision = 22;

        public readonly int Width;
        public readonly int Height;
        /// <summary>
        /// Length should be Width*Height*3, and pixel (x,y) starts at (y*Width+x)*3; the
        /// constructor does not check this.
        /// </summary>
        public readonly byte[] Bgr;

        public Picture(int width, int height, byte[] bgr)
        {
            Width = width;
            Height = height;
            Bgr = bgr;
        }

        /// <summary>载入图片。orient：是否按EXIF方向旋正。</summary>
        public static Picture Load(string path, bool orient)
        {
            // Pixels are copied into a managed array before the using block disposes the Image, so
            // the returned Picture holds no reference to it.
            using (Image image = Image.FromFile(path))
            {
                if (orient) Orient(image);
                return From(image);
            }
        }

        /// <summary>
        /// Rotates or flips the image in place by EXIF tag 274; values 1 and anything outside 2–8
        /// leave it unchanged, and only the first matching tag is handled.
        /// </summary>
        private static void Orient(Image image)
        {
            foreach (int id in image.PropertyIdList)
            {
                if (id != 274) continue;                                  // Orientation
                var prop = image.GetPropertyItem(id);
                // A missing or too-short value stops the search without rotating.
                if (prop.Value == null || prop.Value.Length < 2) break;
                switch (BitConverter.ToUInt16(prop.Value, 0))
                {
                    case 2: image.RotateFlip(RotateFlipType.RotateNoneFlipX); break;
                    case 3: image.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
                    case 4: image.RotateFlip(RotateFlipType.Rotate180FlipX); break;
                    case 5: image.RotateFlip(RotateFlipType.Rotate90FlipX); break;
                    case 6: image.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
                    case 7: image.RotateFlip(RotateFlipType.Rotate270FlipX); break;
                    case 8: image.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
                }
                break;
            }
        }

        public static Picture From(Image image)
        {
            int width = image.Width, height = image.Height;

            // Fast path for formats whose memory layout is already B,G,R(,X/A) per pixel; all
            // other formats go through the redraw below.
            if (image is Bitmap bitmap &&
                (image.PixelFormat == PixelFormat.Format24bppRgb ||
                 image.PixelFormat == PixelFormat.Format32bppRgb ||
                 image.PixelFormat == PixelFormat.Format32bppArgb))
            {
                PixelFormat format = image.PixelFormat;
                bool alpha = format == PixelFormat.Format32bppArgb;
                // Both 32-bit formats use 4-byte pixels; for 32bppRgb the fourth byte is ignored
                // because alpha is false, so a stays 255.
                bool argb = format != PixelFormat.Format24bppRgb;
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height),
                                                  ImageLockMode.ReadOnly, format);
                try
                {
                    byte[] output = new byte[width * height * 3];
                    // Sized by the absolute Stride because Stride can be negative for bottom-up
                    // bitmaps; Scan0 + y*Stride finds row y in either case.
                    byte[] rowBuffer = new byte[Math.Abs(data.Stride)];
                    for (int y = 0; y < height; y++)
                    {
                        Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride),
                                     rowBuffer, 0, rowBuffer.Length);
                        int o = y * width * 3;
                        if (!argb)
                        {
                            // 24bpp rows are already BGR, so only width*3 bytes are taken and the
                            // stride padding is dropped.
                            Buffer.BlockCopy(rowBuffer, 0, output, o, width * 3);
                            continue;
                        }
                        for (int x = 0; x < width; x++)
                        {
                            int i = x * 4;
                            int a = alpha ? rowBuffer[i + 3] : 255;
                            if (a == 255)
                            {
                                output[o] = rowBuffer[i];
                                output[o + 1] = rowBuffer[i + 1];
                                output[o + 2] = rowBuffer[i + 2];
                            }
                            else
                            {
                                // Blends the channel over white with rounding: (c*a + 255*(255-a)
                                // + 127)/255. For c=0, a=128: (0 + 32385 + 127)/255 = 127. a=0
                                // gives pure white.
                                for (int c = 0; c < 3; c++)
                                    output[o + c] = (byte)((rowBuffer[i + c] * a + 255 * (255 - a) + 127) / 255);
                            }
                            o += 3;
                        }
                    }
                    return new Picture(width, height, output);
                }
                finally { bitmap.UnlockBits(data); }
            }

            // Drawing onto a white-cleared 24bpp bitmap turns transparent areas white, matching
            // the alpha blend of the fast path.
            using (var normalized = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                using (var graphics = Graphics.FromImage(normalized))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImage(image, new Rectangle(0, 0, width, height),
                                       0, 0, width, height, GraphicsUnit.Pixel);
                }
                BitmapData data = normalized.LockBits(new Rectangle(0, 0, width, height),
                                                      ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    byte[] output = new byte[width * height * 3];
                    // Each row is copied straight into place, skipping the stride padding.
                    for (int y = 0; y < height; y++)
                        Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride),
                                     output, y * width * 3, width * 3);
                    return new Picture(width, height, output);
                }
                finally { normalized.UnlockBits(data); }
            }
        }

        /// <summary>
        /// Copies the half-open box [x0,x1) by [y0,y1); Crop(10,5,30,25) gives 20x20. Coordinates
        /// must lie inside the picture with x0&lt;=x1 and y0&lt;=y1, or the allocation or BlockCopy
        /// throws.
        /// </summary>
        public Picture Crop(int x0, int y0, int x1, int y1)
        {
            int width = x1 - x0, height = y1 - y0;
            var output = new byte[width * height * 3];
            for (int y = 0; y < height; y++)
                Buffer.BlockCopy(Bgr, ((y0 + y) * Width + x0) * 3, output, y * width * 3, width * 3);
            return new Picture(width, height, output);
        }

        /// <summary>一维三角核重采样系数：每个输出像素的起点、窗口宽；权重和为2^22。</summary>
        private static void Coefficients(int inSize, int outSize, out int[] bounds, out int[] weights, out int width)
        {
            // scale > 1 when shrinking; the kernel then widens to scale input pixels so every
            // input pixel contributes.
            double scale = (double)inSize / outSize;
            double support = Math.Max(scale, 1.0);      // 下采样时展开核，实现抗锯齿
            double radius = support;
            // Maximum taps per output. For 1000→250: scale 4, radius 4, width 9.
            width = (int)Math.Ceiling(radius) * 2 + 1;
            // Pairs (start, count) per output pixel.
            bounds = new int[outSize * 2];
            // One row of width weights per output, zero past count.
            weights = new int[outSize * width];
            var buffer = new double[width];
            for (int o = 0; o < outSize; o++)
            {
                double center = (o + 0.5) * scale;
                double inv = 1.0 / support;

                // For 1000→250, output 0 has center 2.0: start = (int)(-1.5) = -1, clamped to 0;
                // end = (int)6.5 = 6, so count 6.
                int start = (int)(center - radius + 0.5);
                if (start < 0) start = 0;
                int end = (int)(center + radius + 0.5);
                if (end > inSize) end = inSize;
                end -= start;

                double sum = 0;
                for (int k = 0; k < end; k++)
                {
                    // The +0.5 measures from input pixel centers. Continuing the example, k=0..5
                    // gives weights 0.625, 0.875, 0.875, 0.625, 0.375, 0.125, summing to 3.5.
                    double x = Math.Abs((k + start - center + 0.5) * inv);
                    double w = x < 1.0 ? 1.0 - x : 0.0;
                    buffer[k] = w;
                    sum += w;
                }
                for (int k = 0; k < width; k++)
                {
                    // Dividing by sum makes each row total about 2^22 after rounding, so flat
                    // areas keep their value; a zero sum yields all-zero weights.
                    double w = (k < end && sum != 0.0) ? buffer[k] / sum : 0.0;
                    weights[o * width + k] = (int)(w < 0 ? w * (1 << Precision) - 0.5
                                                         : w * (1 << Precision) + 0.5);
                }
                bounds[o * 2] = start;
                bounds[o * 2 + 1] = end;
            }
        }

        /// <summary>
        /// Expects a sum already offset by 2^21, so the shift rounds to nearest before clamping to
        /// 0–255.
        /// </summary>
        private static byte Clip(long v)
        {
            v >>= Precision;
            return v < 0 ? (byte)0 : (v > 255 ? (byte)255 : (byte)v);
        }

        /// <summary>三角核重采样。每个输出像素的权重和为2^22；先横后竖。</summary>
        public Picture Resize(int nw, int nh)
        {
            Picture src = this;

            // Each pass is skipped when that size is unchanged; if both are unchanged the result
            // is this same instance, not a copy.
            if (nw != Width)                                   // 横向
            {
                int[] xb, xw; int xsize;
                Coefficients(Width, nw, out xb, out xw, out xsize);
                var temp = new byte[nw * Height * 3];
                for (int y = 0; y < Height; y++)
                {
                    int row = y * Width * 3;
                    for (int ox = 0; ox < nw; ox++)
                    {
                        int start = xb[ox * 2], count = xb[ox * 2 + 1];
                        // Start at half a unit (2^21) so Clip's shift rounds instead of
                        // truncating.
                        long s0 = 1 << (Precision - 1), s1 = s0, s2 = s0;
                        for (int k = 0; k < count; k++)
                        {
                            int w = xw[ox * xsize + k];
                            // Horizontal taps step 3 bytes along row y, one per input pixel.
                            int p = row + (k + start) * 3;
                            s0 += (long)Bgr[p] * w;
                            s1 += (long)Bgr[p + 1] * w;
                            s2 += (long)Bgr[p + 2] * w;
                        }
                        int o = (y * nw + ox) * 3;
                        temp[o] = Clip(s0); temp[o + 1] = Clip(s1); temp[o + 2] = Clip(s2);
                    }
                }
                src = new Picture(nw, Height, temp);
            }

            // Here src.Width is always nw: either the horizontal pass produced it or nw already
            // equalled Width.
            if (nh != src.Height)                              // 纵向
            {
                int[] yb, yw; int ysize;
                Coefficients(src.Height, nh, out yb, out yw, out ysize);
                var temp = new byte[nw * nh * 3];
                for (int oy = 0; oy < nh; oy++)
                {
                    int start = yb[oy * 2], count = yb[oy * 2 + 1];
                    // Every byte is filtered on its own, since the byte one row below is the same
                    // channel at offset nw*3.
                    for (int x = 0; x < nw * 3; x++)
                    {
                        long s = 1 << (Precision - 1);
                        for (int k = 0; k < count; k++)
                            s += (long)src.Bgr[(k + start) * nw * 3 + x] * yw[oy * ysize + k];
                        temp[oy * nw * 3 + x] = Clip(s);
                    }
                }
                src = new Picture(nw, nh, temp);
            }

            return src;
        }
    }

    /// <summary>识别结果里的一个词。</summary>
    public sealed class Word
    {
        public string Text;
        public double X, Y, W, H;
    }

    public sealed class Line
    {
        /// <summary>
        /// Rebuilt on every read by joining word texts with single spaces; no words give an empty
        /// string.
        /// </summary>
        public string Text
        {
            get
            {
                var parts = new List<string>();
                foreach (Word w in Words) parts.Add(w.Text);
                return string.Join(" ", parts.ToArray());
            }
        }
        public List<Word> Words = new List<Word>();
    }
}
