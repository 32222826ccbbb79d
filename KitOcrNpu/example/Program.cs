using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using KitOcrNpu;
using Ort;

namespace KitOcrExample
{
    // Reads the words of a picture with the PP-OCRv4 models in a folder, or times the models.
    public static class Program
    {
        // Lines a recognition batch holds, one entry per Reader.Buckets width.
        private static readonly int[] Batches = { 8, 8, 4, 4, 2, 2, 1, 1 };

        public static int Main(string[] args)
        {
            var rest = new List<string>(args);
            bool orient = !rest.Remove("--no-orient");
            int bench = 0, at = rest.IndexOf("--bench");
            if (at >= 0 && at + 1 < rest.Count && int.TryParse(rest[at + 1], out bench) && bench > 0) rest.RemoveRange(at, 2);
            if (rest.Count != (bench > 0 ? 1 : 2))
            {
                Console.Error.WriteLine("usage: KitOcrExample MODELS PICTURE [--no-orient]\n       KitOcrExample MODELS --bench N");
                return 2;
            }
            Picture pic = null;
            try { if (bench == 0) pic = Picture.Load(rest[1], orient); }
            catch (Exception e) { Console.Error.WriteLine("cannot load " + rest[1] + ": " + e.Message); return 1; }
            using (Reader reader = Open(rest[0]))
            {
                if (bench > 0) { Console.WriteLine(reader.Bench(bench)); return 0; }
                Console.WriteLine("picture " + pic.Width + "x" + pic.Height);
                foreach (Line line in reader.ReadPicture(pic))
                {
                    Console.WriteLine(line.Text);
                    foreach (Word w in line.Words)
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0} at {1:0},{2:0} size {3:0}x{4:0}", w.Text, w.X, w.Y, w.W, w.H));
                }
            }
            return 0;
        }

        // The caller's part: one detection session, the recognition session for each bucket, the charset.
        // On the CPU the recognition model takes any width, so one session serves every bucket.
        public static Reader Open(string models)
        {
            var det = new Session(Path.Combine(models, "ch_PP-OCRv4_det_infer.onnx"));
            var rec = new Session(Path.Combine(models, "ch_PP-OCRv4_rec_infer.onnx"));
            // Class 0 is the blank, then one class a line of the keys, then the space; Reader reads one char a class.
            var keys = File.ReadAllLines(Path.Combine(models, "ppocr_keys_v1.txt"));
            string charset = string.Concat(keys.Select(k => k.Length == 1 ? k : "\uFFFD")) + " ";
            return new Reader(det, width => rec, Batches, false, charset, new IDisposable[] { det, rec });
        }
    }
}
