/*
 * Turns four-byte-per-pixel cell images into greyscale ink masks, where 255 is paper and lower
 * values are ink, and then reshapes, compares and cuts those masks. InkMask builds the mask, and
 * IsolatedLine, Columnar, Compacted, Emboldened and Reflow each return a rearranged or thickened
 * copy. InkRuns and Merged find column runs, which Reflow and Forgiving place into target lanes,
 * while Overlap and Forgiving score how well two masks agree. Scalars, Variants, ScriptOf,
 * Segments and IsMixed work on the recognised text, and SegmentPieces and JoinedMask cut a crop
 * into one piece per script segment and set the pieces side by side. The only shared state is the
 * two static code-point tables used by Mapped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace WelteTo {
    public static class MatchCore {
        /// <summary>
        /// Rectangle covering the whole mask as x, y, width, height, the same layout SegmentPieces
        /// reads from bounds: index 2 is width and index 3 is height.
        /// </summary>
        public static int[] Whole(Mask m) { return new int[] { 0, 0, m.Width, m.Height }; }
        // Ink mask of a cell: each pixel's colour distance from the median colour
        // of the cell's border, one Otsu cut over those distances, then a soft
        // ramp between 60% and 140% (+1) of the cut.
        public static Mask InkMask(byte[] pixels, int stride, int x, int y,
                                   int right, int bottom) {
            // The stride is counted in pixels, since each offset below is multiplied by 4
            // afterwards; only the first three bytes of each pixel are read. The rectangle is
            // half-open, so right and bottom are excluded.
            int w = right - x, h = bottom - y;
            var edge = new[] { new List<int>(), new List<int>(), new List<int>() };
            Action<int, int> sample = (px, py) => {
                int o = (py * stride + px) * 4;
                for (int c = 0; c < 3; c++) edge[c].Add(pixels[o + c]);
            };
            // Border sampling visits the four corners twice, which only slightly weights them in
            // the median.
            for (int px = x; px < right; px++) { sample(px, y); sample(px, bottom - 1); }
            for (int py = y; py < bottom; py++) { sample(x, py); sample(right - 1, py); }
            // Median per channel; with an even sample count this takes the upper of the two middle
            // values.
            int[] bg = edge.Select(e => {
                var sorted = e.OrderBy(v => v).ToList();
                return sorted[sorted.Count / 2];
            }).ToArray();
            var grey = new byte[w * h];
            var hist = new int[256];
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++) {
                    int o = ((y + row) * stride + x + col) * 4;
                    double dr = pixels[o] - bg[0], dg = pixels[o + 1] - bg[1],
                           db = pixels[o + 2] - bg[2];
                    // The distance is scaled so that the largest possible RGB-cube distance (about
                    // 441.7, which is 255 times the square root of 3) maps to 255. A pixel equal
                    // to the border colour gets 0.
                    byte d = (byte)Math.Min(255, Math.Sqrt(dr * dr + dg * dg + db * db)
                                                 * 255 / 441.7);
                    grey[row * w + col] = d;
                    hist[d]++;
                }
            double total = w * h, weighted = 0;
            for (int t = 0; t < 256; t++) weighted += t * hist[t];
            double weights = 0, sum = 0, best = 0;
            int split = 0;
            // Otsu: for each threshold t, the class at or below t is weighed against the rest by
            // the unnormalised between-class variance. Thresholds where one class is empty are
            // skipped, and the first t with the largest variance wins.
            for (int t = 0; t < 256; t++) {
                weights += hist[t];
                if (weights == 0 || weights == total) continue;
                sum += t * hist[t];
                double mean = sum / weights,
                       mean2 = (weighted - sum) / (total - weights);
                double variance = weights * (total - weights) * (mean - mean2) * (mean - mean2);
                if (variance > best) { best = variance; split = t; }
            }
            // The floor of 24 keeps a cell of almost uniform colour from turning faint noise into
            // ink. A blank cell gives split 0, so cut becomes 24.
            double cut = Math.Max(split, 24);
            // Example with cut 24: lo 14.4 and hi 34.6. A distance of 14 becomes 255 (paper), 40
            // becomes 0 (full ink), and 24 gives v 0.475, which yields 133.
            double lo = cut * 0.6, hi = Math.Min(255, cut * 1.4 + 1);
            var pixels2 = grey.Select(d => {
                double v = (d - lo) / (hi - lo);
                return (byte)(255 * (1 - Math.Min(1, Math.Max(0, v))));
            }).ToArray();
            return new Mask(w, h, pixels2);
        }
        // Keeps only the inkiest band of rows; rows of any other band, separated
        // from it by a blank gap, become paper.
        public static Mask IsolatedLine(Mask mask) {
            int w = mask.Width, h = mask.Height;
            var profile = new int[h];
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                    if (mask.Pixels[row * w + col] < Mask.Ink) profile[row]++;
            // Example: with h 100 the gap is 5. Inked rows separated by five or more blank rows
            // fall into different blocks, while shorter blank stretches are bridged.
            int gap = Math.Max(2, h / 20);
            var blocks = new List<int[]>();
            int start = -1, end = -1, ink = 0;
            for (int i = 0; i < profile.Length; i++) {
                if (profile[i] == 0) continue;
                // A new block starts when at least gap blank rows lie between row i and the last
                // inked row, end. Each block is stored as first row, last row and ink pixel count.
                if (start < 0 || i - end > gap) {
                    if (start >= 0) blocks.Add(new[] { start, end, ink });
                    start = i;
                    ink = 0;
                }
                end = i;
                ink += profile[i];
            }
            if (start >= 0) blocks.Add(new[] { start, end, ink });
            // A single band, or none, is returned as the same instance, unchanged.
            if (blocks.Count < 2) return mask;
            var main = blocks[0];
            // The strictly greater comparison means the first block wins a tie in ink.
            foreach (var b in blocks) if (b[2] > main[2]) main = b;
            // If the inkiest band spans less than 30% of the height (integer division), it is not
            // trusted as the line and the mask is returned as is.
            if (main[1] - main[0] + 1 < h * 3 / 10) return mask;
            var kept = (byte[])mask.Pixels.Clone();
            for (int row = 0; row < h; row++)
                if (row < main[0] || row > main[1])
                    for (int col = 0; col < w; col++) kept[row * w + col] = 255;
            return new Mask(w, h, kept);
        }
        // Re-sets the glyphs of a vertical column side by side in one row: the
        // inkiest group of columns is taken as the lane, its row bands are merged
        // into glyph-sized pieces, and each piece is laid out left to right.
        public static Mask Columnar(Mask mask) {
            int w = mask.Width, h = mask.Height;
            var profile = new int[w];
            for (int col = 0; col < w; col++)
                for (int row = 0; row < h; row++)
                    if (mask.Pixels[row * w + col] < Mask.Ink) profile[col]++;
            var runs = new List<int[]>();
            int start = -1;
            // The loop runs to col == w so that a run touching the right edge is closed.
            for (int col = 0; col <= w; col++) {
                if (col < w && profile[col] > 0) {
                    if (start < 0) start = col;
                } else if (start >= 0) {
                    runs.Add(new[] { start, col - 1 });
                    start = -1;
                }
            }
            var groups = new List<int[]>();
            foreach (var run in runs) {
                var prev = groups.Count > 0 ? groups[groups.Count - 1] : null;
                // A run joins the previous group when the blank between them is under a quarter of
                // the wider of the two. Example: a group 20 wide and a run 8 wide with 4 blank
                // columns between them merge, because 4 is less than 5.
                if (prev != null && run[0] - prev[1] - 1 <
                        0.25 * Math.Max(run[1] - run[0] + 1, prev[1] - prev[0] + 1))
                    prev[1] = run[1];
                else groups.Add(new[] { run[0], run[1] });
            }
            if (groups.Count == 0) return mask;
            var lane = groups[0];
            int most = -1;
            // Since most starts at -1, the first group always takes the lane, and later groups
            // replace it only with strictly more ink.
            foreach (var g in groups) {
                int ink = 0;
                for (int col = g[0]; col <= g[1]; col++) ink += profile[col];
                if (ink > most) { most = ink; lane = g; }
            }
            int laneWidth = lane[1] - lane[0] + 1;
            var bands = new List<int[]>();
            start = -1;
            // Bands are row runs that have ink inside the lane columns only; ink in other column
            // groups is ignored here and is not copied to the result.
            for (int row = 0; row <= h; row++) {
                bool ink = false;
                if (row < h)
                    for (int col = lane[0]; col <= lane[1]; col++)
                        if (mask.Pixels[row * w + col] < Mask.Ink) { ink = true; break; }
                if (ink) {
                    if (start < 0) start = row;
                } else if (start >= 0) {
                    bands.Add(new[] { start, row - 1 });
                    start = -1;
                }
            }
            var glyphs = new List<int[]>();
            foreach (var band in bands) {
                var prev = glyphs.Count > 0 ? glyphs[glyphs.Count - 1] : null;
                // A band joins the current glyph while the glyph's top to the band's bottom stays
                // within 1.15 lane widths. Example: with a lane 20 wide, pieces merge up to 23
                // rows tall.
                if (prev != null && band[1] - prev[0] + 1 <= 1.15 * laneWidth)
                    prev[1] = band[1];
                else glyphs.Add(new[] { band[0], band[1] });
            }
            if (glyphs.Count == 0) return mask;
            int tallest = 0;
            foreach (var g in glyphs) tallest = Math.Max(tallest, g[1] - g[0] + 1);
            // Example: a lane 20 wide gives pad 3, so three glyphs make a mask 3 + 3 × 23 = 72
            // wide and tallest + 6 high.
            int pad = Math.Max(1, (int)(laneWidth * 0.15));
            int width = pad + glyphs.Count * (laneWidth + pad);
            int height = tallest + 2 * pad;
            var pixels = new byte[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = 255;
            int at = pad;
            foreach (var g in glyphs) {
                int glyphHeight = g[1] - g[0] + 1;
                // Each glyph is centred vertically within the tallest glyph's height, below the
                // top pad.
                int top = pad + (tallest - glyphHeight) / 2;
                for (int row = 0; row < glyphHeight; row++)
                    for (int col = 0; col < laneWidth; col++)
                        pixels[(top + row) * width + at + col] =
                            mask.Pixels[(g[0] + row) * w + lane[0] + col];
                at += laneWidth + pad;
            }
            return new Mask(width, height, pixels);
        }
        /// <summary>
        /// A column counts as inked when any pixel is below the fixed level 215, not Mask.Ink, so
        /// this test and the row profiles above can disagree on faint pixels.
        /// </summary>
        static bool InkColumn(Mask m, int x) {
            for (int row = 0; row < m.Height; row++)
                if (m.Pixels[row * m.Width + x] < 215) return true;
            return false;
        }
        // Solid mask of just the inked columns, left to right; null when fewer
        // than four columns hold ink.
        public static Mask Compacted(Mask mask) {
            var columns = new List<int>();
            for (int col = 0; col < mask.Width; col++)
                if (InkColumn(mask, col)) columns.Add(col);
            // Fewer than four inked columns are treated as too little to compare, so the caller
            // gets null rather than a tiny mask.
            if (columns.Count < 4) return null;
            var pixels = new byte[columns.Count * mask.Height];
            int at = 0;
            // Rows keep the full mask height; only blank columns are removed, and the remaining
            // ones keep their left-to-right order.
            for (int row = 0; row < mask.Height; row++)
                foreach (int col in columns)
                    pixels[at++] = mask.Pixels[row * mask.Width + col];
            return new Mask(columns.Count, mask.Height, pixels);
        }
        // Runs of adjacent inked columns, as [start, end) pairs.
        public static List<int[]> InkRuns(Mask mask) {
            var runs = new List<int[]>();
            int start = -1;
            // Scanning one past the last column closes a run that reaches the right edge. Each
            // pair's end is exclusive, so end minus start is the run's width.
            for (int c = 0; c <= mask.Width; c++) {
                bool ink = c < mask.Width && InkColumn(mask, c);
                if (ink && start < 0) start = c;
                else if (!ink && start >= 0) {
                    runs.Add(new[] { start, c });
                    start = -1;
                }
            }
            return runs;
        }
        // Merges runs across the shortest blanks until exactly count remain;
        // null when there are too few runs or too many to merge.
        public static List<int[]> Merged(List<int[]> runs, int count) {
            // At most max(1, count/8) extra runs may be merged away. Example: for count 10 one
            // extra run is allowed and 12 runs give null; for count 16 two are allowed.
            if (runs.Count < count || runs.Count - count > Math.Max(1, count / 8))
                return null;
            // Works on copies, so the caller's run arrays are not altered.
            var runs2 = runs.Select(r => new[] { r[0], r[1] }).ToList();
            while (runs2.Count > count) {
                int index = 0;
                // Index 0 is the starting candidate and i covers the later adjacent pairs, so
                // every blank between neighbours is compared. The first of equally narrow blanks
                // is merged.
                for (int i = 1; i < runs2.Count - 1; i++)
                    if (runs2[i + 1][0] - runs2[i][1] < runs2[index + 1][0] - runs2[index][1])
                        index = i;
                runs2[index] = new[] { runs2[index][0], runs2[index + 1][1] };
                runs2.RemoveAt(index + 1);
            }
            return runs2;
        }
        // Each run re-set into its target lane at its own measure, centred; the
        // rest of the cell stays paper.
        public static Mask Reflow(Mask mask, List<int[]> runs, int width, List<int[]> targets) {
            var cell = new byte[width * mask.Height];
            for (int i = 0; i < cell.Length; i++) cell[i] = 255;
            // Runs or targets beyond the shorter list are ignored.
            int n = Math.Min(runs.Count, targets.Count);
            for (int lane = 0; lane < n; lane++) {
                var run = runs[lane];
                var target = targets[lane];
                // The run is centred on its target. Example: target [40, 60] and run [10, 16] give
                // origin 50 - 3 = 47, so columns 10..15 land on 47..52.
                int origin = (target[0] + target[1]) / 2 - (run[1] - run[0]) / 2;
                for (int col = run[0]; col < run[1]; col++) {
                    int at = origin + col - run[0];
                    // Columns pushed outside the new width are dropped rather than wrapped.
                    if (at < 0 || at >= width) continue;
                    for (int row = 0; row < mask.Height; row++) {
                        byte ink = mask.Pixels[row * mask.Width + col];
                        // Where runs overlap, the darker value wins, so ink is never lightened by
                        // a later run.
                        if (ink < cell[row * width + at]) cell[row * width + at] = ink;
                    }
                }
            }
            return new Mask(width, mask.Height, cell);
        }
        // Overlap of a and b summed over the window of each run and its anchor,
        // leaving out the one window that fits worst.
        public static double? Forgiving(Mask a, Mask b, List<int[]> runs,
                                          List<int[]> onto, double scale) {
            // Fewer than five runs is too few for dropping one window to be meaningful, and runs
            // must pair one to one with anchors.
            if (runs.Count != onto.Count || runs.Count < 5) return null;
            var pairs = new List<long[]>();
            for (int i = 0; i < runs.Count; i++) {
                var run = runs[i];
                var anchor = onto[i];
                // Same centring as Reflow. The window spans the anchor and the placed run in
                // target coordinates, then is scaled into mask columns and widened by one column
                // on each side.
                int origin = (anchor[0] + anchor[1]) / 2 - (run[1] - run[0]) / 2;
                int left = Math.Max(0, (int)(Math.Min(anchor[0], origin) * scale) - 1);
                int right = Math.Min(a.Width,
                    (int)Math.Ceiling(Math.Max(anchor[1], origin + run[1] - run[0]) * scale) + 1);
                long shared = 0, occupied = 0;
                // b is indexed with the same columns and rows as a, so it must be at least as wide
                // and as tall as a.
                for (int row = 0; row < a.Height; row++)
                    for (int col = left; col < Math.Max(left, right); col++) {
                        int aa = 255 - a.Pixels[row * a.Width + col];
                        int bb = 255 - b.Pixels[row * b.Width + col];
                        shared += Math.Min(aa, bb);
                        occupied += Math.Max(aa, bb);   // same correction as Overlap
                    }
                pairs.Add(new[] { shared, occupied });
            }
            // A window with no ink on either side scores a perfect 1, so it can only be the worst
            // when every window is empty.
            Func<long[], double> fit = p => p[1] > 0
                ? (double)p[0] / p[1] : 1;
            int worst = 0;                               // the one column allowed to miss
            for (int i = 1; i < pairs.Count; i++) if (fit(pairs[i]) < fit(pairs[worst])) worst = i;
            long sumShared = 0, sumOccupied = 0;
            // The result pools the remaining windows, weighting each by its ink. Example: if the
            // fits are 0.8, 0.9, 0.3, 0.85 and 0.7, the 0.3 window is left out and the other four
            // are summed.
            for (int i = 0; i < pairs.Count; i++) if (i != worst) {
                sumShared += pairs[i][0]; sumOccupied += pairs[i][1];
            }
            if (sumOccupied <= 0) return null;
            return (double)sumShared / sumOccupied;
        }
        /// <summary>
        /// Code points that Mapped treats as interchangeable dots; the table below serves dashes in
        /// the same way.
        /// </summary>
        static readonly int[] Dots = { 0x00B7, 0x30FB, 0x2022, 0x2027, 0x2219, 0x22C5, 0xFF65 };
        static readonly int[] Dashes = { 0x002D, 0x2012, 0x2013, 0x2014, 0x2015, 0xFF0D };
        /// <summary>
        /// Yields Unicode scalar values. A valid surrogate pair becomes one value above 0xFFFF,
        /// while any other char, including an unpaired surrogate, is yielded as it stands.
        /// </summary>
        public static IEnumerable<int> Scalars(string text) {
            for (int i = 0; i < text.Length; i++) {
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length
                    && char.IsLowSurrogate(text[i + 1])) {
                    yield return char.ConvertToUtf32(text[i], text[i + 1]);
                    i++;
                } else yield return text[i];
            }
        }
        /// <summary>
        /// A positive dot or dash replaces every member of the matching table, and 0 leaves that
        /// class alone. The dot table is checked first.
        /// </summary>
        static string Mapped(string text, int dot, int dash) {
            var sb = new StringBuilder();
            foreach (int c in Scalars(text)) {
                int v = c;
                if (dot > 0 && Array.IndexOf(Dots, c) >= 0) v = dot;
                else if (dash > 0 && Array.IndexOf(Dashes, c) >= 0) v = dash;
                sb.Append(char.ConvertFromUtf32(v));
            }
            return sb.ToString();
        }
        // The text as read, its simplified form, and forms with dots and dashes
        // normalised.
        public static List<string> Variants(string text, Func<string, string> simplify) {
            // The list always starts with the text as read, and later entries keep insertion order
            // with duplicates dropped. Text with no dots or dashes therefore gains only its
            // simplified form.
            var variants = new List<string> { text };
            // A null simplifier, a null result or a result equal to the text adds nothing.
            string simple = simplify == null ? null : simplify(text);
            if (simple != null && simple != text) variants.Add(simple);
            foreach (var v in new[] { Mapped(text, 0x00B7, 0), Mapped(text, '\u2022', 0),
                                      Mapped(text, 0, 0x2014), Mapped(text, 0, '-'),
                                      Mapped(text, 0x00B7, 0x2014) })
                if (!variants.Contains(v)) variants.Add(v);
            return variants;
        }
        // Gaussian blur (sigma 0.6) of the ink, then a ramp that turns anything
        // above 15% ink toward full ink.
        public static Mask Emboldened(Mask m) {
            // With sigma 0.6 and radius 2, the five-tap kernel is normalised by its sum, so a
            // uniform area keeps its value.
            int width = m.Width, height = m.Height, radius = 2;
            double sigma = 0.6;
            var kernel = new double[2 * radius + 1];
            double kernelSum = 0;
            for (int i = -radius; i <= radius; i++) {
                kernel[i + radius] = Math.Exp(-(i * i) / (2.0 * sigma * sigma));
                kernelSum += kernel[i + radius];
            }
            var blur1 = new double[width * height];
            var blur2 = new double[width * height];
            // The blur works on ink amount (255 minus the pixel), so paper is 0 and clamped edges
            // add no ink.
            for (int i = 0; i < width * height; i++) blur1[i] = 255 - m.Pixels[i];
            // Horizontal pass into blur2, then a vertical pass back into blur1. The two passes
            // together are the separable two-dimensional blur.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) {
                    double sum = 0;
                    for (int k = -radius; k <= radius; k++) {
                        int nx = Math.Min(width - 1, Math.Max(0, x + k));
                        sum += blur1[y * width + nx] * kernel[k + radius];
                    }
                    blur2[y * width + x] = sum / kernelSum;
                }
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) {
                    double sum = 0;
                    for (int k = -radius; k <= radius; k++) {
                        int ny = Math.Min(height - 1, Math.Max(0, y + k));
                        sum += blur2[ny * width + x] * kernel[k + radius];
                    }
                    blur1[y * width + x] = sum / kernelSum;
                }
            var pixels = new byte[width * height];
            for (int i = 0; i < width * height; i++) {
                // Ink at or below 15% becomes paper, and 55% or more becomes full ink. Example:
                // 35% ink gives v 0.5, so 127.5, which rounds away from zero to 128.
                double v = Math.Min(1, Math.Max(0, (blur1[i] / 255.0 - 0.15) / 0.4));
                pixels[i] = (byte)Math.Round(255 * (1 - v), MidpointRounding.AwayFromZero);
            }
            return new Mask(width, height, pixels);
        }
        /// <summary>
        /// Weighted overlap of ink: the summed minimum over the summed maximum of each pixel's ink.
        /// Identical masks score 1, fully disjoint ink scores 0, and two blank masks score 0. b
        /// must have at least as many pixels as a.
        /// </summary>
        public static double Overlap(Mask a, Mask b) {
            long shared = 0, occupied = 0;
            for (int i = 0; i < a.Pixels.Length; i++) {
                int x = 255 - a.Pixels[i], y = 255 - b.Pixels[i];
                shared += Math.Min(x, y);
                occupied += Math.Max(x, y);
            }
            return occupied <= 0 ? 0 : (double)shared / occupied;
        }
        public enum Script { Han, Latin, Neutral }
        // Han here is the CJK Extension A and Unified Ideographs block range.
        public static bool IsHan(int v) {
            return v >= 0x3400 && v <= 0x9FFF;
        }
        /// <summary>
        /// Scalars above 0xFFFF count as letters or numbers without any category check; the rest
        /// are tested by their UTF-16 char category.
        /// </summary>
        public static bool LetterOrNumber(int v) {
            if (v > 0xFFFF) return true;
            var c = (char)v;
            var cat = char.GetUnicodeCategory(c);
            return char.IsLetter(c)
                || cat == UnicodeCategory.DecimalDigitNumber
                || cat == UnicodeCategory.LetterNumber
                || cat == UnicodeCategory.OtherNumber;
        }
        /// <summary>
        /// The Han class here covers more ranges than IsHan, so a Han segment can contain
        /// characters that IsMixed does not count. Latin covers printable ASCII without the space
        /// (0x21–0x7E, digits and punctuation included) plus 0xC0–0x24F; everything else is
        /// neutral.
        /// </summary>
        public static Script ScriptOf(int v) {
            if ((v >= 0x3400 && v <= 0x9FFF) || (v >= 0xF900 && v <= 0xFAFF)
                || (v >= 0x20000 && v <= 0x3FFFF) || (v >= 0x3040 && v <= 0x30FF)
                || (v >= 0xAC00 && v <= 0xD7AF) || (v >= 0x3001 && v <= 0x303F)
                || (v >= 0xFF01 && v <= 0xFFEF)) return Script.Han;
            if ((v >= 0x21 && v <= 0x7E) || (v >= 0xC0 && v <= 0x24F)) return Script.Latin;
            return Script.Neutral;
        }
        // Runs of one script; neutral characters between two runs of the same
        // script join that run, others are dropped.
        public sealed class Segment {
            /// <summary>
            /// Start and Length count UTF-16 units of the original text. Because joined neutrals
            /// are kept, Text is the exact slice of the original text at that position.
            /// </summary>
            public Script Script; public int Start, Length; public string Text;
        }
        /// <summary>
        /// Example: "ab cd" gives one Latin segment with Start 0 and Length 5, while "abc 中文" gives
        /// Latin "abc" (0, 3) and Han "中文" (4, 2), and the space is dropped.
        /// </summary>
        public static List<Segment> Segments(string text) {
            var segments = new List<Segment>();
            int position = 0; var neutral = new StringBuilder();
            Segment current = null; int end = 0; StringBuilder cur = null;
            foreach (int v in Scalars(text)) {
                var s = ScriptOf(v);
                int units = v > 0xFFFF ? 2 : 1;
                if (s == Script.Neutral) {
                    // Neutrals are buffered only after a segment has begun, so leading neutrals
                    // are never kept. The buffer is committed only if the same script resumes.
                    if (current != null) neutral.Append(char.ConvertFromUtf32(v));
                    position += units; continue;
                }
                if (current != null && current.Script == s) {
                    cur.Append(neutral).Append(char.ConvertFromUtf32(v));
                    end = position + units; neutral.Clear(); position += units; continue;
                }
                // A change of script closes the current segment at end, the last non-neutral unit,
                // so trailing neutrals stay outside it.
                if (current != null) {
                    current.Length = end - current.Start; current.Text = cur.ToString();
                    segments.Add(current);
                }
                current = new Segment { Script = s, Start = position };
                end = position + units;
                cur = new StringBuilder(char.ConvertFromUtf32(v));
                neutral.Clear(); position += units;
            }
            if (current != null) {
                current.Length = end - current.Start; current.Text = cur.ToString();
                segments.Add(current);
            }
            return segments;
        }
        // Mixed when there are at least two Han characters and at least three
        // Latin letters or digits.
        public static bool IsMixed(List<Segment> segs) {
            // Only IsHan characters in Han segments and letters or digits in Latin segments are
            // counted, so punctuation in either script does not help reach the thresholds.
            int han = segs.Where(s => s.Script == Script.Han)
                          .Sum(s => Scalars(s.Text).Count(IsHan));
            int letters = segs.Where(s => s.Script == Script.Latin)
                              .Sum(s => Scalars(s.Text).Count(LetterOrNumber));
            return han >= 2 && letters >= 3;
        }
        public sealed class Piece {
            public Segment Segment;
            /// <summary>
            /// Left is inclusive and Right is exclusive, as JoinedMask copies columns from Left up
            /// to Right.
            /// </summary>
            public int Left, Right;       // crop columns
        }
        public sealed class Cut {
            public int[] Bounds;
            public List<Piece> Pieces;
        }
        /// <summary>
        /// Spans hold a character index in UTF-16 units, then the left and right of that character
        /// in a coordinate system of their own. Located maps a character index to its left and
        /// right in crop columns. Returns null when the crop has no ink, there are no spans, or the
        /// span coordinates are degenerate.
        /// </summary>
        public static Cut SegmentPieces(Mask crop, List<Segment> segs,
                                          List<double[]> spans,
                                          Dictionary<int, int[]> located) {
            var bounds = crop.Tight();
            if (bounds == null || spans.Count == 0) return null;
            double lo = spans.Min(s => s[1]), hi = spans.Max(s => s[2]);
            if (hi <= lo) return null;
            // Maps the full span range onto the ink's width. Example: bounds [10, 5, 100, 30] with
            // lo 0 and hi 50 give scale 2, so x 25 maps to column 60.
            double scale = bounds[2] / (hi - lo);
            Func<double, int> map = x => (int)(bounds[0] + (x - lo) * scale);
            int top = bounds[1], bottom = bounds[1] + bounds[3];
            var blank = new bool[crop.Width];
            // A column is blank when it has no ink within the tight rows, so specks above or below
            // the ink box do not block a cut.
            for (int c = 0; c < crop.Width; c++) {
                bool hit = false;
                for (int r = top; r < bottom && !hit; r++)
                    if (crop.Pixels[r * crop.Width + c] < Mask.Ink) hit = true;
                blank[c] = !hit;
            }
            int window = Math.Max(2, bounds[3]);
            // The widest blank gap near an estimate — widest first, nearest second,
            // a tie falling to the leftmost one.
            Func<int, int> blankNear = estimate => {
                int widest = -1, near = 0, at = 0;
                for (int c = Math.Max(0, estimate - window);
                     c <= Math.Min(crop.Width - 1, estimate + window); ) {
                    if (!blank[c]) { c++; continue; }
                    int b = c;
                    while (b + 1 < crop.Width && blank[b + 1]) b++;
                    int a = c;
                    while (a > 0 && blank[a - 1]) a--;
                    int mid = (a + b) / 2, gap = b - a + 1;
                    int distance = Math.Abs(mid - estimate);
                    // Example: for estimate 50, gaps [40, 44] and [53, 53] give the wider [40,
                    // 44], and the cut falls at its middle, 42.
                    if (widest < 0 || gap > widest || (gap == widest && distance < near)) {
                        widest = gap; near = distance; at = mid;
                    }
                    c = b + 1;
                }
                // With no blank column in the window, the estimate itself, clamped to 0..crop
                // width, is used.
                return widest < 0
                    ? Math.Max(0, Math.Min(crop.Width, estimate)) : at;
            };
            // The blank gap nearest an estimate — nearest first, widest second.
            Func<int, int> blankInside = estimate => {
                // The window is narrower than in blankNear (30% of the ink height, at least 2), so
                // the cut stays close to the located characters.
                int window2 = Math.Max(2, (int)(bounds[3] * 0.3));
                int widest = -1, near = 0, at = 0;
                for (int c = Math.Max(0, estimate - window2);
                     c <= Math.Min(crop.Width - 1, estimate + window2); ) {
                    if (!blank[c]) { c++; continue; }
                    int b = c;
                    while (b + 1 < crop.Width && blank[b + 1]) b++;
                    int a = c;
                    while (a > 0 && blank[a - 1]) a--;
                    // Distance is 0 when the estimate lies inside the gap. Example: for estimate
                    // 50, gap [40, 44] is 6 away and [53, 53] is 3 away, so the cut falls at 53.
                    int distance = estimate < a ? a - estimate
                                 : estimate > b ? estimate - b : 0;
                    int gap = b - a + 1;
                    if (widest < 0 || distance < near || (distance == near && gap > widest)) {
                        near = distance; widest = gap; at = (a + b) / 2;
                    }
                    c = b + 1;
                }
                return widest < 0
                    ? Math.Max(0, Math.Min(crop.Width, estimate)) : at;
            };
            if (located != null) {
                var perSegment = segs.Select(s => Enumerable.Range(s.Start, s.Length)
                    .Where(located.ContainsKey).Select(i => located[i]).ToList()).ToList();
                // The located path is used only when every segment has at least one located
                // character; otherwise the span estimates below are used.
                if (perSegment.All(b => b.Count > 0)) {
                    var edges = new List<int> { 0 };
                    for (int i = 1; i < perSegment.Count; i++) {
                        int mid = (perSegment[i - 1].Max(b => b[1]) +
                                   perSegment[i].Min(b => b[0])) / 2;
                        // The cut goes at the blank nearest the middle between the previous
                        // segment's rightmost and the next segment's leftmost character. The
                        // maximum with the previous edge keeps edges non-decreasing.
                        edges.Add(Math.Max(edges[i - 1], blankInside(mid)));
                    }
                    edges.Add(crop.Width);
                    var measured = new List<Piece>();
                    // The first and last edges are 0 and the crop width, so the pieces cover the
                    // whole crop, and any piece narrower than two columns is dropped along with
                    // its segment.
                    for (int i = 0; i < segs.Count; i++)
                        if (edges[i + 1] - edges[i] >= 2)
                            measured.Add(new Piece { Segment = segs[i],
                                Left = edges[i], Right = edges[i + 1] });
                    return new Cut { Bounds = bounds, Pieces = measured };
                }
            }
            var glyphs = new List<Tuple<Segment, int, int>>();
            foreach (var s in segs) {
                // Segments with no span are skipped here, so the piece count can be lower than the
                // segment count.
                var inside = spans.Where(p => p[0] >= s.Start && p[0] < s.Start + s.Length).ToList();
                if (inside.Count != 0)
                    glyphs.Add(Tuple.Create(s, map(inside.Min(p => p[1])),
                                                map(inside.Max(p => p[2]))));
            }
            // This path needs at least two segments with spans to make a cut. The located path
            // above has no such minimum.
            if (glyphs.Count < 2) return null;
            var edges2 = new List<int> { 0 };
            for (int i = 1; i < glyphs.Count; i++)
                edges2.Add(Math.Max(edges2[i - 1], blankNear((glyphs[i - 1].Item3 + glyphs[i].Item2) / 2)));
            edges2.Add(crop.Width);
            var pieces = new List<Piece>();
            for (int i = 0; i < glyphs.Count; i++) {
                if (edges2[i + 1] - edges2[i] >= 2)
                    pieces.Add(new Piece { Segment = glyphs[i].Item1,
                                            Left = edges2[i], Right = edges2[i + 1] });
            }
            return new Cut { Bounds = bounds, Pieces = pieces };
        }
        // The pieces side by side, separated by half the ink height (at least 4).
        public static Mask JoinedMask(Mask crop, int[] bounds, List<Piece> pieces) {
            // Example: pieces 30 and 20 wide with an ink height of 20 give gap 10 and width 60,
            // and the second piece starts at column 40.
            int gap = Math.Max(4, bounds[3] / 2);
            int width = pieces.Sum(p => p.Right - p.Left) + gap * (pieces.Count - 1);
            int at = 0; var pixels = new byte[width * crop.Height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = 255;
            foreach (var p in pieces) {
                // Every row of the crop is copied, not just the tight ink rows, so the joined mask
                // keeps the crop's height.
                for (int row = 0; row < crop.Height; row++)
                    for (int col = p.Left; col < p.Right; col++)
                        pixels[row * width + at + col - p.Left] =
                            crop.Pixels[row * crop.Width + col];
                at += p.Right - p.Left + gap;
            }
            return new Mask(width, crop.Height, pixels);
        }
    }
}
