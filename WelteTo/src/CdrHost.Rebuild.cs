/*
 * Turns a rebuild request into artistic text shapes that stand in for a captured selection. The
 * request must match the stored snapshot for its mode, by token and by signature. A first loop
 * turns every line into a plan entry of text, face and target rectangle in page points, and any
 * bad line throws at that point. A second loop runs inside one command group and one new layer: it
 * creates each shape, then sets its size, stretch and position from measured ink. Finish gets the
 * created shapes and the items to hide; on failure those items are shown again and the layer
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelteTo
{
    public sealed partial class CdrHost
    {
        /// <summary>
        /// Turns the captured lines into editable text in the faces the user picked, each line's
        /// ink filling its box. Everything is checked before anything is created.
        /// </summary>
        private object Rebuild(dynamic doc, Dictionary<string, object> p)
        {
            dynamic app = App();
            // The step field records the phase reached, so a thrown error can be placed in
            // checking or in creation.
            step = "check";
            // Any mode other than "overlay", including a missing one, is treated as "restore".
            string mode = Json.String(p, "mode") == "overlay" ? "overlay" : "restore";
            Snapshot snap;
            // Snapshots are kept per mode, and the request must carry the token of the current
            // one; a missing snapshot or an older token is rejected.
            if (!snapshots.TryGetValue(mode, out snap) || Json.String(p, "token") != snap.Token) throw new Exception("识别记录已失效，请重新识别。");
            if (Signature(snap) != snap.Signature) throw new Exception("选中的对象在识别后有改动，请重新识别。");
            object[] lines = Json.Array(p, "lines");
            if (lines.Length == 0) throw new Exception("没有要重建的文字行。");
            double[] frame = snap.Frame;
            // The frame's order is left, top, right, bottom: frame {10, 200, 110, 150} gives a
            // width of 100 and a height of 50.
            double frameWidth = frame[2] - frame[0], frameHeight = frame[1] - frame[3];
            var plan = new List<Tuple<string, CdrFace, double[]>>();
            foreach (object item in lines)
            {
                // A line that is not a JSON object becomes null here; Json.String then gives null,
                // so it is rejected by the empty-text check below.
                var line = item as Dictionary<string, object>;
                string text = (Json.String(line, "text") ?? "").Trim();
                if (text.Length == 0) throw new Exception("每一行都需要文字。");
                CdrFace face = Face(Json.String(line, "font"));
                if (face == null) throw new Exception("找不到字体：" + Json.String(line, "font"));
                object raw;
                double[] box = line.TryGetValue("box", out raw) ? Rect(raw) : null;
                // The box holds fractions of the frame, {x, y, width, height}. With the frame
                // above, box {0.1, 0.2, 0.5, 0.4} plans left 20, bottom 160, width 50 and height
                // 20.
                if (box == null || box[2] <= 0 || box[3] <= 0) throw new Exception("文字行坐标无效。");
                // The PNG covers the frame exactly and y counts from its bottom, so the box maps to
                // left, bottom, width and height in points.
                plan.Add(Tuple.Create(text, face, new[] { frame[0] + box[0] * frameWidth, frame[3] + box[1] * frameHeight, box[2] * frameWidth, box[3] * frameHeight }));
            }
            step = "create";
            dynamic layer = null;
            var created = new List<object>();
            // Overlay mode hides nothing, so nothing is restored on failure; restore mode passes
            // the captured items.
            List<object> hidden = snap.Overlay ? new List<object>() : snap.Items;
            // EndCommandGroup runs only if BeginCommandGroup succeeded.
            bool grouped = false;
            try
            {
                doc.BeginCommandGroup("dalvania · 重建文字");
                grouped = true;
                // All new shapes go on this one layer, so a failure can be undone by deleting the
                // layer.
                layer = doc.ActivePage.CreateLayer("dalvania · 重建文字");
                foreach (var line in plan)
                {
                    double[] r = line.Item3;
                    // The captured curve parts centred in the box seed the size; overlay
                    // captures have none and start from the box height.
                    double seed = Median(snap.Leaves.SelectMany(l => l.Parts)
                        .Where(b => (b[0] + b[2]) / 2 >= r[0] && (b[0] + b[2]) / 2 <= r[0] + r[2] && (b[1] + b[3]) / 2 >= r[1] && (b[1] + b[3]) / 2 <= r[1] + r[3])
                        .Select(b => b[1] - b[3]));
                    // If no captured part falls in the box, the median is treated as NaN or zero
                    // and the box height is used instead.
                    float size = (float)(double.IsNaN(seed) || seed <= 0 ? r[3] : seed);
                    dynamic shape = CreateText(layer, r[0], r[1], line.Item1, line.Item2.Family, size);
                    created.Add(shape);
                    // The face is applied before any measuring because its weight and style change
                    // the ink.
                    ApplyFace(shape.Text.Story, line.Item2);
                    double[] ink = Ink(shape);
                    // The size is scaled by box height over ink height, assuming ink grows in
                    // proportion to size: size 20 with ink 16 high in a 24-point box becomes 30.
                    if (ink[1] - ink[3] > 0) shape.Text.Story.Size = (float)(size * r[3] / (ink[1] - ink[3]));
                    // The ink is measured again after each change, because every later step
                    // depends on the new outline.
                    ink = Ink(shape);
                    // The width is matched by a horizontal stretch, for example a box 50 wide over
                    // ink 40 wide gives 1.25; ink with no width leaves 1. A stretch within 0.1% is
                    // skipped.
                    double stretch = ink[2] - ink[0] > 0 ? r[2] / (ink[2] - ink[0]) : 1;
                    if (Math.Abs(stretch - 1) > 0.001) shape.Stretch(stretch, 1.0, false);
                    ink = Ink(shape);
                    // Ink is {left, top, right, bottom}, so this move puts the ink's bottom-left
                    // corner on the box's bottom-left corner.
                    shape.Move(r[0] - ink[0], r[1] - ink[3]);
                    shape.Name = "重建 · " + (line.Item1.Length > 30 ? line.Item1.Substring(0, 30) : line.Item1);
                }
                Finish(doc, created, hidden);
            }
            catch (Exception)
            {
                // Each item is shown again in its own try, so one failure does not stop the rest,
                // and the original exception is rethrown.
                foreach (dynamic x in hidden) { try { x.Visible = true; } catch (Exception) { } }
                if (layer != null) { try { layer.Delete(); } catch (Exception) { } }
                throw;
            }
            finally
            {
                // The catch runs before this finally block, so the rollback happens inside the
                // same command group before it closes.
                if (grouped) { try { doc.EndCommandGroup(); } catch (Exception) { } }
                try { app.Refresh(); } catch (Exception) { }
            }
            return new Dictionary<string, object> { { "count", created.Count }, { "mode", mode } };
        }
    }
}
