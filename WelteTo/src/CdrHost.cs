/*
 * Wraps a dynamic automation object and adds native memory queries, paragraph-text placement and a
 * median helper. PixelBudget turns free memory into a pixel count. CreateParagraph makes a new
 * paragraph frame for each Tagging entry until the frame's first character reports the requested
 * font. Median takes a middle value from a sorted copy of its input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace WelteTo
{
    public sealed partial class CdrHost
    {
        private const int Points = 14, CurveShape = 3, TextShape = 6, GroupShape = 7,
                          BitmapShape = 5, UniformFill = 1, PNG = 802, RGBImage = 4,
                          NoLanguage = 0, DefaultCharSet = 1;
        private readonly string hostExecutable;
        private readonly int major, parent;
        private dynamic app;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

        // MEMORYSTATUSEX, as GlobalMemoryStatusEx fills it.
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatus
        {
            public uint Length, MemoryLoad;
            public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
        }

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

        private static double PixelBudget()
        {
            // GlobalMemoryStatusEx needs Length set to the structure's size before the call. If
            // the call fails, the method returns the fixed value 1.6e7.
            MemoryStatus status = new MemoryStatus
            {
                Length = (uint)Marshal.SizeOf(typeof(MemoryStatus))
            };
            if (!GlobalMemoryStatusEx(ref status))
                return 1.6e+7;
            double available = Math.Min(status.AvailPhys, status.AvailPageFile);
            // Takes a quarter of the smaller free figure, divides it by 60, and clamps the result
            // to 8e6 through 4e7. For example, 4.8e9 bytes gives 2e7.
            return Math.Max(8e+6, Math.Min(4e+7, available / 4.0 / 60.0));
        }

        private const int ArtisticText = 0, ParagraphText = 1, PointLineSpacing = 1,
                          LeftAlign = 1, RightAlign = 2, CenterAlign = 3;

        private static object CreateParagraph(dynamic layer, double left, double top,
                                              double right, double bottom, string text,
                                              string family, float size)
        {
            dynamic frame = null;
            foreach (int[] tag in Tagging)
            {
                // Deletes the previous attempt so rejected frames do not pile up on the layer.
                if (frame != null)
                {
                    try { frame.Delete(); } catch { }
                }
                frame = layer.CreateParagraphTextWide(left, top, right, bottom, text, tag[0],
                                                      tag[1], family, size);
                string got;
                // If the font cannot be read, the current frame is accepted. If no entry matches,
                // the last attempt is returned, or null when Tagging is empty.
                try { got = (string)frame.Text.Story.Range(0, 1).Font; } catch { return frame; }
                if (string.Equals(got, family, StringComparison.OrdinalIgnoreCase))
                    return frame;
            }
            return frame;
        }

        private static double Median(IEnumerable<double> values)
        {
            List<double> ordered = values.OrderBy(delegate (double x) { return x; }).ToList();
            // An odd count gives the middle value. An even count gives the upper of the two middle
            // values, so {1,2,3,4} yields 3. Empty input yields NaN.
            return ordered.Count == 0 ? double.NaN : ordered[ordered.Count / 2];
        }
    }
}
