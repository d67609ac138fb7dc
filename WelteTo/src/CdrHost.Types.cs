/*
 * Declares shared lookup tables and plain nested data holders for the CdrHost class; the holders
 * contain no logic, only fields set and read elsewhere.
 */
using System.Collections.Generic;

namespace WelteTo
{
    public sealed partial class CdrHost
    {
        /// <summary>
        /// Each row pairs a language code with a font character set as exactly two values. The
        /// first row uses no language and the default character set.
        /// </summary>
        private static readonly int[][] Tagging = new[]
        {
            new[] { NoLanguage, DefaultCharSet },
            new[] { 1028, 136 },
            new[] { 2052, 134 },
            new[] { 1041, 128 },
            new[] { 1042, 129 }
        };
        /// <summary>
        /// Static readonly fixes only the array reference, so these five elements can still be
        /// changed at run time.
        /// </summary>
        private static readonly int[] PathShapes = { 1, 2, 3, 4, 26 };

        /// <summary>
        /// Parts starts as an empty list rather than null, so items can be added straight after
        /// construction.
        /// </summary>
        private sealed class Leaf
        {
            /// <summary>
            /// Because the field is dynamic, member calls on it are resolved at run time, and
            /// mistakes show up as runtime binder errors rather than compile errors.
            /// </summary>
            public dynamic Shape;
            public double[] Box;
            public List<double[]> Parts = new List<double[]>();
        }

        /// <summary>
        /// Unlike Leaf.Parts, Items and Leaves start null and must be assigned before use.
        /// </summary>
        private sealed class Snapshot
        {
            public object Doc;
            public List<object> Items;
            public List<Leaf> Leaves;
            public double[] Frame;
            public string Signature;
            public string Token;
            public bool Overlay;
        }

        private sealed class Line
        {
            public double Left;
            public double Right;
            public double Y;
        }

        /// <summary>
        /// Lines starts null, and Shape and Story are dynamic.
        /// </summary>
        private sealed class Source
        {
            public dynamic Shape;
            public dynamic Story;
            public string Text;
            public List<Line> Lines;
            public double[] Box;
            public double Left;
            public double Baseline;
            public double LastBaseline;
            public double Height;
            public double Size;
            public double ScaleX;
            public double ScaleY;
            public int Index;
        }
    }
}
