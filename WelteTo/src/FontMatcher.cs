/*
 * Matches one or more text lines cut from an image against installed fonts by rendering each
 * candidate font's outline of the line's text and scoring it against the cropped ink. A catalog of
 * DirectWrite system faces, plus faces found in a "Required/Fonts" folder above the host
 * executable, is built once on the first Run and shared by later calls. Match lowers process
 * priority and calls Run, which resolves requested names, reads the image once and runs the
 * compare closure per line. That closure does a cheap 48px overlap pass over every resolved font,
 * then a finer multi-score pass over the top 80, keeping five. Mixed Han/Latin lines are then
 * split by glyph positions and compared per script.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace WelteTo {
  // 从本机字体匹配原图文字。字体目录在首次匹配时构建。
  public sealed class FontMatcher {
    /// <summary>
    /// Outline size in design units: Draw builds paths at this em size, and GlyphSpans rescales
    /// each face's design units into it, advancing 1024 for a missing Han glyph and 512 for any
    /// other.
    /// </summary>
    const int Em = 1024;
    /// <summary>
    /// Only its directory is used, as the start of the upward search in IllustratorFonts; null or
    /// empty means no extra fonts are added.
    /// </summary>
    readonly string hostPath;
    // 最终使用的字体名 →（字体、真实族名）。
    Dictionary<string, Face> catalog;
    // 字体族+样式 → 字体。界面未携带显式 postscript 时，按这张表解析。
    List<KeyValuePair<string, Face>> styled;

    /// <summary>
    /// Four-byte table tags handed to DWrite.Table, which returns the raw bytes of that table or
    /// null.
    /// </summary>
    const uint NameTable = 0x656D616E; // "name"
    const uint Os2Table = 0x322F534F;  // "OS/2"
    /// <summary>
    /// Used only by Simplify, which catches a missing entry point and returns null.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int LCMapStringEx(string locale, uint flags, string source, int sourceLength,
      StringBuilder destination, int destinationLength, IntPtr version, IntPtr reserved, IntPtr sortHandle);

    /// <summary>
    /// Only stores the path; no font work happens until EnsureCatalog runs from Run.
    /// </summary>
    public FontMatcher(string illustratorPath = null) {
      hostPath = illustratorPath;
    }

    // ---------------- 字体目录 ----------------

    static int U16(byte[] b, int n) { return b[n] * 256 + b[n + 1]; }

    // OpenType name 表的 NameID 6 是最适合用于界面的 PostScript 名。
    // Windows 平台优先于 Macintosh。
    static string NameRecord(byte[] b, int id) {
      // Reads the name table header (record count at offset 2, string storage offset at 4), then
      // 12-byte records from offset 6, with the platform at +0, name id at +6, length at +8 and
      // string offset at +10. Example: count 2 puts the records at 6 and 18. A record running past
      // the buffer stops the scan; a string running past it is skipped. Returns null for under 6
      // bytes or no matching id.
      if (b == null || b.Length < 6) return null;
      int count = U16(b, 2), storage = U16(b, 4);
      string latin = null;
      for (int i = 0; i < count; i++) {
        int n = 6 + 12 * i;
        if (n + 12 > b.Length) break;
        if (U16(b, n + 6) != id) continue;
        int length = U16(b, n + 8), at = storage + U16(b, n + 10), platform = U16(b, n);
        if (at + length > b.Length) continue;
        // Platforms 0 and 3 are decoded as big-endian UTF-16, any other platform as ASCII, with
        // trailing NULs trimmed.
        var text = (platform == 0 || platform == 3 ? Encoding.BigEndianUnicode : Encoding.ASCII)
          .GetString(b, at, length).TrimEnd(new char[] { (char)0 });
        // The first platform 3 match is returned at once; otherwise the last non-3 match is kept,
        // so platform 0 text can still win when no platform 3 record exists.
        if (platform == 3) return text;
        latin = text;
      }
      return latin;
    }

    /// <summary>
    /// Lowercases and drops whitespace, hyphens and underscores so spellings compare equal: "Semi
    /// Bold", "semi-bold" and "Semi_Bold" all give "semibold". Null becomes "".
    /// </summary>
    static string StyleKey(string s) {
      return new string((s ?? "").ToLowerInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '_').ToArray());
    }

    // Illustrator 的 Typekit 字体位于应用程序目录。DirectWrite 目录刷新后不一定包含它们。
    List<Tuple<string, string, Face>> IllustratorFonts() {
      // Walks from the host's directory up to the root and scans only the nearest ancestor holding
      // Required/Fonts. Faces without a family name are skipped, a missing style becomes
      // "Regular", and weight comes from the OS/2 table or 400. A failing file is skipped
      // silently; an IO or access error during the walk ends it with what was collected.
      var ret = new List<Tuple<string, string, Face>>();
      if (string.IsNullOrEmpty(hostPath)) return ret;
      try {
        string search = Path.GetDirectoryName(hostPath);
        for (var dir = new DirectoryInfo(search); dir != null; dir = dir.Parent) {
          string fonts = Path.Combine(dir.FullName, "Required", "Fonts");
          if (!Directory.Exists(fonts)) continue;
          foreach (string file in Directory.GetFiles(fonts)) {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext != ".otf" && ext != ".ttf" && ext != ".ttc" && ext != ".otc") continue;
            try {
              DWrite.IFontFile f;
              if (DWrite.Factory.CreateFontFileReference(file, IntPtr.Zero, out f) < 0) continue;
              bool supported; int fileType, faceType; uint count;
              if (f.Analyze(out supported, out fileType, out faceType, out count) < 0 || !supported) continue;
              // At most 64 faces are read from one collection file.
              for (uint i = 0; i < count && i < 64; i++) {
                DWrite.IFontFace face;
                if (DWrite.Factory.CreateFontFace(faceType, 1, new[] { f }, i, DWrite.SimulationNone, out face) < 0) continue;
                var names = DWrite.Table(face, NameTable); var os2 = DWrite.Table(face, Os2Table);
                string psName = NameRecord(names, 6), family = NameRecord(names, 1), style = NameRecord(names, 2);
                if (!string.IsNullOrEmpty(family))
                  ret.Add(Tuple.Create(psName, string.IsNullOrEmpty(style) ? "Regular" : style,
                    new Face(face) { Family = family, Weight = os2 != null && os2.Length > 6 ? U16(os2, 4) : 400 }));
              }
            } catch (Exception) { }
          }
          // Reached only after a fonts folder existed, so higher ancestors are never searched.
          break;
        }
      } catch (IOException) {
      } catch (UnauthorizedAccessException) { }
      return ret;
    }

    /// <summary>
    /// Builds the name→face map and the style-key list once; a null catalog marks it as not built.
    /// </summary>
    void EnsureCatalog() {
      if (catalog != null) return;
      var map = new Dictionary<string, Face>(StringComparer.Ordinal);
      var styles = new List<KeyValuePair<string, Face>>();
      var postscript = new List<Tuple<string, string, Face>>();

      DWrite.IFontCollection systemFonts;
      // Throws if the system collection is unavailable; catalog stays null, so the next call tries
      // again.
      Marshal.ThrowExceptionForHR(DWrite.Factory.GetSystemFontCollection(out systemFonts, false));
      uint families = systemFonts.GetFontFamilyCount();
      for (uint i = 0; i < families; i++) {
        DWrite.IFontFamily family;
        if (systemFonts.GetFontFamily(i, out family) < 0 || family == null) continue;
        uint count = family.GetFontCount();
        for (uint j = 0; j < count; j++) {
          DWrite.IFont font;
          if (family.GetFont(j, out font) < 0 || font == null) continue;
          try {
            // 合成粗体/斜体不是独立匹配目标。
            if (font.GetSimulations() != DWrite.SimulationNone) continue;

            // 11：Win32 家族名
            var names = DWrite.Strings(font, 11, false);
            // Families whose Win32 name starts with '@' are skipped, as are fonts with no family
            // name.
            if (names.Count == 0 || names[0].StartsWith("@", StringComparison.Ordinal)) continue;

            // 12：Win32 子族名
            var faceNames = DWrite.Strings(font, 12, true);
            if (faceNames.Count == 0) faceNames.Add("Regular");
            var face = new Face(font) { Family = names[0], Weight = font.GetWeight() };
            var sourceFace = face.Get();
            // The raw name table's PostScript name is preferred; DirectWrite's informational
            // string is only the fallback.
            string psName = sourceFace == null ? null : NameRecord(DWrite.Table(sourceFace, NameTable), 6);
            if (string.IsNullOrEmpty(psName)) {
              // 17：PostScript 名
              var postscriptNames = DWrite.Strings(font, 17, false);
              psName = postscriptNames.Count > 0 ? postscriptNames[0] : null;
            }
            // 14：排版子族名
            var subfamilies = DWrite.Strings(font, 14, true);
            // The style stored with each PostScript entry is the typographic subfamily when
            // present, else the first Win32 subfamily; it is used only to rename clashing names
            // below.
            if (!string.IsNullOrEmpty(psName))
              postscript.Add(Tuple.Create(psName, subfamilies.Count > 0 ? subfamilies[0] : faceNames[0], face));

            // Every combination of localized family name and face name gets its own key, so one
            // face can appear several times in styled.
            foreach (string familyName in names)
              foreach (string style in faceNames)
                styles.Add(new KeyValuePair<string, Face>(StyleKey(familyName) + "|" + StyleKey(style), face));
          } catch (Exception) { }
        }
      }

      // Extra fonts are appended after system fonts, so with first-wins insertion a system face
      // keeps any name both share.
      foreach (var extra in IllustratorFonts()) {
        if (!string.IsNullOrEmpty(extra.Item1)) postscript.Add(extra);
        styles.Add(new KeyValuePair<string, Face>(StyleKey(extra.Item3.Family) + "|" + StyleKey(extra.Item2), extra.Item3));
      }
      // A PostScript name counts as duplicated only when it is shared by faces of more than one
      // distinct family; repeats inside one family are not renamed.
      var duplicates = new HashSet<string>(postscript.GroupBy(x => x.Item1)
        .Where(g => g.Select(x => x.Item3.Family).Distinct().Count() > 1).Select(g => g.Key), StringComparer.Ordinal);
      foreach (var item in postscript) {
        string key = item.Item1;
        if (duplicates.Contains(key)) {
          // Renames to the part before the first hyphen plus the style without spaces, adding -2,
          // -3… on collision. Example: two "Foo-Bold" faces with style "Bold" become "Foo-Bold"
          // and "Foo-Bold-2".
          string disambiguated = key.Split('-')[0] + "-" + item.Item2.Replace(" ", "");
          key = disambiguated; int suffix = 2;
          while (map.ContainsKey(key)) key = disambiguated + "-" + (suffix++).ToString();
        }
        // For names that are not renamed, the first face seen wins.
        if (!map.ContainsKey(key)) map[key] = item.Item3;
      }
      // Both fields are assigned together at the end, so an exception earlier leaves the catalog
      // unbuilt.
      styled = styles; catalog = map;
    }

    /// <summary>
    /// Needs EnsureCatalog first, since styled is null before it. Pass one wants family|style
    /// exactly; pass two treats the style as part of the family name with a regular, normal or
    /// empty style. Example: "Foo" + "Light" tries "foo|light", then "foolight|regular". The first
    /// hit in list order wins, so system fonts come before extra ones; null if neither pass
    /// matches.
    /// </summary>
    Face Lookup(string family, string style) {
      string exact = StyleKey(family + style), famOnly = StyleKey(family), styOnly = StyleKey(style);
      foreach (var kv in styled) {
        var p = kv.Key.Split('|');
        if (p[0] == famOnly && p[1] == styOnly) return kv.Value;
      }
      // 样式名并入族名时，按“族名+样式”查找该族的常规样式。
      foreach (var kv in styled) {
        var p = kv.Key.Split('|');
        if (p[0] == exact && (p[1] == "regular" || p[1] == "normal" || p[1] == "")) return kv.Value;
      }
      return null;
    }

    /// <summary>
    /// Returns one entry per UTF-16 code unit; empty text gives an empty array even when the face
    /// cannot be created. Null means no face or a failed lookup.
    /// </summary>
    static ushort[] Glyphs(Face font, string text) {
      var result = new ushort[text.Length];
      if (text.Length == 0) return result;
      var face = font.Get();
      if (face == null) return null;
      var code = new uint[text.Length];
      for (int i = 0; i < text.Length; i++)
        code[i] = char.IsSurrogate(text[i]) ? 0u : text[i];
      try {
        if (face.GetGlyphIndices(code, (uint)code.Length, result) < 0) return null;
      } catch (Exception) {
        return null;
      }
      for (int i = 0; i < result.Length; i++)
        if (result[i] == 0 || code[i] == 0) result[i] = 0xFFFF;
      return result;
    }

    static bool HasGlyph(Face font, int scalar) {
      // Only BMP scalars can be tested; anything above is reported as absent.
      if (scalar > 0xFFFF) return false;
      var glyphs = Glyphs(font, ((char)scalar).ToString());
      return glyphs != null && glyphs[0] != 0xFFFF;
    }

    // 逐 scalar 取字形，缺字时先找形近字符。
    // 对于 CJK 文本，缺失的汉字可有限地以全角空格补偿；缺失字母或数字时放弃该字体。
    static ushort[] Renderable(Face font, string text) {
      // Walks scalars while indexing the per-code-unit glyph array with a separate counter, two
      // units for supplementary scalars, which are always treated as missing.
      var values = MatchCore.Scalars(text).ToList();
      int han = values.Count(MatchCore.IsHan);
      int corrected = 0;
      bool visible = false;
      var renderable = new List<ushort>();
      var native = Glyphs(font, text);
      if (native == null) return null;
      int code = 0;
      foreach (int value in values) {
        int units = value > 0xFFFF ? 2 : 1;
        ushort glyph = units == 1 ? native[code] : (ushort)0xFFFF; code += units;
        if (glyph != 0xFFFF) { renderable.Add(glyph); if (!char.IsWhiteSpace((char)value)) visible = true; continue; }
        // FirstOrDefault on an int array yields 0 when the font has no group member, which the
        // alternate > 0 test below catches.
        var lookalike = Lookalikes.FirstOrDefault(g => g.Contains(value));
        int alternate = lookalike == null ? -1 : lookalike.FirstOrDefault(c => HasGlyph(font, c));
        if (lookalike != null && alternate > 0) {
          renderable.Add(Glyphs(font, ((char)alternate).ToString())[0]); visible = true;
        } else if (MatchCore.IsHan(value) && han >= 4 && corrected < Math.Max(1, han / 6) && HasGlyph(font, 0x3000)) {
          corrected++; renderable.Add(Glyphs(font, "　")[0]);
        } else if (MatchCore.LetterOrNumber(value)) {
          return null;
        }
      }
      return visible ? renderable.ToArray() : null;
    }

    /// <summary>
    /// Each row is a group of interchangeable code points; for a missing character, the first
    /// member in row order that the font has is used instead.
    /// </summary>
    static readonly int[][] Lookalikes = {
      new[]{183,0x30FB,8226,8231,8729,8901,65381,903}, new[]{0x2014,0x2015,0x2013,0x2012,0xFF0D,0x2E3A},
      new[]{126,65374,0x301C}, new[]{58,65306}, new[]{44,65292}, new[]{59,65307}, new[]{33,65281},
      new[]{63,65311}, new[]{40,65288}, new[]{41,65289}, new[]{37,65285}, new[]{43,65291} };

    /// <summary>
    /// The returned Path belongs to the caller, which disposes it; every failure path returns null,
    /// and a path with zero width or height is disposed first.
    /// </summary>
    static Drawn Draw(Face face, string text) {
      var glyphs = Renderable(face, text);
      if (glyphs == null || glyphs.Length == 0) return null;
      var fontFace = face.Get();
      if (fontFace == null) return null;
      GraphicsPath path;
      try { path = DWrite.Outline(fontFace, glyphs, Em); }
      catch (Exception) { return null; }
      if (path == null) return null;
      // Flattening to line segments with tolerance 1 lets GetBounds give the tight extent of the
      // outline.
      path.Flatten(null, 1f);
      var b = path.GetBounds();
      if (b.Width <= 0 || b.Height <= 0) { path.Dispose(); return null; }
      return new Drawn { Text = text, Path = path, Bounds = b };
    }

    /// <summary>
    /// The matrix maps the path bounds onto the whole bitmap, scaling each axis on its own, so
    /// callers pick width by aspect ratio to avoid stretching. Example: bounds 2000×800 into 120×48
    /// scales by 0.06 on both axes. Ink is black on white, so low mask values are ink.
    /// </summary>
    static Mask Render(Drawn d, int width, int height) {
      using (var bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb))
      using (var g = Graphics.FromImage(bmp))
      using (var m = new Matrix((float)width / d.Bounds.Width, 0, 0, (float)height / d.Bounds.Height,
             -d.Bounds.X * width / d.Bounds.Width, -d.Bounds.Y * height / d.Bounds.Height)) {
        g.Clear(Color.White); g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.Half;
        g.Transform = m; g.FillPath(Brushes.Black, d.Path);
        return Read(bmp);
      }
    }

    /// <summary>
    /// Produces [character index, left, right] ink spans in Em units for the first-ranked font,
    /// used to cut mixed lines. Scale is Em / UnitsPerEm: a 2048-unit face gives 0.5. Whitespace
    /// and zero-width glyphs still advance but get no span.
    /// </summary>
    static List<double[]> GlyphSpans(Face face, string text) {
      var spans = new List<double[]>();
      var glyphs = Glyphs(face, text);
      var df = face.Get();
      if (glyphs == null || df == null) return spans;
      double scale = Em / face.UnitsPerEm, x = 0;
      for (int i = 0; i < text.Length; i++) {
        // Low surrogates are skipped; the high surrogate's slot was marked missing by Glyphs, so
        // the pair advances by the fallback width.
        if (char.IsLowSurrogate(text[i])) continue;
        bool han = MatchCore.IsHan(text[i]);
        if (glyphs[i] == 0xFFFF) { x += han ? Em : 512; continue; }
        DWrite.GlyphMetrics[] metrics = new DWrite.GlyphMetrics[1];
        try { if (df.GetDesignGlyphMetrics(new[] { glyphs[i] }, 1, metrics, false) < 0) { x += han ? Em : 512; continue; } }
        catch (Exception) { x += han ? Em : 512; continue; }
        double left = metrics[0].LeftSideBearing * scale;
        double right = ((double)metrics[0].AdvanceWidth - metrics[0].RightSideBearing) * scale;
        if (!char.IsWhiteSpace(text[i]) && right > left) spans.Add(new[] { (double)i, x + left, x + right });
        x += metrics[0].AdvanceWidth * scale;
      }
      return spans;
    }

    /// <summary>
    /// Output buffer is the input length plus 8; a zero return or a missing entry point gives null,
    /// which callers replace with the original text. Null or empty input is returned unchanged.
    /// </summary>
    static string Simplify(string text) {
      if (string.IsNullOrEmpty(text)) return text;
      try {
        var output = new StringBuilder(text.Length + 8);
        int n = LCMapStringEx("zh-CN", 0x02000000, text, text.Length, output, output.Capacity,
                              IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        return n > 0 ? output.ToString(0, n) : null;
      } catch (EntryPointNotFoundException) { return null; }
    }

    static byte[] Argb(Bitmap source) {
      // Cloning to 32bpp ARGB lets any source format be read the same way; rows are copied one at
      // a time because Stride can include padding.
      using (var bitmap = source.Clone(new Rectangle(0, 0, source.Width, source.Height), PixelFormat.Format32bppArgb)) {
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
          ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try {
          var pixels = new byte[bitmap.Width * bitmap.Height * 4];
          for (int y = 0; y < bitmap.Height; y++)
            Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), pixels, y * bitmap.Width * 4, bitmap.Width * 4);
          return pixels;
        } finally { bitmap.UnlockBits(data); }
      }
    }
    /// <summary>
    /// Composites a channel over white: value 0 at alpha 128 gives (0 + 255·127) / 255 = 127.
    /// </summary>
    static int OverWhite(byte value, byte alpha) { return (value * alpha + 255 * (255 - alpha)) / 255; }

    static Mask Read(Bitmap source) {
      byte[] pixels = Argb(source), output = new byte[source.Width * source.Height];
      for (int i = 0; i < output.Length; i++) {
        byte alpha = pixels[i * 4 + 3];
        // Averages the three composited channels, so channel order in memory does not matter here.
        output[i] = (byte)((OverWhite(pixels[i * 4], alpha) + OverWhite(pixels[i * 4 + 1], alpha) + OverWhite(pixels[i * 4 + 2], alpha)) / 3);
      }
      return new Mask(source.Width, source.Height, output);
    }

    static byte[] ReadRgba(Bitmap source) {
      byte[] input = Argb(source), output = new byte[input.Length];
      for (int i = 0; i < input.Length; i += 4) {
        byte alpha = input[i + 3];
        // GDI+ stores 32bpp pixels as B, G, R, A in memory; swapping bytes 0 and 2 produces RGBA
        // with alpha forced to 255.
        output[i] = (byte)OverWhite(input[i + 2], alpha); output[i + 1] = (byte)OverWhite(input[i + 1], alpha);
        output[i + 2] = (byte)OverWhite(input[i], alpha); output[i + 3] = 255;
      }
      return output;
    }

    /// <summary>
    /// Writes each gray value into all three channels of a 24bpp bitmap and returns the PNG as
    /// base64 text.
    /// </summary>
    static string Png(Mask mask) {
      using (var bmp = new Bitmap(mask.Width, mask.Height, PixelFormat.Format24bppRgb)) {
        var data = bmp.LockBits(new Rectangle(0, 0, mask.Width, mask.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
        try {
          var row = new byte[Math.Abs(data.Stride)];
          for (int y = 0; y < mask.Height; y++) {
            for (int x = 0; x < mask.Width; x++) {
              byte v = mask.Pixels[y * mask.Width + x];
              row[x * 3] = row[x * 3 + 1] = row[x * 3 + 2] = v;
            }
            Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), row.Length);
          }
        } finally { bmp.UnlockBits(data); }
        using (var ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); return Convert.ToBase64String(ms.ToArray()); }
      }
    }

    // 以文字外接框的纵横比渲染候选，避免拉伸文字。
    static int Width(RectangleF b, int height, int limit, int least) {
      // Width is aspect ratio × height, capped at limit, then raised to least, so least wins if it
      // exceeds limit. Example: bounds 300×50 at height 48 gives 288; 30×60 gives 24, raised to
      // 32.
      return Math.Max(least, Math.Min(limit, (int)(b.Width / b.Height * height)));
    }
    /// <summary>
    /// Same rule for an int box whose third and fourth entries are its width and height.
    /// </summary>
    static int Width(int[] b, int height, int limit, int least) {
      return Math.Max(least, Math.Min(limit, (int)((double)b[2] / b[3] * height)));
    }

    /// <summary>
    /// Wraps one face: Get creates the DirectWrite face from the font at most once under the lock,
    /// and tried stops a failed creation from being retried. The second constructor takes a face
    /// that already exists and marks it tried.
    /// </summary>
    sealed class Face {
      public string Family;
      public int Weight;
      readonly DWrite.IFont font;
      DWrite.IFontFace face;
      bool tried;
      float unitsPerEm;
      readonly object gate = new object();

      public Face(DWrite.IFont font) {
        this.font = font;
      }

      public Face(DWrite.IFontFace face) {
        this.face = face;
        tried = true;
      }

      public DWrite.IFontFace Get() {
        lock (gate) {
          if (!tried) {
            tried = true;
            try {
              DWrite.IFontFace created;
              if (font.CreateFontFace(out created) >= 0) face = created;
            } catch (Exception) { face = null; }
          }
          return face;
        }
      }

      /// <summary>
      /// Zero marks the value as not computed yet; when no face or a non-positive value is
      /// available, 1000 is cached.
      /// </summary>
      public float UnitsPerEm {
        get {
          lock (gate) {
            if (unitsPerEm == 0) {
              var fontFace = Get();
              var metrics = default(DWrite.FontMetrics);
              if (fontFace != null) fontFace.GetMetrics(out metrics);
              unitsPerEm = metrics.DesignUnitsPerEm <= 0 ? 1000 : metrics.DesignUnitsPerEm;
            }
            return unitsPerEm;
          }
        }
      }
    }

    /// <summary>
    /// A rendered outline with its text and flattened bounds; the Path must be disposed by whoever
    /// called Draw.
    /// </summary>
    sealed class Drawn {
      public string Text;
      public GraphicsPath Path;
      public RectangleF Bounds;
    }

    sealed class Best {
      public string Name;
      public double Score;
      public Mask Mask;
    }
    /// <summary>
    /// Count is how many candidates scored in the coarse pass, Original is the 48px normalized
    /// target, and Reading is the text variant that scored best for the top candidate.
    /// </summary>
    sealed class Comparison { public List<Best> Best; public int Count; public Mask Original; public string Reading; }

    /// <summary>
    /// Half the processors, at most 4 and at least 1: 16 cores give 4, 2 cores give 1.
    /// </summary>
    static readonly ParallelOptions Cores = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2)) };

    /// <summary>
    /// Throws for 0 or more than 20 lines. fontStyles is kept only when it has one entry per font;
    /// the photo flag is on only for a boolean true.
    /// </summary>
    public object Match(string imagePath, Dictionary<string, object> request, Action<object> progress) {
      var families = Json.Array(request, "fonts").Select(x => x as string).ToArray();
      var lines = Json.Array(request, "lines");
      if (lines.Length < 1 || lines.Length > 20) throw new Exception("每次最多匹配 20 行。");
      // 旧调用没有风格信息；数量不一致时明确退回纯 PostScript 名匹配，不伪造样式。
      object rawStyles;
      var styles = request.TryGetValue("fontStyles", out rawStyles) && rawStyles != null && !(rawStyles is string)
        ? Json.Array(request, "fontStyles") : new object[0];
      if (styles.Length != families.Length) styles = new object[0];

      var owner = Process.GetCurrentProcess();
      ProcessPriorityClass old = ProcessPriorityClass.Normal;
      // Priority is lowered for the whole run and restored in finally; a failure to read or set it
      // is ignored.
      try { old = owner.PriorityClass; owner.PriorityClass = ProcessPriorityClass.BelowNormal; }
      catch (Exception) { }
      try {
        return Run(imagePath, families, styles, lines, progress,
          request.ContainsKey("photo") && request["photo"] is bool && (bool)request["photo"]);
      } finally { try { owner.PriorityClass = old; } catch (Exception) { } }
    }

    /// <summary>
    /// Requested names are deduplicated; each resolves by exact catalog name first, else by a
    /// two-item [family, style] pair through Lookup. Unresolved names are dropped, and only the
    /// resolved count is reported.
    /// </summary>
    object Run(string imagePath, string[] requested, object[] styles, object[] lines, Action<object> progress, bool photo) {
      EnsureCatalog();

      var resolved = new List<KeyValuePair<string, Face>>(); var seen = new HashSet<string>();
      var families = new Dictionary<string, string>();
      for (int i = 0; i < requested.Length; i++) {
        string name = requested[i];
        if (string.IsNullOrEmpty(name) || !seen.Add(name)) continue;
        string[] style = i < styles.Length && styles[i] is System.Collections.IEnumerable
          ? ((System.Collections.IEnumerable)styles[i]).Cast<object>().Select(o => o as string).ToArray() : null;
        Face face;
        if (catalog.TryGetValue(name, out face)) {
          resolved.Add(new KeyValuePair<string, Face>(name, face));
          // The display family is the request's style family when a two-item pair was given, else
          // the face's own family; same-family tie-breaks below compare these strings.
          families[name] = style != null && style.Length == 2 && !string.IsNullOrEmpty(style[0]) ? style[0] : face.Family;
        } else if (style != null && style.Length == 2 &&
                   (face = Lookup(style[0], style[1])) != null) {
          resolved.Add(new KeyValuePair<string, Face>(name, face));
          families[name] = style[0];
        }
      }
      var indexOf = new Dictionary<string, int>(); for (int i = 0; i < resolved.Count; i++) indexOf[resolved[i].Key] = i;
      byte[] colour = null; Mask source;
      // A grayscale mask is always read; RGBA is read only in photo mode, and a non-null colour
      // later stands for photo mode.
      using (var bitmap = new Bitmap(imagePath)) { source = Read(bitmap); if (photo) colour = ReadRgba(bitmap); }
      int width = source.Width, height = source.Height;

      // The arguments are the ink crop, the text, an optional list of resolved indexes to limit
      // candidates, and the line and stage numbers for progress. Returns null when the crop has no
      // ink box.
      Func<Mask, string, int[], int, int, int, Comparison> compare = (crop, text, only, line, stage, stages) => {
        var bounds = crop.Tight(); if (bounds == null) return null;
        int tw = Width(bounds, 48, 960, 32);
        var target = crop.Normalize(bounds, tw, 48);
        // Shrinks a 96px-high mask to 48px with half its width, at least 16, so 96px reflow
        // results compare at the 48px scale.
        Func<Mask, Mask> half = m => m.Normalize(MatchCore.Whole(m), Math.Max(16, m.Width * 48 / 96), 48);
        // 再以 96px 比较墨迹段，用来识别字距不同的同一字形。
        var target96 = crop.Normalize(bounds, Width(bounds, 96, 1920, 32), 96);
        var targetRuns = MatchCore.InkRuns(target96); var targetHalf = half(target96);
        // 去掉空隙后的目标，用于与同样去掉空隙的候选比较。
        var gaplessTarget = MatchCore.Compacted(target96); if (gaplessTarget != null) gaplessTarget = half(gaplessTarget);
        var texts = MatchCore.Variants(text, Simplify);
        var gaplessCoarse = MatchCore.Compacted(crop.Normalize(bounds, Width(bounds, 48, 960, 32), 48));

        var preliminary = new List<Tuple<int, double>>(); int found = 0;
        var order = only ?? Enumerable.Range(0, resolved.Count).ToArray(); var slots = new double[order.Length];
        int looked = 0;
        object progressLock = new object();
        // Coarse pass over all, or only the given, candidates: each text variant is overlapped at
        // 48px height, plain and with gaps removed, keeping the best. A score of -1 means no
        // variant could be drawn.
        Parallel.For(0, order.Length, Cores, k => {
          int index = order[k]; double score = -1;
          foreach (string value in texts) {
            Drawn drawn = null;
            try {
              if ((drawn = Draw(resolved[index].Value, value)) == null) continue;
              var rendered = Render(drawn, Width(drawn.Bounds, 48, 960, 16), 48);
              double result = MatchCore.Overlap(target, rendered.Normalize(MatchCore.Whole(rendered), target.Width, 48));
              var compact = MatchCore.Compacted(rendered);
              if (gaplessCoarse != null && compact != null)
                result = Math.Max(result, MatchCore.Overlap(gaplessCoarse, compact.Normalize(MatchCore.Whole(compact), gaplessCoarse.Width, 48)));
              if (result > score) score = result;
            } catch (ArgumentException) { } catch (ExternalException) { }
            finally { if (drawn != null) drawn.Path.Dispose(); }
          }
          // Each iteration writes only its own slot, so the parallel loop needs no lock;
          // preliminary is built in order afterwards.
          slots[k] = score;
          // 每比较 100 个候选报告一次进度，避免逐个回报。
          if (only == null) {
            int done = Interlocked.Increment(ref looked);
            // Progress counts through all stages: stage 1 of 3 with 500 fonts and 200 done reports
            // 700 of 1500.
            if (done % 100 == 0)
              lock (progressLock) progress(new { type = "progress", line = line + 1, lines = lines.Length, done = stage * resolved.Count + done, total = stages * resolved.Count });
          }
        });
        for (int k = 0; k < order.Length; k++) if (slots[k] >= 0) { found++; preliminary.Add(Tuple.Create(order[k], slots[k])); }
        var best = new List<Best>();
        // 记录每个候选得分最高的读法。
        var finalReadings = new Dictionary<string, string>();
        // Only the 80 best coarse scores go through the costly pass.
        var finalists = preliminary.OrderByDescending(c => c.Item2).Take(80).ToArray();
        var tops = new Best[finalists.Length]; var topReadings = new string[finalists.Length];
        Parallel.For(0, finalists.Length, Cores, n => {
          var candidate = finalists[n]; string name = resolved[candidate.Item1].Key; Best top = null; string topReading = null;
          foreach (string value in texts) {
            Drawn drawn = null;
            try {
              drawn = Draw(resolved[candidate.Item1].Value, value); if (drawn == null) continue;
              var rendered = Render(drawn, tw, 48);
              // 照片中的笔画粗细和模糊程度与渲染结果不同，因此另试加粗以及缩小后再放大的渲染。
              double score = -1;
              // Photo mode tries six render styles, normal or emboldened at full, half or
              // one-third resolution; other images use only the plain render.
              foreach (var weight in photo ? new[]{ Tuple.Create(false, 1.0), Tuple.Create(true, 1.0), Tuple.Create(false, 0.5), Tuple.Create(true, 0.5), Tuple.Create(false, 0.34), Tuple.Create(true, 0.34) } : new[]{ Tuple.Create(false, 1.0) }) {
                bool bold = weight.Item1; double low = weight.Item2;
                Func<int, int, Mask> weighted = (w, h) => {
                  // Low resolution renders at the scaled size, at least 4px, then stretches back
                  // up, blurring strokes. Example: tw 200 at 0.34 renders 68×16, then normalizes
                  // to 200×48.
                  Mask current = low < 1 ? Render(drawn, Math.Max(4, (int)Math.Round(w * low, MidpointRounding.AwayFromZero)),
                    Math.Max(4, (int)Math.Round(h * low, MidpointRounding.AwayFromZero))).Normalize(MatchCore.Whole(Render(drawn, Math.Max(4, (int)Math.Round(w * low, MidpointRounding.AwayFromZero)), Math.Max(4, (int)Math.Round(h * low, MidpointRounding.AwayFromZero)))), w, h) : Render(drawn, w, h);
                  return bold ? MatchCore.Emboldened(current) : current;
                };
                var normalRender = low < 1 ? weighted(tw, 48) : (bold ? MatchCore.Emboldened(rendered) : rendered);
                // The result is the maximum of four scores: plain similarity, run reflow,
                // Forgiving less 0.02, and gap-free similarity less 0.03.
                score = Math.Max(score, Mask.Similarity(target, normalRender));
                var rendered96 = weighted(Width(drawn.Bounds, 96, 1920, 32), 96);
                var runs96 = MatchCore.InkRuns(rendered96);
                // 墨迹段数不同时，合并多余的段后按目标的段位置重排候选。
                var mergedRuns = MatchCore.Merged(runs96, targetRuns.Count) ?? (MatchCore.Merged(targetRuns, runs96.Count) != null ? runs96 : null);
                // The reference runs always end up with the same count as mergedRuns, merged from
                // the target's runs when needed.
                var comparedRuns = mergedRuns == null ? null : mergedRuns.Count == targetRuns.Count ? targetRuns : MatchCore.Merged(targetRuns, mergedRuns.Count);
                if (mergedRuns != null && comparedRuns != null) {
                  var reflowed = half(MatchCore.Reflow(rendered96, mergedRuns, target96.Width, comparedRuns));
                  score = Math.Max(score, Mask.Similarity(targetHalf, reflowed));
                  var boundedScore = MatchCore.Forgiving(targetHalf, reflowed, mergedRuns, comparedRuns, (double)targetHalf.Width / target96.Width); if (boundedScore != null) score = Math.Max(score, boundedScore.Value - 0.02);
                }
                var compact = MatchCore.Compacted(rendered96);
                if (gaplessTarget != null && compact != null)
                  score = Math.Max(score, Mask.Similarity(gaplessTarget, compact.Normalize(MatchCore.Whole(compact), gaplessTarget.Width, gaplessTarget.Height)) - 0.03);
              }
              // The stored mask is the plain 48px render, even when a bold or blurred variant gave
              // the score.
              if (score >= 0 && (top == null || score > top.Score)) { top = new Best { Name = name, Score = score, Mask = rendered }; topReading = value; }
            } catch (ArgumentException) { } catch (ExternalException) { }
            finally { if (drawn != null) drawn.Path.Dispose(); }
          }
          tops[n] = top; topReadings[n] = topReading;
        });
        // Keeps a sorted top five: a finalist joins only while fewer than five are held or when it
        // beats the fifth. Its reading is recorded even if it is evicted later.
        for (int n = 0; n < finalists.Length; n++) { var name = resolved[finalists[n].Item1].Key; var t = tops[n]; var reading = topReadings[n]; if (t != null && (best.Count < 5 || t.Score > best[best.Count-1].Score)) { finalReadings[name] = reading; best.Add(t); best = best.OrderByDescending(b => b.Score).Take(5).ToList(); } }
        string topFamily;
        // 与首选分差在 0.03 内的同族候选，再以 160px 整行重排比较一次，只调整它们之间的分数。
        if (best.Count > 0 && families.TryGetValue(best[0].Name, out topFamily)) {
          var first = best[0];
          // Only candidates within 0.03 of the first that share its display family take part.
          var pair = best.Where(b => b.Score >= first.Score - 0.03 && families.ContainsKey(b.Name) && families[b.Name] == topFamily).ToList();
          if (pair.Count >= 2) {
            var full = crop.Normalize(bounds, Width(bounds, 160, 3840, 32), 160);
            var fullRuns = MatchCore.InkRuns(full); var scores = new List<Tuple<string, double>>();
            foreach (var b in pair) {
              int ai; string reading;
              if (!indexOf.TryGetValue(b.Name, out ai) || !finalReadings.TryGetValue(b.Name, out reading)) continue;
              Drawn one = null;
              try {
                if ((one = Draw(resolved[ai].Value, reading)) == null) continue;
                var candidate = Render(one, Width(one.Bounds, 160, 3840, 32), 160);
                var liveRuns = MatchCore.InkRuns(candidate);
                var fullLive = MatchCore.Merged(liveRuns, fullRuns.Count) ?? (MatchCore.Merged(fullRuns, liveRuns.Count) != null ? liveRuns : null);
                var fullRef = fullLive == null ? null : fullLive.Count == fullRuns.Count ? fullRuns : MatchCore.Merged(fullRuns, fullLive.Count);
                if (fullLive == null || fullRef == null) continue;
                var reflowed = MatchCore.Reflow(candidate, fullLive, full.Width, fullRef);
                scores.Add(Tuple.Create(b.Name, (b.Score + Mask.Similarity(full, reflowed)) / 2));
              } catch (ArgumentException) { continue; } catch (ExternalException) { continue; }
              finally { if (one != null) one.Path.Dispose(); }
            }
            // Scores are replaced only if every pair member was reflowed; the best keeps the
            // first's score and the others drop by their gap. Example: first 0.90, averages 0.85
            // and 0.88 become 0.87 and 0.90.
            if (scores.Count == pair.Count) {
              double maxPair = scores.Max(s => s.Item2), originalScore = first.Score;
              foreach (var s in scores) pair.First(x => x.Name == s.Item1).Score = originalScore - (maxPair - s.Item2);
              best = best.OrderByDescending(b => b.Score).ToList();
            }
          }
        }
        // 照片中同族两候选分差极小时，把字重较细的一个排在前面。
        if (colour != null && best.Count >= 2 && indexOf.TryGetValue(best[0].Name, out _) &&
            indexOf.TryGetValue(best[1].Name, out _) && families.ContainsKey(best[0].Name) && families.ContainsKey(best[1].Name) &&
            families[best[0].Name] == families[best[1].Name] && best[0].Score - best[1].Score <= 0.012) {
          // Example: 0.801 at weight 700 and 0.795 at weight 400 are swapped so the lighter face
          // leads.
          int a = indexOf[best[0].Name], b = indexOf[best[1].Name];
          if (resolved[b].Value.Weight < resolved[a].Value.Weight) { var t = best[0]; best[0] = best[1]; best[1] = t; }
        }
        return new Comparison { Best = best, Count = found, Original = target, Reading = best.Count > 0 && finalReadings.TryGetValue(best[0].Name, out var chosen) ? chosen : null };
      };
      // Candidates with an unknown display family get an empty family string.
      Func<List<Best>, object[]> send = b => b.Select(x => (object)new { name = x.Name, family = families.ContainsKey(x.Name) ? families[x.Name] : "", score = x.Score, png = Png(x.Mask) }).ToArray();
      var result = new List<object>();
      for (int line = 0; line < lines.Length; line++) {
        var item = (Dictionary<string, object>)lines[line];
        string text = Json.String(item, "text") ?? "";
        double x, y, w, h;
        try { x = Json.Number(item, "x"); y = Json.Number(item, "y"); w = Json.Number(item, "width"); h = Json.Number(item, "height"); }
        catch (Exception) { x = y = w = h = 0; }
        // Empty text, text over 120 characters or a non-positive box gives an error entry;
        // unreadable coordinates become zero and land here too.
        if (text.Length == 0 || text.Length > 120 || w <= 0 || h <= 0) {
          result.Add(new { index = line, candidates = new object[0], count = 0, original = "", error = "单行最多 120 字，请分段匹配。" });
          continue;
        }
        bool vertical = item.ContainsKey("vertical") && item["vertical"] is bool && (bool)item["vertical"];
        // Padding is based on line thickness in pixels, the box's width for vertical lines and its
        // height otherwise: 20% added above and below, 10% on the left and right.
        double extension = vertical ? w * width : h * height;
        int lead = (int)(extension * .2), side = (int)(extension * .1);
        // Coordinates are fractions of the image with y measured from the bottom. Example:
        // 1000×500 image, x .1, y .2, w .5, h .1 gives left 95, top 340, right 605, bottom 410.
        int left = Math.Max(0, (int)(x * width) - side), top = Math.Max(0, (int)((1 - y - h) * height) - lead);
        int right = Math.Min(width, (int)Math.Ceiling((x + w) * width) + side), bottom = Math.Min(height, (int)Math.Ceiling((1 - y) * height) + lead);
        // A box outside the image throws and aborts the whole request, not just this line.
        if (right <= left || bottom <= top) throw new Exception("文字行坐标超出图片。");
        Mask lineMask;
        if (colour != null) {
          lineMask = MatchCore.InkMask(colour, width, left, top, right, bottom);
        } else {
          var data = new byte[(right - left) * (bottom - top)];
          // Copies the crop row by row out of the full grayscale mask.
          for (int yy = top; yy < bottom; yy++) Buffer.BlockCopy(source.Pixels, yy * width + left, data, (yy - top) * (right - left), right - left);
          lineMask = new Mask(right - left, bottom - top, data);
        }
        // 竖排行按文本流取列；横排切断贴边相邻墨水并保留真实外接框。
        var crop = vertical ? MatchCore.Columnar(lineMask) : MatchCore.IsolatedLine(lineMask);
        var pieces = MatchCore.Segments(text);
        bool mixed = MatchCore.IsMixed(pieces);
        Dictionary<int, int[]> pdfPieces = null;
        object pdfAvailable;
        if (item.TryGetValue("chars", out pdfAvailable) && pdfAvailable is System.Collections.IEnumerable && !(pdfAvailable is string)) {
          pdfPieces = new Dictionary<int, int[]>();
          // 字符级边界：每项 4 个数，第 1 个是字符下标，第 3、4 个是相对图片宽度的左右坐标。
          foreach (object value in (System.Collections.IEnumerable)pdfAvailable) {
            var array = value as System.Collections.IEnumerable;
            var values = array == null ? null : array.Cast<object>().ToArray();
            if (values == null || values.Length != 4) continue;
            if (values.Any(v => v == null || v is string || v is bool)) continue;
            var coordinates = values.Select(v => Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            if (coordinates.Any(v => double.IsNaN(v) || double.IsInfinity(v))) continue;
            // A later entry with the same index overwrites an earlier one. Example: 0.25 in a
            // 1000px-wide image with left 95 gives x 155 inside the crop.
            pdfPieces[(int)coordinates[0]] = new[] { (int)(coordinates[2] * width) - left, (int)(coordinates[3] * width) - left };
          }
          if (pdfPieces.Count == 0) pdfPieces = null;
        }
        // 进度阶段数：混合行为 3 加上同类片段数（仅在 8 段以内时计入）。
        int stages = mixed ? 3 + (pieces.Count <= 8 ? pieces.GroupBy(s => s.Script).Where(g => g.Count() >= 2)
          .Sum(g => g.Count()) : 0) : 1;
        var comparison = compare(crop, text, null, line, 0, stages);
        if (comparison == null) { result.Add(new { index = line, candidates = new object[0], count = 0, original = "", error = "没有找到可比较的字形。" }); continue; }
        var best = comparison.Best;
        // 混合行按整行首选字体的字形位置切出片段，再按文字类别分别比较。
        List<object> segments = null;
        string sameReading = null, simplifiedText = null; MatchCore.Cut segmentCut = null;
        // Segmentation uses glyph spans from the font ranked first for the whole line, plus
        // character boxes when supplied.
        if (mixed && best.Count > 0 && indexOf.TryGetValue(best[0].Name, out int wholeIndex))
          segmentCut = MatchCore.SegmentPieces(crop, pieces, GlyphSpans(resolved[wholeIndex].Value, text), pdfPieces);
        if (segmentCut != null) {
          var pieceList = segmentCut.Pieces;
          Func<List<MatchCore.Piece>, Mask> mask = list => MatchCore.JoinedMask(crop, segmentCut.Bounds, list);
          Func<List<MatchCore.Piece>, string> join = list => string.Join(" ", list.Select(pc => pc.Segment.Text));
          // Resolved indexes of candidates within 0.01 of the top score, used to limit later
          // comparisons.
          Func<List<Best>, int[]> allowed = bs => bs.Where(b => b.Score >= bs[0].Score - .01 && indexOf.ContainsKey(b.Name)).Select(b => indexOf[b.Name]).ToArray();
          bool allowMix = pieceList.Count <= 8;
          // Each call moves to the next progress stage, capped at the last.
          int stage = 1; Func<List<MatchCore.Piece>, Comparison> byPieces = list => compare(mask(list), join(list), null, line, Math.Min(stage++, stages - 1), stages);
          var groups = new List<Tuple<MatchCore.Script, List<MatchCore.Piece>, Comparison>>(); bool ok = true;
          // 先比较汉字片段，再比较拉丁片段；任一类没有结果时不分段。
          foreach (var kind in new[] { MatchCore.Script.Han, MatchCore.Script.Latin }) {
            var scriptPieces = pieceList.Where(pc => pc.Segment.Script == kind).ToList();
            Comparison piece = scriptPieces.Count == 0 ? null : byPieces(scriptPieces);
            // Either script having no pieces or no candidates cancels segmentation for the line.
            if (piece == null || piece.Best.Count == 0) { ok = false; break; }
            var whole = new List<Tuple<MatchCore.Piece, Comparison>>(); bool splitBetter = false;
            // Splitting is judged only when at most 8 pieces exist and this script has at least
            // two.
            if (allowMix && scriptPieces.Count >= 2) {
              var wholeAllowed = allowed(piece.Best); var direct = new List<double>();
              foreach (var p in scriptPieces) {
                var ownWhole = byPieces(new List<MatchCore.Piece> { p });
                if (ownWhole == null || ownWhole.Best.Count == 0) continue;
                whole.Add(Tuple.Create(p, ownWhole));
                // Only pieces with at least 2 non-space scalars for Han, or 3 for Latin, are
                // scored against the group's leading fonts.
                if (MatchCore.Scalars(p.Segment.Text).Count(v => v > 0xFFFF || !char.IsWhiteSpace((char)v)) >= (kind == MatchCore.Script.Han ? 2 : 3)) {
                  direct.Add(ownWhole.Best[0].Score);
                  var pieceResult = compare(mask(new List<MatchCore.Piece> { p }), p.Segment.Text, wholeAllowed, line, 0, 1);
                  var pieceScore = pieceResult == null || pieceResult.Best.Count == 0 ? 0 : pieceResult.Best[0].Score;
                  string wholeFamily, pieceFamily;
                  families.TryGetValue(ownWhole.Best[0].Name, out wholeFamily); families.TryGetValue(piece.Best[0].Name, out pieceFamily);
                  // A piece argues for splitting when its own best font beats the group's leading
                  // fonts by 0.05 or more and the two best fonts differ in family.
                  if (ownWhole.Best[0].Score - pieceScore >= .05 && wholeFamily != pieceFamily) splitBetter = true;
                }
              }
              // Splitting also wins when the pieces' own best scores average 0.05 above the joined
              // group's best.
              if (direct.Count >= 2 && direct.Sum() / direct.Count - piece.Best[0].Score >= .05) splitBetter = true;
            }
            // The split form is used only if every piece produced its own result.
            if (splitBetter && whole.Count == scriptPieces.Count)
              foreach (var gp in whole) groups.Add(Tuple.Create(kind, new List<MatchCore.Piece> { gp.Item1 }, gp.Item2));
            else groups.Add(Tuple.Create(kind, scriptPieces, piece));
          }
          if (ok) {
            // 取最长的汉字组作为主组，其余组另以主组的候选字体比较。
            if (groups.Any(g => g.Item1 == MatchCore.Script.Latin)) {
              int hi = -1;
              for (int i = 0; i < groups.Count; i++) if (groups[i].Item1 == MatchCore.Script.Han) {
                // The primary Han group has the largest total segment length; on a tie the earlier
                // group stays.
                if (hi >= 0 && groups[i].Item2.Sum(p => p.Segment.Length) <= groups[hi].Item2.Sum(p => p.Segment.Length)) continue;
                hi = i; }
              if (hi >= 0) {
                int[] allowedCjk = allowed(groups[hi].Item3.Best);
                sameReading = groups[hi].Item3.Reading;
                simplifiedText = join(groups[hi].Item2);
                var segmentParts = new List<Tuple<bool, int, object>>();
                for (int group = 0; group < groups.Count; group++) {
                  var part = groups[group]; string partText = join(part.Item2);
                  double? matchedCurrent = null;
                  if (group != hi) {
                    // Other groups are re-compared using only the primary group's leading fonts,
                    // reported as scoreWithCurrentFont.
                    var sameCurrentFont = compare(mask(part.Item2), partText, allowedCjk, line, 0, 1);
                    if (sameCurrentFont != null && sameCurrentFont.Best.Count > 0) matchedCurrent = sameCurrentFont.Best[0].Score;
                  }
                  var showBest = part.Item3.Best;
                  if (part.Item1 == MatchCore.Script.Latin) {
                    // Fonts lacking a glyph for code point 0x4E2D get +0.002 for ordering only;
                    // reported scores are unchanged.
                    Func<string, bool> latinOnly = n => indexOf.ContainsKey(n) && !HasGlyph(resolved[indexOf[n]].Value, 0x4E2D);
                    showBest = showBest.OrderByDescending(b => b.Score + (latinOnly(b.Name) ? .002 : 0)).ToList();
                  }
                  var parsed = part.Item2.Select(pc => new[] { pc.Segment.Start, pc.Segment.Length }).ToArray();
                  segmentParts.Add(Tuple.Create(group == hi, parsed[0][0],
                    (object)new { script = part.Item1 == MatchCore.Script.Han ? "han" : "latin", parts = parsed, text = partText,
                    choices = send(showBest), png = Png(part.Item3.Original), scoreWithCurrentFont = matchedCurrent, currentFontOnly = group == hi }));
                }
                // The primary group comes first, then the rest by their first piece's start.
                segments = segmentParts.OrderBy(f => f.Item1 ? 0 : 1).ThenBy(f => f.Item2).Select(f => f.Item3).ToList();
              }
            }
          }
        }
        // 原文经简体化后长度不变、且比较时采用了简体读法时，报告简体文本。
        string simplified = null;
        string simplifiedCurrent = Simplify(text) ?? text;
        // Simplified text is reported only when simplifying changes the text but not its length,
        // and the chosen reading was the simplified form for the whole line or the primary group.
        if (simplifiedCurrent != text && simplifiedCurrent.Length == text.Length &&
            (comparison.Reading == simplifiedCurrent || (simplifiedText != null && sameReading == (Simplify(simplifiedText) ?? simplifiedText))))
          simplified = simplifiedCurrent;
        // A top score below 0.7 gets the low-similarity note; the other note is attached whenever
        // any candidate exists.
        result.Add(new { index = line, candidates = send(best), count = comparison.Count, original = Png(comparison.Original),
          note = best.Count == 0 ? null : best[0].Score < 0.7 ? "相似度偏低，可能缺少原字体、字距不同或原稿有变形；请人工比较。" : "候选按字形相似度排序，不能据此确认原字体。",
          segments,
          simplifiedText = simplified });
      }
      // Reports how many names were requested, duplicates included, and how many resolved to
      // faces.
      return new { type = "result", ok = true, lines = result, requested = requested.Length, resolved = resolved.Count };
    }
  }
}
