/*
 * Checks Mask, an 8-bit image in which 0 is ink and 255 is paper: finding the tight ink rectangle,
 * resampling a rectangle by area, and scoring two masks of equal size.
 */
using System;
using Xunit;

namespace WelteTo.Tests
{
    public class MaskTests
    {
        /// <summary>
        /// Pixels inside [left, right) × [top, bottom) are 0 and all others 255; equal left and
        /// right give a blank mask.
        /// </summary>
        static Mask Block(int width, int height, int left, int top, int right, int bottom)
        {
            var pixels = new byte[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = (byte)(x >= left && x < right && y >= top && y < bottom ? 0 : 255);
            return new Mask(width, height, pixels);
        }

        [Fact]
        public void TightFindsTheInkAndNothingOnBlankPaper()
        {
            var mask = Block(20, 10, 3, 2, 8, 9);
            mask.Pixels[0] = 200;
            // A pixel of 200 is not counted as ink. The result is x, y, width, height: right 8 −
            // left 3 = 5 and bottom 9 − top 2 = 7.
            Assert.Equal(new[] { 3, 2, 5, 7 }, mask.Tight());
            Assert.Null(Block(5, 5, 0, 0, 0, 0).Tight());
        }

        [Fact]
        public void NormalizeResamplesTheRectByArea()
        {
            var mask = Block(20, 10, 4, 0, 8, 10);
            var down = mask.Normalize(new[] { 4, 0, 4, 10 }, 2, 5);
            Assert.All(down.Pixels, p => Assert.Equal(0, p));
            // Columns 2 to 5 are half paper and half ink, so their area average is about 127.5.
            var half = mask.Normalize(new[] { 2, 0, 4, 10 }, 1, 1);
            Assert.InRange(half.Pixels[0], 126, 129);
            // Scaling 2 × 1 up to 4 × 2 repeats each source pixel over a 2 × 2 block.
            var up = Block(2, 1, 0, 0, 1, 1).Normalize(new[] { 0, 0, 2, 1 }, 4, 2);
            Assert.Equal(new byte[] { 0, 0, 255, 255, 0, 0, 255, 255 }, up.Pixels);
        }

        [Fact]
        public void SimilarityIsOneForTheSameInkAndFallsWithDifference()
        {
            var a = Block(30, 10, 5, 2, 15, 8);
            Assert.Equal(1, Mask.Similarity(a, Block(30, 10, 5, 2, 15, 8)), 6);
            // A one-column shift of a 10-wide block still scores at least 0.95. Disjoint ink
            // scores 0, a blank mask scores 0, and masks of different size throw.
            double shifted = Mask.Similarity(a, Block(30, 10, 6, 2, 16, 8));
            double apart = Mask.Similarity(a, Block(30, 10, 20, 2, 30, 8));
            Assert.InRange(shifted, 0.95, 1);
            Assert.Equal(0, apart, 6);
            Assert.Equal(0, Mask.Similarity(a, Block(30, 10, 0, 0, 0, 0)));
            Assert.Throws<ArgumentException>(() => Mask.Similarity(a, Block(31, 10, 5, 2, 15, 8)));
        }
    }
}
