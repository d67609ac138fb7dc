using System;

namespace WelteTo {
    // A grey image of ink on paper: 0 is full ink, 255 is paper, row by row.
    public sealed class Mask {
        // Below this a pixel counts as ink, as in MatchCore's profiles.
        public const int Ink = 170;
        public readonly int Width, Height;
        public readonly byte[] Pixels;
        public Mask(int width, int height, byte[] pixels) {
            Width = width; Height = height; Pixels = pixels;
        }
        // {x, y, width, height} of the ink, or null when there is none.
        public int[] Tight() {
            int left = Width, top = Height, right = -1, bottom = -1;
            for (int row = 0; row < Height; row++)
                for (int col = 0; col < Width; col++)
                    if (Pixels[row * Width + col] < Ink) {
                        left = Math.Min(left, col); right = Math.Max(right, col);
                        top = Math.Min(top, row); bottom = Math.Max(bottom, row);
                    }
            return right < 0 ? null : new[] { left, top, right - left + 1, bottom - top + 1 };
        }
        // The rect {x, y, width, height} resampled to width × height: each output pixel is the
        // area-weighted mean of the source pixels it covers; outside the mask is paper.
        public Mask Normalize(int[] rect, int width, int height) {
            int[] firstX, firstY;
            double[][] across = Weights(rect[0], rect[2], width, out firstX), down = Weights(rect[1], rect[3], height, out firstY);
            var pixels = new byte[width * height];
            for (int row = 0; row < height; row++)
                for (int col = 0; col < width; col++) {
                    double sum = 0, total = 0;
                    for (int j = 0; j < down[row].Length; j++)
                        for (int i = 0; i < across[col].Length; i++) {
                            int x = firstX[col] + i, y = firstY[row] + j;
                            double weight = down[row][j] * across[col][i];
                            sum += weight * (x < 0 || y < 0 || x >= Width || y >= Height ? 255 : Pixels[y * Width + x]);
                            total += weight;
                        }
                    pixels[row * width + col] = (byte)Math.Round(total > 0 ? sum / total : 255);
                }
            return new Mask(width, height, pixels);
        }
        // Output cell i covers [start + i·step, start + (i + 1)·step); each source pixel weighs by
        // its overlap with that span; firsts[i] is the first of those source pixels.
        static double[][] Weights(int start, int length, int count, out int[] firsts) {
            double step = (double)length / count;
            var weights = new double[count][];
            firsts = new int[count];
            for (int i = 0; i < count; i++) {
                double a = start + i * step, b = a + step;
                int first = firsts[i] = (int)Math.Floor(a), last = Math.Max(first, (int)Math.Ceiling(b) - 1);
                weights[i] = new double[last - first + 1];
                for (int s = first; s <= last; s++) weights[i][s - first] = Math.Max(0, Math.Min(b, s + 1) - Math.Max(a, s));
            }
            return weights;
        }
        // The darkest pixel of each 3 × 3 neighbourhood.
        byte[] Spread() {
            var spread = new byte[Pixels.Length];
            for (int row = 0; row < Height; row++)
                for (int col = 0; col < Width; col++) {
                    byte darkest = 255;
                    for (int y = Math.Max(0, row - 1); y <= Math.Min(Height - 1, row + 1); y++)
                        for (int x = Math.Max(0, col - 1); x <= Math.Min(Width - 1, col + 1); x++)
                            darkest = Math.Min(darkest, Pixels[y * Width + x]);
                    spread[row * Width + col] = darkest;
                }
            return spread;
        }
        // Two masks of one size: the share of each one's ink that the other's ink, widened by a
        // pixel, covers, combined as an F-score. 1 when they are the same, 0 when one is blank.
        public static double Similarity(Mask a, Mask b) {
            if (a.Width != b.Width || a.Height != b.Height) throw new ArgumentException("比较的图像尺寸不同。");
            byte[] nearA = a.Spread(), nearB = b.Spread();
            double inkA = 0, inkB = 0, coveredA = 0, coveredB = 0;
            for (int i = 0; i < a.Pixels.Length; i++) {
                int x = 255 - a.Pixels[i], y = 255 - b.Pixels[i];
                inkA += x; inkB += y;
                coveredA += Math.Min(x, 255 - nearB[i]); coveredB += Math.Min(y, 255 - nearA[i]);
            }
            if (inkA <= 0 || inkB <= 0) return inkA == inkB ? 1 : 0;
            double precision = coveredA / inkA, recall = coveredB / inkB;
            return precision + recall <= 0 ? 0 : 2 * precision * recall / (precision + recall);
        }
    }
}
