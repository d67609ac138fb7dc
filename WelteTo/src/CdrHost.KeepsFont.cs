using System;
using System.Collections.Generic;

namespace WelteTo
{
    // CorelDRAW automation host
    public sealed partial class CdrHost
    {
        // caches per font whether a sample text created in that font keeps it after taking on a run's attributes
        readonly Dictionary<string, bool> keepsFont = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        bool KeepsFont(dynamic layer, dynamic run, string font)
        {
            bool keep;
            if (keepsFont.TryGetValue(font, out keep)) return keep;
            // Empty run text counts as keeping the font without caching, so a later run can still
            // probe it.
            string probe = (string)run.Text; if (string.IsNullOrEmpty(probe)) return true;
            probe = probe.Substring(0, Math.Min(4, probe.Length)); dynamic t = null;
            // Any failure counts as keeping the font, and that answer is cached too. Only the
            // first character's font is compared, with exact case.
            try { t = CreateText(layer, 0, 0, probe, font, 12f); t.Text.Story.CopyAttributes(run); keep = (string)t.Text.Story.Range(0, 1).Font == font; }
            catch (Exception) { keep = true; }
            finally { if (t != null) { try { t.Delete(); } catch (Exception) { } } }
            keepsFont[font] = keep; return keep;
        }
    }
}
