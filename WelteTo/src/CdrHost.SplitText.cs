/*
 * Splits each selected multi-line text shape into separate text shapes, one per non-blank line,
 * each placed on that line's baseline with its font, runs, fill, alignment and scale carried over.
 * The first pass reads every selected shape and checks the limits, collecting each line's start,
 * text, baseline and alignment, so a failure stops the work before anything changes. The second
 * pass runs inside one command group on a new layer, builds the pieces and passes them with their
 * source shapes to Finish. On any error it makes the sources visible again, deletes the layer and
 * rethrows.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WelteTo
{
    public sealed partial class CdrHost
    {
        private object SplitText(dynamic doc)
        {
            dynamic app = App();
            List<dynamic> sel = SelectedText(doc, "请用选择工具选中要拆分的文本框。");
            if (sel.Count > 200) throw new Exception("每次请选择 1–200 个可编辑文本框。");
            int totalChars = 0;
            int totalLines = 0;
            bool anyAlignmentConverted = false;
            // 先整体读取并计算。任一框失败都必须原样停止，不能拆了一半。
            var prepared = new List<Tuple<object, double[], List<Tuple<int, string, Line, int>>>>();
            foreach (dynamic shape in sel)
            {
                // The two values returned here are later used as the X and Y stretch factors for
                // every piece cut from this shape.
                double[] upright = Upright(shape, "拆分");
                dynamic story = shape.Text.Story;
                totalChars += (int)story.Length;
                // The character limit adds up across all selected shapes, so three boxes of 20000
                // characters each fail on the third.
                if (totalChars > 50000) throw new Exception("拆分文字过多，请分段处理，每次最多 50000 字符。");
                List<Line> baselines = Baselines(story);
                int lineCount = story.Lines.Count;
                // Each line's baseline is taken from baselines by position, so the two counts must
                // match or lines would get the wrong positions.
                if (baselines.Count != lineCount) throw new Exception("无法读取文字的行位置，请检查文本框。");
                var pieces = new List<Tuple<int, string, Line, int>>();
                int k = 0;
                foreach (dynamic para in story.Lines)
                {
                    Line line = baselines[k++];
                    // k has already advanced before a blank line is skipped, so later lines still
                    // line up with their own baselines.
                    string txt = Regex.Replace(Plain((string)para.Text), @"[\r\s]+$", "");
                    if (txt.Trim().Length == 0) continue;
                    int al = (int)para.Alignment;
                    // Any alignment other than left, right or centre becomes left; only a nonzero
                    // value is reported as converted.
                    if (al != LeftAlign && al != CenterAlign && al != RightAlign) { if (al != 0) anyAlignmentConverted = true; al = LeftAlign; }
                    pieces.Add(Tuple.Create((int)para.Start, txt, line, al));
                }
                // A shape with fewer than two non-blank lines is left alone and counted as skipped
                // in the result.
                if (pieces.Count >= 2)
                {
                    totalLines += pieces.Count;
                    if (totalLines > 500) throw new Exception("拆分行数过多，请分段处理，每次最多 500 行。");
                    prepared.Add(Tuple.Create((object)shape, upright, pieces));
                }
            }
            if (prepared.Count == 0) throw new Exception("选中的文本只有一行，无需拆分。");
            dynamic layer = null;
            var newShapes = new List<object>();
            var originals = new List<object>();
            bool grouped = false;
            try
            {
                doc.BeginCommandGroup("dalvania · 拆分文本");
                grouped = true;
                layer = doc.ActivePage.CreateLayer("dalvania · 拆分文本");
                foreach (var item in prepared)
                {
                    dynamic shape = item.Item1;
                    dynamic story = shape.Text.Story;
                    double scaleX = item.Item2[0];
                    double scaleY = item.Item2[1];
                    foreach (var piece in item.Item3)
                    {
                        int s = piece.Item1;
                        string txt = piece.Item2;
                        Line line = piece.Item3;
                        // Font and size come from the first character of the line, and the later
                        // run copying fills in any changes within the line.
                        dynamic n = CreateText(layer, line.Left, line.Y, txt,
                            (string)story.Range(s, s + 1).Font, (float)story.Range(s, s + 1).Size);
                        newShapes.Add(n);
                        dynamic dst = n.Text.Story;
                        // A mismatch stops the whole split, and the catch block removes the new
                        // layer with every piece made so far.
                        if (Plain((string)dst.Text) != txt)
                            throw new Exception("拆分内容校验未通过，原文本保持不变。");
                        CopyRuns(story, s, txt.Length, dst, 0, layer);
                        FillRuns(story, s, txt.Length, dst, 0);
                        dst.Alignment = piece.Item4;
                        // Stretching only happens when either factor differs from 1 by more than
                        // 0.001, so tiny rounding differences leave the piece unscaled.
                        if (Math.Abs(scaleX - 1) > 0.001 || Math.Abs(scaleY - 1) > 0.001)
                            n.Stretch(scaleX, scaleY, false);
                        // After stretching and alignment the new baseline can shift, so the piece
                        // is moved until its first baseline matches the source line.
                        Line lo = Baselines(dst)[0];
                        n.Move(line.Left - lo.Left, line.Y - lo.Y);
                        n.Name = "拆分 · " + (txt.Length > 30 ? txt.Substring(0, 30) : txt);
                    }
                    // A source shape is recorded only after all of its pieces have been built.
                    originals.Add(shape);
                }
                Finish(doc, newShapes, originals);
            }
            catch (Exception)
            {
                foreach (dynamic n in originals) { try { n.Visible = true; } catch { } }
                if (layer != null) { try { layer.Delete(); } catch { } }
                throw;
            }
            finally
            {
                // The group is closed only if it was opened, whether the split succeeded or
                // failed.
                if (grouped) { try { doc.EndCommandGroup(); } catch { } }
                try { app.Refresh(); } catch { }
            }
            // skipped counts the selected shapes that were not split.
            return new Dictionary<string, object> { { "count", prepared.Count }, { "lines", newShapes.Count }, { "skipped", sel.Count - prepared.Count }, { "converted", anyAlignmentConverted } };
        }
    }
}
