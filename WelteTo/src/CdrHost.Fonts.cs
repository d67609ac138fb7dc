/*
 * Reads shape bounds and the host's font list, formats coordinates the same way in every culture,
 * and caches the enumerated font faces for later lookup by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WelteTo
{
    public sealed partial class CdrHost
    {
        private static double[] Box(dynamic shape)
        {
            dynamic r = shape.BoundingBox;
            double l = r.Left, b = r.Bottom, w = r.Width, h = r.Height;
            // Returns left, top, right, bottom, with top computed as Bottom plus Height; Left 10,
            // Bottom 20, Width 5, Height 8 gives 10, 28, 15, 20.
            return new double[] { l, b + h, l + w, b };
        }

        // 坐标：小数点恒为 '.'，与区域无关
        private static string FormatNumber(double v)
        {
            // Rounds to three decimal places first, so 1.23456 prints as 1.235.
            return Math.Round(v, 3).ToString(CultureInfo.InvariantCulture);
        }

        // ---------- font ----------
        private object Fonts()
        {
            dynamic app = App();
            var names = new List<string>();
            foreach (dynamic f in (System.Collections.IEnumerable)app.FontList)
            {
                names.Add((string)f);
            }
            List<CdrFace> enumerated = CdrFonts.Enumerate(names);
            // Replaces the face cache, keyed by exact name; a duplicate name would make
            // ToDictionary throw.
            faces = enumerated.ToDictionary(f => f.Name, f => f, StringComparer.Ordinal);
            return enumerated
                .Select(f => (object)new Dictionary<string, object>
                {
                    { "name", f.Name }, { "family", f.Family }, { "style", f.Style }
                })
                .ToArray();
        }

    }
}
