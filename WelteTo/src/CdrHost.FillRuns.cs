/*
 * Copies fill formatting run by run between text ranges, normalizes line breaks to carriage
 * returns, and finishes an edit by hiding shapes and selecting the created ones.
 */
using System;
using System.Collections.Generic;

namespace WelteTo
{
    public sealed partial class CdrHost
    {
        // ----- COM / document helpers ---------------------------------

        private static void FillRuns(dynamic source, int sourceStart, int length, dynamic target, int from)
        {
            foreach (dynamic run in source.EnumRanges())
            {
                int runStart = Math.Max((int)run.Start, sourceStart);
                // Clips each run to the window: a run 5..12 with sourceStart 8 and length 10 gives
                // 8..12, written to target from..from+4.
                int runEnd = Math.Min((int)run.End, sourceStart + length);
                if (runEnd <= runStart) continue;
                dynamic part = target.Range(from + runStart - sourceStart, from + runEnd - sourceStart);
                try
                {
                    // Type 0 maps to no fill, and a failure on one run is skipped so the loop
                    // continues.
                    if ((int)run.Fill.Type == 0) part.Fill.ApplyNoFill();
                    else part.Fill.CopyAssign(run.Fill);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// CRLF is replaced first so it yields one CR, not two, and null yields an empty string.
        /// </summary>
        private static string Plain(string s) => (s ?? "").Replace("\r\n", "\r").Replace('\n', '\r').Replace("\x03", "\r");

        private void Finish(dynamic doc, List<object> created, List<object> hidden)
        {
            foreach (dynamic sh in hidden) sh.Visible = false;
            doc.ClearSelection();
            for (int i = 0; i < created.Count; i++)
            {
                // The first object starts a new selection, and later ones extend it.
                if (i == 0) ((dynamic)created[i]).CreateSelection();
                else ((dynamic)created[i]).AddToSelection();
            }
            snapshots.Clear();
        }
    }
}
