/*
 * Tests the OCR reader against the real models, which the OcrModels class fixture loads once and
 * shares across every test in ReaderTests before disposing them. Draw renders black text on white
 * in the same font that TextWidth measures with, so where a word should start and end can be
 * worked out from measured widths. The tests cover Exif orientation on load, top-down line order,
 * splitting words at a space, squeezing very wide lines into the widest recognizer bucket, how
 * Rows groups boxes, and the shape of Bench's JSON.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using KitOcrNpu;
using Xunit;

namespace Net48.Tests.Ocr;

// The real PP-OCRv4 models, from the folder where .ci/run puts them (KitOcrNpu/fetch-models.sh),
// opened as the example program opens them.
public sealed class OcrModels : IDisposable
{
    public readonly Reader Reader;

    public OcrModels()
    {
        Reader = KitOcrExample.Program.Open(Path.Combine(Checkout.Root, ".cache", "ocr-models"));
    }

    public void Dispose() => Reader.Dispose();
}

public class ReaderTests(OcrModels models) : IClassFixture<OcrModels>
{
    /// <summary>
    /// Draw and TextWidth share this one font, so measured widths match what was drawn.
    /// </summary>
    private static readonly Font Font = new(FontFamily.GenericSansSerif, 20);

    // Black text on white, one string at each (x, y).
    private static Bitmap Draw(int width, int height, params (string Text, float X, float Y)[] texts)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.White);
        foreach (var t in texts) g.DrawString(t.Text, Font, Brushes.Black, t.X, t.Y);
        return bitmap;
    }

    private static float TextWidth(string text)
    {
        // The 1x1 bitmap exists only to supply a Graphics object for measuring.
        using var bitmap = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bitmap);
        return g.MeasureString(text, Font).Width;
    }

    [Fact]
    public void Load_turns_the_picture_by_its_exif_orientation_only_when_asked()
    {
        // 48x24 with a black square at the top left, saved as JPEG with an Exif APP1 segment
        // (little-endian, one entry: Orientation = 6, turn 90° clockwise) right after SOI.
        using var bitmap = new Bitmap(48, 24, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            g.FillRectangle(Brushes.Black, 0, 0, 12, 12);
        }
        using var jpeg = new MemoryStream();
        bitmap.Save(jpeg, ImageFormat.Jpeg);
        byte[] exif =
        [
            0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
            (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0,
            1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0,
        ];
        var bytes = jpeg.ToArray();
        var path = Path.Combine(Path.GetTempPath(), $"ocr-orient-{Guid.NewGuid():N}.jpg");
        // The saved JPEG's first two bytes stay in front, the segment goes next, and the rest
        // follows unchanged.
        File.WriteAllBytes(path, [.. bytes.Take(2), .. exif, .. bytes.Skip(2)]);
        try
        {
            var stored = Picture.Load(path, false);
            Assert.Equal((48, 24), (stored.Width, stored.Height));
            // The byte for pixel (x, y) is at (y * width + x) * 3; pixel (5, 5) lies inside the
            // black square, so a value below 64 means dark.
            Assert.True(stored.Bgr[(5 * 48 + 5) * 3] < 64);

            var upright = Picture.Load(path, true);
            Assert.Equal((24, 48), (upright.Width, upright.Height));
            // Turning clockwise maps (x, y) to (23 - y, x) in the 24-pixel-wide result, so the
            // square spans x 12..23 and y 0..11: pixel (18, 5) is dark and (5, 5) is white.
            Assert.True(upright.Bgr[(5 * 24 + 18) * 3] < 64);
            Assert.True(upright.Bgr[(5 * 24 + 5) * 3] > 192);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ReadPicture_gives_the_rows_top_down_with_their_words_and_boxes()
    {
        // The second line is drawn first but lower down, so the output must be ordered by position
        // and not by drawing order.
        using var bitmap = Draw(400, 160, ("second line", 30, 95), ("first words", 150, 20));
        var lines = models.Reader.ReadPicture(Picture.From(bitmap));

        Assert.Equal(["first words", "second line"], lines.Select(l => l.Text));
        var first = lines[0].Words[0];
        Assert.InRange(first.X, 140, 165);
        Assert.InRange(first.Y, 0, 30);
        Assert.InRange(first.Y + first.H, 45, 80);
        Assert.InRange(lines[1].Words[0].Y, 75, 105);
    }

    [Fact]
    public void A_space_in_a_box_splits_the_words_where_the_space_stands()
    {
        using var bitmap = Draw(360, 80, ("hello world", 20, 20));
        var line = Assert.Single(models.Reader.ReadPicture(Picture.From(bitmap)));

        // One detected box shows that the two words come from the space read inside it, not from
        // two boxes.
        Assert.Equal(1, models.Reader.BoxCount);
        Assert.Equal(["hello", "world"], line.Words.Select(w => w.Text));
        // "hello" ends, and "world" begins after the gap, where the drawn text says.
        float hello = 20 + TextWidth("hello");
        Assert.InRange(line.Words[0].X, 15, 35);
        Assert.InRange(line.Words[0].X + line.Words[0].W, hello - 15, hello + 5);
        Assert.InRange(line.Words[1].X, hello, hello + 30);
        // Both words come from the same box, so they share its top.
        Assert.Equal(line.Words[0].Y, line.Words[1].Y);
    }

    [Fact]
    public void A_line_wider_than_the_widest_bucket_is_squeezed_into_it_and_read()
    {
        const string text = "a long line of text runs across the detection tiles and past the widest bucket of the recognizer, which squeezes it to fit";
        int width = (int)TextWidth(text) + 40;
        using var bitmap = Draw(width, 80, (text, 20, 20));

        var line = Assert.Single(models.Reader.ReadPicture(Picture.From(bitmap)));
        // Scaling the drawn width to a height of 48 gives more than MaxWidth, which shows this
        // line went through the squeeze.
        Assert.True(48.0 * (width - 40) / line.Words[0].H > Reader.MaxWidth);
        Assert.Equal(text, line.Text);
        Assert.Equal(Reader.MaxWidth, Reader.BucketFor(5000));
        // 129 picks 256, the next bucket up, and anything past the widest bucket is clamped to
        // MaxWidth.
        Assert.Equal(256, Reader.BucketFor(129));
    }

    [Fact]
    public void Rows_group_boxes_by_centre_top_down_and_order_each_left_to_right()
    {
        // Boxes are x1, y1, x2, y2; a box's centre is (y1 + y2) / 2, so left and right centre on
        // 22 and 20, low and lowRight on 60 and 58.
        int[] right = [200, 10, 260, 30], left = [10, 12, 80, 34], low = [10, 50, 80, 70], lowRight = [120, 48, 180, 68];
        int[] below = [300, 32, 360, 52];   // its centre (42) lies under the first row's extent (10..34)

        // The boxes are given out of order, so the test shows that Rows sorts them itself.
        var rows = Reader.Rows([lowRight, right, below, low, left]);

        Assert.Equal(3, rows.Count);
        Assert.Equal([left, right], rows[0]);
        Assert.Equal([below], rows[1]);
        // low's and lowRight's centres fall outside below's 32..52, so they start a third row.
        Assert.Equal([low, lowRight], rows[2]);
    }

    [Fact]
    public void Bench_times_detection_and_each_bucket_in_json()
    {
        var json = models.Reader.Bench(1);

        // det comes first, then one rec object per bucket; the repeated group records each
        // bucket's number and line count.
        var match = Regex.Match(json, @"^\{""det"":[0-9.]+(,""rec(\d+)"":\{""lines"":(\d+),""ms"":[0-9.]+\})+\}$");
        Assert.True(match.Success, json);
        // The captured bucket numbers must match Reader.Buckets in the same order.
        Assert.Equal(Reader.Buckets.Select(b => b.ToString()), match.Groups[2].Captures.Cast<Capture>().Select(c => c.Value));
        Assert.All(match.Groups[3].Captures.Cast<Capture>(), c => Assert.True(int.Parse(c.Value) >= 1));
    }
}
