/*
 * Merges a multi-selection of text frames into one new text object and hides nothing of the
 * originals until it succeeds. Each frame is validated, then frames are grouped into rows by
 * baseline proximity and their text is concatenated top to bottom and left to right, with inferred
 * separators. Inside one command group, the merged text is created on a new layer, its formatting
 * is copied run by run, its line spacing is fitted to the original vertical span, and it is
 * aligned to the first frame. On failure the originals are made visible again and the layer is
 * deleted.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace WelteTo {
    public sealed partial class CdrHost {
        private object MergeText(dynamic doc) {
            dynamic app = App();
            List<object> selection = SelectedText(doc, "请用选择工具选中至少两个可编辑文本框。");
            if (selection.Count < 2 || selection.Count > 200) throw new Exception("每次请选择 2–200 个可编辑文本框。");
            var records = new List<Source>();
            var chars = 0;
            for (var i = 0; i < selection.Count; i++) {
                // Upright yields the frame's scale, where index 0 is X and index 1 is Y.
                dynamic s = selection[i]; double[] scale = Upright(s, "合并");
                dynamic story = s.Text.Story; string text = Plain((string)story.Text);
                if (string.IsNullOrEmpty(text.Trim())) throw new Exception("选区含空文本框，请取消选择空框后再合并。");
                // The limit is cumulative across all frames, not per frame.
                chars += text.Length; if (chars > 50000) throw new Exception("合并文字过多，请分段处理，每次最多 50000 字符。");
                List<Line> lines = Baselines(story);
                if (lines.Count == 0) throw new Exception("无法读取文字的行位置，请检查文本框。");
                double[] box = Box(s);
                // Height comes from box[1] minus box[3] and is floored at 1, so the row tolerance
                // never collapses to zero. Size is the first character's size.
                records.Add(new Source { Shape = s, Story = story, Text = text, Lines = lines, Box = box, Left = lines[0].Left, Baseline = lines[0].Y, LastBaseline = lines[lines.Count - 1].Y, Height = Math.Max(1, box[1] - box[3]), Size = (float)story.Characters.Item(1).Size, ScaleX = scale[0], ScaleY = scale[1], Index = i });
            }
            var firstRatio = records[0].ScaleX / records[0].ScaleY;
            // Frames must share the first frame's X/Y ratio within 1%. For example, 1.21 against
            // 1.2 differs by about 0.83% and passes.
            foreach (var r in records) if (Math.Abs(r.ScaleX / r.ScaleY / firstRatio - 1) > 0.01) throw new Exception("选中文本框的横向缩放不同，请先统一后再合并。");
            // Sorting by largest baseline Y first makes each row start from the frame that seeded
            // it.
            records = records.OrderByDescending(r => r.Baseline).ThenBy(r => r.Left).ThenBy(r => r.Index).ToList();
            var rows = new List<List<Source>>(); var rowBase = new List<double>(); var rowHeight = new List<double>(); var rowBottom = new List<double>();
            foreach (var r in records) {
                // A frame joins a row when its baseline is within 30% of the smaller height, with
                // a minimum of 1. For heights 20 and 10 the tolerance is 3, so baselines 100 and
                // 98 join.
                var at = -1; for (var i = 0; i < rows.Count; i++) if (Math.Abs(r.Baseline - rowBase[i]) <= Math.Max(1, Math.Min(r.Height, rowHeight[i]) * 0.3)) { at = i; break; }
                // A new row is keyed by its first frame's baseline and height. rowBottom keeps the
                // row's lowest last baseline.
                if (at < 0) { rows.Add(new List<Source>()); rowBase.Add(r.Baseline); rowHeight.Add(r.Height); rowBottom.Add(r.LastBaseline); at = rows.Count - 1; }
                rows[at].Add(r); rowBottom[at] = Math.Min(rowBottom[at], r.LastBaseline);
            }
            var order = Enumerable.Range(0, rows.Count).OrderByDescending(j => rowBase[j]).ToList();
            var map = new List<Tuple<Source, string, int>>(); var full = "";
            foreach (var rowAt in order) {
                var row = rows[rowAt].OrderBy(r => r.Left).ThenBy(r => r.Index).ToList();
                for (var i = 0; i < row.Count; i++) {
                    var r = row[i]; var sep = "";
                    // No separator is added before the first piece, or when a break already exists
                    // at the join.
                    if (map.Count > 0 && !full.EndsWith("\r") && !r.Text.StartsWith("\r")) {
                        if (i == 0) sep = "\r"; else {
                            var prev = row[i - 1]; var gapBox = r.Box[0] - prev.Box[2]; var gapFont = Math.Min(prev.Size, r.Size);
                            // A space is inserted only between alphanumeric neighbours whose box
                            // gap exceeds 12% of the smaller font size. For size 10, a gap of 1.5
                            // exceeds 1.2 and qualifies.
                            if (gapBox > gapFont * 0.12 && System.Text.RegularExpressions.Regex.IsMatch(full, @"[A-Za-z0-9,;:!?]$") && System.Text.RegularExpressions.Regex.IsMatch(r.Text, "^[A-Za-z0-9]")) sep = " ";
                        }
                    }
                    // Item3 is the offset in full where this source's text starts, just after its
                    // separator.
                    full += sep; map.Add(Tuple.Create(r, sep, full.Length)); full += r.Text;
                }
            }
            // bottom is the lowest last baseline across all rows and sets the vertical span.
            var first = rows[order[0]].OrderBy(r => r.Left).First(); var firstY = rowBase[order[0]]; var bottom = order.Select(j => rowBottom[j]).Min();
            dynamic layer = null; var transaction = new List<object>(); var originals = selection.ToList(); var ownsTransaction = false;
            try {
                // The flag ensures finally ends only a group that was actually begun.
                doc.BeginCommandGroup("dalvania · 合并文本"); ownsTransaction = true;
                layer = doc.ActivePage.CreateLayer("dalvania · 合并文本");
                var fontScore = new Dictionary<string, int>();
                foreach (var m in map) foreach (dynamic run in m.Item1.Story.EnumRanges()) {
                    string font = (string)run.Font; string runText = (string)run.Text ?? "";
                    // Each CJK character weighs 1000, so the font covering the most CJK text wins
                    // over fonts used for Latin text.
                    var weight = runText.Count(ch => ch >= 0x3400 && ch <= 0x9FFF) * 1000 + runText.Length;
                    fontScore[font] = (fontScore.ContainsKey(font) ? fontScore[font] : 0) + weight;
                }
                string fontName = fontScore.Count > 0 ? fontScore.OrderByDescending(c => c.Value).First().Key : (string)first.Story.Characters.Item(1).Font;
                dynamic created = CreateText(layer, first.Left, first.Baseline, full, fontName, (float)first.Size);
                transaction.Add(created);
                dynamic mergedStory = created.Text.Story;
                // Stored text must match full exactly, or the offsets in map would be wrong.
                var test = Plain((string)mergedStory.Text); if (test != full) throw new Exception("合并内容校验未通过，原文本保持不变。");
                foreach (var m in map) {
                    var r = m.Item1; var pos = m.Item3;
                    // A separator takes the formatting of its source's first character.
                    if (m.Item2.Length > 0) { var originalBreak = mergedStory.Range(pos - m.Item2.Length, pos); originalBreak.CopyAttributes(r.Story.Range(0, 1)); }
                    CopyRuns(r.Story, 0, r.Text.Length, mergedStory, pos, layer);
                }
                foreach (var m in map) { var r = m.Item1; var pos = m.Item3; if (m.Item2.Length > 0) FillRuns(r.Story, 0, 1, mergedStory, pos - m.Item2.Length); FillRuns(r.Story, 0, r.Text.Length, mergedStory, pos); }
                int lineCount = mergedStory.Lines.Count;
                // Lines are spread evenly over the original span. For example, firstY 500, bottom
                // 400 and 5 lines give a spacing of 25. Values above 1296 are skipped.
                if (lineCount > 1 && firstY - bottom > 0) { var ls = (firstY - bottom) / (lineCount - 1); if (ls <= 1296) mergedStory.SetLineSpacing(PointLineSpacing, (float)ls); }
                // The shared horizontal ratio is reapplied to the merged object.
                if (Math.Abs(firstRatio - 1) > 0.001) created.Stretch(firstRatio, 1.0, false);
                // The object is realigned after the stretch, because stretching may shift the
                // first baseline.
                List<Line> merged = Baselines(mergedStory); created.Move(first.Left - merged[0].Left, first.Baseline - merged[0].Y);
                created.Name = "dalvania · 合并 " + selection.Count + " 个文本框";
                Finish(doc, transaction, originals);
            } catch (Exception) {
                // Cleanup steps swallow their own errors so the original exception is rethrown.
                foreach (dynamic x in originals) { try { x.Visible = true; } catch (Exception) {} }
                if (layer != null) { try { layer.Delete(); } catch (Exception) {} }
                throw;
            } finally {
                if (ownsTransaction) { try { doc.EndCommandGroup(); } catch (Exception) {} }
                try { app.Refresh(); } catch (Exception) {}
            }
            return new Dictionary<string, object> { { "count", selection.Count }, { "rows", rows.Count } };
        }
    }
}
