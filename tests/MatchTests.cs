/*
 * Runs FontMatcher.Match on PNG lines drawn with GDI+ in DejaVu faces, then checks the ranked
 * candidates and the match log the panel writes. Requests are encoded and parsed again, so Match
 * receives the same dictionaries and decimals as from the panel's text. One test checks ranking
 * and logging, and the other checks per-line errors and the limit on lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace WelteTo.Tests
{
    // FontMatcher.Match on the DirectWrite stand-in, with the faces of DejaVu (fonts-dejavu-core).
    public class MatchTests
    {
        static readonly string[] Faces = { "DejaVuSans", "DejaVuSans-Bold", "DejaVuSerif", "DejaVuSerif-Bold", "DejaVuSansMono", "DejaVuSansMono-Bold" };

        /// <summary>
        /// The DirectWrite factory is a static setting, set once before any test in this class
        /// runs.
        /// </summary>
        static MatchTests() { DWrite.Factory = new Stubs.DirectWrite.Factory(); }

        /// <summary>
        /// Draws black 60-pixel text at (20, 30) on a white 900 × 140 image and saves it as a new
        /// temp PNG.
        /// </summary>
        static string Image(string text, string family, FontStyle style)
        {
            string path = Path.Combine(Path.GetTempPath(), "welteto-line-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bitmap = new Bitmap(900, 140))
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font(family, 60, style, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                g.DrawString(text, font, Brushes.Black, 20, 30);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        static Dictionary<string, object> Request(params object[] lines) { return Json.Object(Json.Encode(new { fonts = Faces, lines })); }

        [Fact]
        public void TheFaceALineIsDrawnInRanksFirstAndMatchLogWritesIt()
        {
            string image = Image("Hello World", "DejaVu Serif", FontStyle.Bold);
            var request = Request(new { text = "Hello World", x = 0, y = 0, width = 1, height = 1 });
            var progress = new List<object>();
            var result = Json.Object(Json.Encode(new FontMatcher(null).Match(image, request, progress.Add)));
            // resolved counts the requested faces that the factory found, here all six.
            Assert.Equal(Faces.Length, Json.Number(result, "resolved"));
            var line = (Dictionary<string, object>)Json.Array(result, "lines")[0];
            var top = (Dictionary<string, object>)Json.Array(line, "candidates")[0];
            Assert.Equal("DejaVuSerif-Bold", top["name"]);
            Assert.Equal("DejaVu Serif", top["family"]);

            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelteTo-CDR", "match.log");
            // The old log is deleted first, so the file read afterwards holds only what MatchLog
            // wrote.
            if (File.Exists(log)) File.Delete(log);
            // MatchLog is private to Panel and is reached by reflection. It takes the request, the
            // result and the elapsed time.
            typeof(Json).Assembly.GetType("WelteTo.Panel").GetMethod("MatchLog", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { request, result, TimeSpan.FromSeconds(2) });
            string written = File.ReadAllText(log);
            Assert.Contains("fonts=6/6", written);
            Assert.Contains(" [0] Hello World compared=", written);
            // A candidate is written as name|family and score, with the score formatted to three
            // decimals in the invariant culture.
            Assert.Contains("DejaVuSerif-Bold|DejaVu Serif " + Json.Number(top, "score").ToString("0.000", System.Globalization.CultureInfo.InvariantCulture), written);
        }

        [Fact]
        public void ALineWithNoTextOrNoBoxGetsItsOwnErrorAndMoreThanTwentyAreRefused()
        {
            string image = Image("Hi", "DejaVu Sans", FontStyle.Regular);
            // An empty text and a zero-width box each get an error on their own line, while the
            // valid third line is still matched.
            var result = Json.Object(Json.Encode(new FontMatcher(null).Match(image, Request(
                new { text = "", x = 0, y = 0, width = 1, height = 1 },
                new { text = "Hi", x = 0, y = 0, width = 0, height = 1 },
                new { text = "Hi", x = 0, y = 0, width = 1, height = 1 }), delegate { })));
            var lines = Json.Array(result, "lines").Cast<Dictionary<string, object>>().ToList();
            Assert.NotNull(Json.String(lines[0], "error"));
            Assert.NotNull(Json.String(lines[1], "error"));
            Assert.Null(Json.String(lines[2], "error"));
            Assert.NotEmpty(Json.Array(lines[2], "candidates"));
            // Twenty-one copies of one line exceed the limit of 20, and the whole request is
            // refused.
            var many = Enumerable.Repeat<object>(new { text = "Hi", x = 0, y = 0, width = 1, height = 1 }, 21).ToArray();
            Assert.Equal("每次最多匹配 20 行。", Assert.Throws<Exception>(() => new FontMatcher(null).Match(image, Request(many), delegate { })).Message);
        }
    }
}
