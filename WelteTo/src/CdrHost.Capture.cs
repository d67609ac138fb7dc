/*
 * Renders the current selection, or every shape on a page when the scope asks for it, into a
 * padded PNG for recognition, then stores a snapshot keyed by mode. Restore mode first collects
 * the visible text-path leaves and fingerprints them. Overlay mode skips that and fingerprints the
 * selected items instead. The image is exported from a throwaway copy document that is always
 * closed, and the original is reactivated afterwards. A fresh token ties the returned info to the
 * stored snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace WelteTo
{
    public sealed partial class CdrHost
    {
        object Capture(dynamic doc, Dictionary<string, object> p)
        {
            // Any mode other than "overlay" becomes "restore". The old snapshot for that mode is
            // dropped first, so a failed capture leaves none behind.
            string mode = Json.String(p, "mode") == "overlay" ? "overlay" : "restore";
            bool overlay = mode == "overlay";
            snapshots.Remove(mode);
            string scope = Json.String(p, "scope");
            int page = -1;
            int pages = 0;
            string name = null;
            if (scope == "artboard" || scope == "document")
            {
                // Page scopes replace the user's selection with the page's shapes. An empty page
                // returns early with an "empty" flag and exports nothing.
                var shapes = PageShapes(doc, p, overlay, out page, out pages, out name);
                if (shapes.Count == 0)
                    return new Dictionary<string, object> { { "empty", true }, { "artboard", page }, { "artboards", pages }, { "name", name }, { "unit", "页面" }, { "mode", mode } };
                doc.ClearSelection();
                shapes[0].CreateSelection();
                for (int idShape = 1; idShape < shapes.Count; idShape++) shapes[idShape].AddToSelection();
            }
            var clock = Stopwatch.StartNew();
            StringBuilder times = new StringBuilder();
            // Each stage call logs the milliseconds since the previous one and restarts the clock,
            // so times holds one duration per step.
            Action<string> stage = delegate(string label)
            {
                times.Append(label).Append('=').Append(clock.ElapsedMilliseconds).Append("ms ");
                clock.Restart();
            };
            dynamic app = App();
            dynamic sel = doc.SelectionRange;
            int count = (int)sel.Count;
            if (count == 0) throw new Exception("请用选择工具选中图片或转曲文字。");
            List<object> items = new List<object>();
            for (int id = 1; id <= count; id++) items.Add(sel.Item(id));
            var leaves = new List<Leaf>();
            // Only restore mode collects leaves; in overlay mode leaves stays empty.
            if (!overlay) foreach (dynamic item in items) Paths(item, leaves);
            if (!overlay && leaves.Count == 0) throw new Exception("没有找到可见文字路径。");
            stage("paths");
            string signature = overlay ? OverlaySignature(items) : Fingerprint(leaves);
            stage("signature");
            double[] bb = Box(sel);
            // Box gives left, top, right, bottom, so height is top minus bottom.
            double width = bb[2] - bb[0];
            double height = bb[1] - bb[3];
            if (width < 0.1 || height < 0.1) throw new Exception("选区尺寸无效，请重新选择。");
            double pad = 6;
            double[] frame = new double[] { bb[0] - pad, bb[1] + pad, bb[2] + pad, bb[3] - pad };
            double frameWidth = width + 2 * pad;
            double frameHeight = height + 2 * pad;
            // Restore example: a 300 by 100 frame gives min(30, 4500/300) = 15, so 4500 by 1500
            // pixels at 1080 dpi. Overlay caps scale at 5, keeps the long side within 12000 pixels
            // and keeps the area within PixelBudget.
            double scale = overlay ? Math.Min(5, Math.Min(12000 / Math.Max(frameWidth, frameHeight), Math.Sqrt(PixelBudget() / (frameWidth * frameHeight)))) : Math.Min(30, 4500 / Math.Max(frameWidth, frameHeight));
            string path = Json.String(p, "path");
            if (String.IsNullOrEmpty(path) || !Directory.Exists(Path.GetDirectoryName(path))) throw new Exception("临时文件夹不可用。");
            int pixelWidth = Math.Max(1, (int)Math.Round((width + 2 * pad) * scale));
            int pixelHeight = Math.Max(1, (int)Math.Round((height + 2 * pad) * scale));
            int resolution = Math.Max(1, (int)Math.Round(72 * scale));
            dynamic copy = null;
            try
            {
                // The copy is blackened and exported, which leaves the original shapes untouched.
                copy = sel.CreateDocumentFrom(true);
                copy.Unit = Points;
                stage("copy");
                if (!overlay)
                {
                dynamic ink = app.CreateRGBColor(0, 0, 0);
                foreach (dynamic shape in copy.ActivePage.Shapes) Blacken(shape, ink);
                }
                stage("blacken");
                dynamic options = app.CreateStructExportOptions();
                options.SizeX = pixelWidth;
                options.SizeY = pixelHeight;
                options.ResolutionX = resolution;
                options.ResolutionY = resolution;
                options.AntiAliasingType = 1;
                options.ImageType = RGBImage;
                options.Transparent = false;
                options.Overwrite = true;
                options.MaintainAspect = false;
                // The export rectangle is built from left, bottom, width and height.
                options.ExportArea = app.CreateRect(frame[0], frame[3], frame[2] - frame[0], frame[1] - frame[3]);
                dynamic pageOpts = app.CreateStructPaletteOptions();
                dynamic finish = copy.ExportEx(path, PNG, 1, options, pageOpts);
                finish.Finish();
                stage("export");
            }
            finally
            {
                // Marking the copy clean lets it close without a save prompt, and cleanup errors
                // are swallowed so they cannot hide an export error.
                if (copy != null) { try { copy.Dirty = false; copy.Close(); } catch { } }
                try { doc.Activate(); } catch { }
            }
            stage("close");
            Program.Log("capture-timing " + mode + " leaves=" + leaves.Count + " parts=" + leaves.Sum(l => l.Parts.Count) + " " + pixelWidth + "x" + pixelHeight + " " + times);
            if (!File.Exists(path)) throw new Exception("CorelDRAW 未能导出识别图片。");
            // The snapshot is stored only after the exported file is confirmed to exist.
            string token = DateTime.UtcNow.Ticks + "-" + new Random().Next(1000000);
            snapshots[mode] = new Snapshot { Doc = doc, Items = items, Leaves = leaves, Frame = frame, Signature = signature, Token = token, Overlay = overlay };
            var info = new Dictionary<string, object> { { "token", token }, { "bounds", frame }, { "count", items.Count }, { "path", path }, { "mode", mode } };
            // Page fields are added only when PageShapes set a page index.
            if (page >= 0) { info["artboard"] = page; info["artboards"] = pages; info["name"] = name; info["unit"] = "页面"; }
            return info;
        }
    }
}
