/*
 * Copies character formatting from a source text's runs onto a target text, clipping each run to
 * the source window and shifting it to a target offset.
 */
using System;

namespace WelteTo
{
    public sealed partial class CdrHost
    {
        private void CopyRuns(dynamic source, int sourceStart, int length, dynamic target, int from, dynamic layer)
        {
            foreach (var run in source.EnumRanges())
            {
                // Clip the run to the window sourceStart..sourceStart + length; e.g. sourceStart
                // 10, length 5 and run 8..12 give 10..12.
                int start = Math.Max((int)run.Start, sourceStart);
                int end = Math.Min((int)run.End, sourceStart + length);
                if (end > start)
                {
                    // Shift into target positions: with from 100, source 10..12 maps to 100..102.
                    dynamic range = target.Range(from + start - sourceStart, from + end - sourceStart);
                    string font = (string)run.Font;
                    bool sameFont = (string)range.Font == font;
                    // When the fonts already match and KeepsFont is false, attributes are set one
                    // at a time, and each failure is ignored so the rest still apply.
                    if (sameFont && !KeepsFont(layer, run, font))
                    {
                        try { range.Size = run.Size; } catch (Exception) { }
                        try { range.Style = run.Style; } catch (Exception) { }
                        try { range.CharSpacing = run.CharSpacing; } catch (Exception) { }
                        try { range.Underline = run.Underline; } catch (Exception) { }
                        try { range.Strikethru = run.Strikethru; } catch (Exception) { }
                        try { range.BaselineShift = run.BaselineShift; } catch (Exception) { }
                        continue;
                    }
                    // Reached when the fonts differ or KeepsFont returns true.
                    range.CopyAttributes(run);
                }
            }
        }
    }
}
