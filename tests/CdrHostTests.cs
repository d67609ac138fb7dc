/*
 * Runs CdrHost.Execute on a Stubs.Corel Application with a shared document. Each test gets its own
 * application, document and host, because xUnit builds a new instance of the class for every test.
 * Shapes are made straight on the document's layers and then selected. The host's jobs are then
 * run by name with JSON payloads, as the panel sends them. Results and refusals are checked
 * against the document's state afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using Stubs.Corel;
using Xunit;

namespace WelteTo.Tests
{
    // CdrHost's jobs through Execute, as Panel calls it, on the CorelDRAW stand-in.
    public class CdrHostTests
    {
        readonly Stubs.Corel.Application app = new Stubs.Corel.Application();
        readonly Document doc;
        readonly CdrHost host;

        public CdrHostTests()
        {
            // The third family gets no faces in the fonts result, so the family list alone does
            // not decide what fonts reports.
            app.FontList.AddRange(new[] { "DejaVu Sans", "DejaVu Serif", "没有这个字体" });
            // The document has two pages; the artboard test relies on this through artboards = 2
            // and by activating Pages[2].
            doc = app.CreateDocument(600, 400, 2);
            // The host path must be a PE file of version 20 or more: the stand-in's own assembly.
            host = new CdrHost(typeof(Stubs.Corel.Application).Assembly.Location, Process.GetCurrentProcess().Id);
            // Where COM would bind, CdrHost's cached application object is the stand-in's.
            typeof(CdrHost).GetField("app", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host, app);
        }

        /// <summary>
        /// Execute returns a task, and .Result wraps any failure in an AggregateException.
        /// Unwrapping it lets Assert.Throws&lt;Exception&gt;, which matches the exact type, see the
        /// host's own exception. A result that is not a dictionary comes back as null because of
        /// the as cast.
        /// </summary>
        Dictionary<string, object> Run(string action, string payload = "{}")
        {
            try { return host.Execute(action, Json.Object(payload)).Result as Dictionary<string, object>; }
            catch (AggregateException e) { throw e.InnerException; }
        }

        /// <summary>
        /// Each call makes a new uniquely named folder under the temp path, so captures from
        /// different tests never share a PNG path; the folders are not removed here.
        /// </summary>
        static string Temp() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welteto-" + Guid.NewGuid().ToString("N"))).FullName; }

        // Curve text: the outline of the text in DejaVu Sans, one closed sub-path per figure.
        Shape CurveText(string text, float left, float baseline, float size)
        {
            var subPaths = new List<PointF[]>();
            using (var path = new GraphicsPath())
            {
                // The string is laid out at the origin in GDI coordinates, where y grows
                // downwards.
                path.AddString(text, new FontFamily("DejaVu Sans"), 0, size, new PointF(0, 0), StringFormat.GenericTypographic);
                // Flatten turns the glyph Béziers into straight segments, so every point in
                // PathPoints is a plain vertex for CreateCurve.
                path.Flatten();
                PointF[] points = path.PathPoints; byte[] types = path.PathTypes;
                // A point whose type has low three bits 0 starts a new figure. Each sub-path
                // therefore runs from one start point up to the next, and every glyph contour
                // becomes its own closed sub-path.
                for (int i = 0; i < points.Length; )
                {
                    int end = i + 1;
                    while (end < points.Length && (types[end] & 0x7) != 0) end++;
                    // Moves x by left and flips y so that page y grows upwards. For size 40, a
                    // point 32 units below the layout top (0.8 × 40) lands exactly on baseline,
                    // and the layout top lands at baseline + 32.
                    subPaths.Add(points.Skip(i).Take(end - i).Select(p => new PointF(left + p.X, baseline + size * 0.8f - p.Y)).ToArray());
                    i = end;
                }
            }
            return doc.ActivePage.Layers[0].CreateCurve(subPaths);
        }

        [Fact]
        public void PingGivesCorelDrawsVersion()
        {
            // The version string comes from the host path handed to CdrHost; the fixture passes an
            // assembly whose version is 24.0.
            Assert.Equal("24.0", Run("ping")["version"]);
        }

        [Fact]
        public void FontsGivesTheInstalledFacesOfCorelDrawsFamilies()
        {
            // Execute is called directly rather than through Run, because fonts yields an object
            // array; Run's dictionary cast would turn that into null.
            var faces = ((object[])host.Execute("fonts", new Dictionary<string, object>()).Result).Cast<Dictionary<string, object>>().ToList();
            // Each face carries its PostScript-style name, its family and its style, so one family
            // such as DejaVu Serif can yield several faces.
            Assert.Contains(faces, f => (string)f["name"] == "DejaVuSans" && (string)f["family"] == "DejaVu Sans" && (string)f["style"] == "Book");
            Assert.Contains(faces, f => (string)f["name"] == "DejaVuSerif-Bold" && (string)f["family"] == "DejaVu Serif");
            Assert.DoesNotContain(faces, f => (string)f["family"] == "没有这个字体");
        }

        [Fact]
        public void CaptureRestoreWritesThePngOfTheSelectedCurveText()
        {
            Shape word = CurveText("Hello", 100, 200, 40);
            word.CreateSelection();
            string path = Path.Combine(Temp(), "selection.png");
            // In restore mode, capture renders the selection to the given path and returns a token
            // that a later rebuild must present.
            var info = Run("capture", Json.Encode(new { mode = "restore", path = path }));
            Assert.Equal(1, info["count"]);
            Assert.Equal("restore", info["mode"]);
            Assert.False(string.IsNullOrEmpty((string)info["token"]));
            // The bounds are left, top, right, bottom in page units, with top above bottom. They
            // lie 6 units outside the shape's bounding box on every side.
            var bounds = (double[])info["bounds"];
            Rect box = word.BoundingBox;
            Assert.Equal(box.Left - 6, bounds[0], 3);
            Assert.Equal(box.Bottom + box.Height + 6, bounds[1], 3);
            using (var png = new Bitmap(path))
            {
                double width = bounds[2] - bounds[0], height = bounds[1] - bounds[3];
                // The scale is 30 pixels per unit unless that would make the longer side exceed
                // 4500 pixels. A frame 100 units wide gets 30 per unit and 3000 pixels. A frame
                // 200 units wide gets 4500 / 200 = 22.5 per unit and 4500 pixels.
                Assert.Equal(Math.Round(width * Math.Min(30, 4500 / Math.Max(width, height))), png.Width);
                // At least one pixel on the middle row must be dark ink, and pixel (1,1) in the
                // 6-unit margin must stay white.
                Assert.Contains(Enumerable.Range(0, png.Width), x => png.GetPixel(x, png.Height / 2).R < 50);
                Assert.Equal(255, png.GetPixel(1, 1).R);
            }
            // Capture must leave no extra document open behind it.
            Assert.Single(app.Documents.Cast<Document>());
        }

        [Fact]
        public void CaptureOfTheArtboardPicksThePagesCurveTextItself()
        {
            CurveText("Text", 50, 50, 30);
            doc.Pages[2].Activate();
            // The text was drawn on the first page before the second was activated, so artboard
            // scope on the now active page finds nothing and reports empty rather than failing.
            var empty = Run("capture", Json.Encode(new { mode = "restore", scope = "artboard", path = Path.Combine(Temp(), "a.png") }));
            Assert.True((bool)empty["empty"]);
            // With document scope, index 0 picks the page holding the text whichever page is
            // active. The result echoes that index and the document's page count.
            var info = Run("capture", Json.Encode(new { mode = "restore", scope = "document", index = 0, path = Path.Combine(Temp(), "a.png") }));
            Assert.Equal(1, info["count"]);
            Assert.Equal(0, info["artboard"]);
            Assert.Equal(2, info["artboards"]);
        }

        [Fact]
        public void CaptureOverlayCapturesAPicture()
        {
            var picture = new Bitmap(40, 20);
            using (var g = Graphics.FromImage(picture)) { g.Clear(System.Drawing.Color.White); g.FillRectangle(Brushes.Red, 0, 0, 20, 20); }
            // The left half of the 40 × 20 bitmap is red and the right half white, so the two
            // sampled quarters of the PNG must differ.
            doc.ActivePage.Layers[0].CreatePicture(picture, 100, 100, 200, 100).CreateSelection();
            string path = Path.Combine(Temp(), "selection.png");
            var info = Run("capture", Json.Encode(new { mode = "overlay", path = path }));
            Assert.Equal("overlay", info["mode"]);
            using (var png = new Bitmap(path))
            {
                // Overlay renders at 5 pixels per unit. 212 is the picture's 200-unit width plus
                // the 6-unit margin on each side.
                Assert.Equal(5 * 212, png.Width);
                System.Drawing.Color left = png.GetPixel(png.Width / 4, png.Height / 2), right = png.GetPixel(png.Width * 3 / 4, png.Height / 2);
                Assert.True(left.R > 200 && left.G < 60, left.ToString());
                Assert.True(right.G > 200, right.ToString());
            }
        }

        [Fact]
        public void RebuildMakesTextInTheChosenFaceInsideItsBoxAndHidesTheCurves()
        {
            Shape word = CurveText("Hello", 100, 200, 40);
            word.CreateSelection();
            string path = Path.Combine(Temp(), "selection.png");
            var capture = Run("capture", Json.Encode(new { mode = "restore", path = path }));
            string token = (string)capture["token"];
            // A token that matches no capture is refused before any line is built.
            var stale = Assert.Throws<Exception>(() => Run("rebuild", Json.Encode(new { mode = "restore", token = "1-2", lines = new[] { new { text = "Hello", font = "DejaVuSans-Bold", box = new[] { 0.1, 0.1, 0.8, 0.8 } } } })));
            Assert.Contains("重新识别", stale.Message);
            // An unknown face is refused with its name in the message. Neither refusal uses up the
            // real token, which the next call still accepts.
            var missing = Assert.Throws<Exception>(() => Run("rebuild", Json.Encode(new { mode = "restore", token, lines = new[] { new { text = "Hello", font = "NoSuchFace", box = new[] { 0.1, 0.1, 0.8, 0.8 } } } })));
            Assert.Contains("NoSuchFace", missing.Message);

            // Each line's box holds fractions of the capture frame: left, bottom, width, height,
            // measured from the frame's left and bottom edges. For a frame 200 × 100, the box 0.1,
            // 0.2, 0.8, 0.6 puts the text's ink at left + 20, bottom + 20, 160 wide and 60 high.
            var result = Run("rebuild", Json.Encode(new { mode = "restore", token, lines = new[] { new { text = "Hello", font = "DejaVuSans-Bold", box = new[] { 0.1, 0.2, 0.8, 0.6 } } } }));
            Assert.Equal(1, result["count"]);
            Assert.False(word.Visible);
            Shape text = doc.ActivePage.Layers.Single(l => l.Name.EndsWith("重建文字")).Shapes.Single();
            Assert.Equal("Hello", text.Text.Story.Text);
            // The face name DejaVuSans-Bold resolves to family DejaVu Sans with style 1, not to a
            // family of that name.
            Assert.Equal("DejaVu Sans", text.Text.Story.Font);
            Assert.Equal(1, text.Text.Story.Style);
            var frame = (double[])capture["bounds"];
            double width = frame[2] - frame[0], height = frame[1] - frame[3];
            Rect ink = text.BoundingBox;
            Assert.Equal(frame[0] + 0.1 * width, ink.Left, 3);
            Assert.Equal(frame[3] + 0.2 * height, ink.Bottom, 3);
            Assert.Equal(0.8 * width, ink.Width, 3);
            Assert.Equal(0.6 * height, ink.Height, 3);
            // After a rebuild, only the new text is selected; the hidden curves are not.
            Assert.Equal(new[] { text }, doc.Selection);
        }

        [Fact]
        public void RebuildRefusesASelectionThatChangedAfterCapture()
        {
            Shape word = CurveText("Hello", 100, 200, 40);
            word.CreateSelection();
            var capture = Run("capture", Json.Encode(new { mode = "restore", path = Path.Combine(Temp(), "s.png") }));
            // Moving the shape by 5 units after capture makes the stored state no longer match the
            // selection. The rebuild is refused and the curves stay visible.
            word.Move(5, 0);
            var changed = Assert.Throws<Exception>(() => Run("rebuild", Json.Encode(new { mode = "restore", token = capture["token"], lines = new[] { new { text = "Hello", font = "DejaVuSans", box = new[] { 0.1, 0.1, 0.8, 0.8 } } } })));
            Assert.Contains("改动", changed.Message);
            Assert.True(word.Visible);
        }

        [Fact]
        public void MergeTextJoinsFramesOnOneBaselineInReadingOrder()
        {
            Layer layer = doc.ActivePage.Layers[0];
            // The right-hand frame is created and selected first. The merge order therefore comes
            // from position on the baseline, not from creation or selection order.
            Shape right = layer.CreateArtisticTextWide(200, 100, "World", 0, 1, "DejaVu Sans", 20);
            Shape left = layer.CreateArtisticTextWide(100, 100, "Hello", 0, 1, "DejaVu Sans", 20);
            right.CreateSelection(); left.AddToSelection();
            var result = Run("mergeText");
            Assert.Equal(2, result["count"]);
            Assert.Equal(1, result["rows"]);
            Shape merged = doc.ActivePage.Layers.Single(l => l.Name.EndsWith("合并文本")).Shapes.Single();
            Assert.Equal("Hello World", merged.Text.Story.Text);
            // The merged text starts at the leftmost frame's x, and the frames are joined with one
            // space.
            Assert.Equal(100, merged.Text.X, 3);
            Assert.False(left.Visible || right.Visible);
        }

        [Fact]
        public void SplitTextMakesOneTextPerLine()
        {
            // Lines in a frame's story are separated by carriage returns.
            Shape frame = doc.ActivePage.Layers[0].CreateArtisticTextWide(100, 300, "一行\r二行\r三行", 0, 1, "DejaVu Sans", 20);
            frame.CreateSelection();
            var result = Run("splitText");
            Assert.Equal(3, result["lines"]);
            var parts = doc.ActivePage.Layers.Single(l => l.Name.EndsWith("拆分文本")).Shapes;
            Assert.Equal(new[] { "一行", "二行", "三行" }, parts.Select(s => s.Text.Story.Text));
            // Each new line sits 24 units below the one before, which is 1.2 times the 20-unit
            // size: 300, 276, 252.
            Assert.Equal(new[] { 300.0, 276, 252 }, parts.Select(s => Math.Round(s.Text.Y, 3)));
            Assert.False(frame.Visible);
        }

        [Fact]
        public void TheDocumentJobsRefuseWhatTheyCannotTake()
        {
            string path = Path.Combine(Temp(), "s.png");
            // With nothing selected, capture is refused. Each check below matches a fragment of
            // the refusal message.
            Assert.Contains("选中", Assert.Throws<Exception>(() => Run("capture", Json.Encode(new { path }))).Message);
            Shape word = CurveText("Hi", 100, 200, 40);
            Shape text = doc.ActivePage.Layers[0].CreateArtisticTextWide(100, 100, "Hi", 0, 1, "DejaVu Sans", 20);
            word.CreateSelection(); text.AddToSelection();
            // A selection that mixes curves with editable text is refused by capture, and
            // mergeText refuses the same selection because it holds curves.
            Assert.Contains("可编辑文字", Assert.Throws<Exception>(() => Run("capture", Json.Encode(new { path }))).Message);
            Assert.Contains("转曲路径", Assert.Throws<Exception>(() => Run("mergeText")).Message);
            word.Locked = true;
            // CreateSelection replaces the selection, so only the locked curves are selected for
            // the next two refusals.
            word.CreateSelection();
            Assert.Contains("锁定", Assert.Throws<Exception>(() => Run("capture", Json.Encode(new { path }))).Message);
            Assert.Contains("锁定", Assert.Throws<Exception>(() => Run("splitText")).Message);
            // An action name the host does not know gets its own refusal rather than a null
            // result.
            Assert.Contains("未知操作", Assert.Throws<Exception>(() => Run("explode")).Message);
        }
    }
}
