// Stand-in for DirectWrite (Windows' dwrite.dll), which can't be had here: a managed
// implementation of just the DWrite interfaces and members FontMatcher calls, handing on to
// SkiaSharp on this machine's installed fonts: the system collection and its families, names,
// weights and simulations, raw tables, glyph indices, design metrics and glyph outlines. A test or
// try hands it in with `DWrite.Factory = new Stubs.DirectWrite.Factory()` before the first match.
// Members FontMatcher never calls are empty slots that throw.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using SkiaSharp;
using WelteTo;

namespace Stubs.DirectWrite
{
    public sealed class Factory : DWrite.IFactory
    {
        /// <summary>
        /// The checkForUpdates argument is ignored in this stub, and the families come from Skia's
        /// default font manager rather than from DirectWrite's system font collection.
        /// </summary>
        public int GetSystemFontCollection(out DWrite.IFontCollection collection, bool checkForUpdates)
        {
            collection = new FontCollection();
            return 0;
        }
        public void CreateCustomFontCollection() { throw new NotImplementedException(); }
        public void RegisterFontCollectionLoader() { throw new NotImplementedException(); }
        public void UnregisterFontCollectionLoader() { throw new NotImplementedException(); }
        /// <summary>
        /// The lastWriteTime argument is ignored in this stub.
        /// </summary>
        public int CreateFontFileReference(string path, IntPtr lastWriteTime, out DWrite.IFontFile file)
        {
            file = new FontFile(path);
            return 0;
        }
        public void CreateCustomFontFileReference() { throw new NotImplementedException(); }
        /// <summary>
        /// The faceType and simulations arguments are ignored here, and only the first file is
        /// read, whereas DirectWrite synthesizes bold or oblique faces when simulations asks for
        /// them.
        /// </summary>
        public int CreateFontFace(int faceType, uint count, DWrite.IFontFile[] files, uint index, int simulations, out DWrite.IFontFace face)
        {
            SKTypeface typeface = SKTypeface.FromFile(((FontFile)files[0]).Path, (int)index);
            face = typeface == null ? null : new FontFace(typeface);
            return typeface == null ? unchecked((int)0x88985002) : 0;
        }
    }

    sealed class FontFile : DWrite.IFontFile
    {
        public readonly string Path;
        public FontFile(string path) { Path = path; }
        public void GetReferenceKey() { throw new NotImplementedException(); }
        public void GetLoader() { throw new NotImplementedException(); }
        /// <summary>
        /// The stub counts at most 64 faces and always reports fileType and faceType as 0, unlike
        /// DirectWrite, which reports the actual file and face type it detects.
        /// </summary>
        public int Analyze(out bool supported, out int fileType, out int faceType, out uint faces)
        {
            faces = 0;
            while (faces < 64 && SKTypeface.FromFile(Path, (int)faces) != null) faces++;
            supported = faces > 0; fileType = 0; faceType = 0;
            return 0;
        }
    }

    sealed class FontCollection : DWrite.IFontCollection
    {
        readonly string[] families = SKFontManager.Default.FontFamilies.Distinct().ToArray();
        public uint GetFontFamilyCount() { return (uint)families.Length; }
        public int GetFontFamily(uint index, out DWrite.IFontFamily family)
        {
            family = new FontFamily(SKFontManager.Default.GetFontStyles(families[index]));
            return 0;
        }
    }

    sealed class FontFamily : DWrite.IFontFamily
    {
        readonly SKFontStyleSet styles;
        public FontFamily(SKFontStyleSet styles) { this.styles = styles; }
        public void GetFontCollection() { throw new NotImplementedException(); }
        public uint GetFontCount() { return (uint)styles.Count; }
        public int GetFont(uint index, out DWrite.IFont font)
        {
            SKTypeface typeface = styles.CreateTypeface((int)index);
            font = typeface == null ? null : new Font(typeface);
            return 0;
        }
    }

    sealed class Font : DWrite.IFont
    {
        readonly SKTypeface typeface;
        public Font(SKTypeface typeface) { this.typeface = typeface; }
        public void GetFontFamily() { throw new NotImplementedException(); }
        public int GetWeight() { return typeface.FontWeight; }
        public int GetStretch() { throw new NotImplementedException(); }
        public int GetStyle() { throw new NotImplementedException(); }
        public int IsSymbolFont() { throw new NotImplementedException(); }
        public void GetFaceNames() { throw new NotImplementedException(); }
        // DWRITE_INFORMATIONAL_STRING_ID → the OpenType name ID that holds it.
        static readonly Dictionary<int, int> NameIds = new Dictionary<int, int> { { 11, 1 }, { 12, 2 }, { 13, 16 }, { 14, 17 }, { 16, 4 }, { 17, 6 } };
        public int GetInformationalStrings(int id, out DWrite.ILocalizedStrings strings, out bool exists)
        {
            int nameId;
            var found = NameIds.TryGetValue(id, out nameId) ? Names(FontFace.Table(typeface, "name"), nameId) : new List<KeyValuePair<string, string>>();
            strings = found.Count == 0 ? null : new LocalizedStrings(found);
            exists = found.Count > 0;
            return 0;
        }
        // Every (locale, text) record of that name ID; Windows records are UTF-16BE, Macintosh
        // Roman ones are read as ASCII and count as en-us.
        static List<KeyValuePair<string, string>> Names(byte[] table, int nameId)
        {
            var names = new List<KeyValuePair<string, string>>();
            if (table == null || table.Length < 6) return names;
            Func<int, int> u16 = at => table[at] << 8 | table[at + 1];
            int count = u16(2), storage = u16(4);
            for (int i = 0; i < count && 6 + 12 * i + 12 <= table.Length; i++)
            {
                int at = 6 + 12 * i, platform = u16(at), language = u16(at + 4), length = u16(at + 8), offset = storage + u16(at + 10);
                if (u16(at + 6) != nameId || offset + length > table.Length || (platform != 3 && platform != 1)) continue;
                if (platform == 1 && language != 0) continue;
                string locale = platform == 1 ? "en-us" : Locale(language);
                string text = (platform == 3 ? Encoding.BigEndianUnicode : Encoding.ASCII).GetString(table, offset, length);
                if (!names.Any(n => n.Key == locale && n.Value == text)) names.Add(new KeyValuePair<string, string>(locale, text));
            }
            return names;
        }
        static string Locale(int language)
        {
            try { return CultureInfo.GetCultureInfo(language).Name.ToLowerInvariant(); }
            catch (CultureNotFoundException) { return "x-" + language.ToString("x4"); }
        }
        // Skia gives the faces as the files hold them: none is synthesized.
        public int GetSimulations() { return DWrite.SimulationNone; }
        public void GetMetrics(out DWrite.FontMetrics metrics) { throw new NotImplementedException(); }
        public void HasCharacter() { throw new NotImplementedException(); }
        public int CreateFontFace(out DWrite.IFontFace face)
        {
            face = new FontFace(typeface);
            return 0;
        }
    }

    sealed class LocalizedStrings : DWrite.ILocalizedStrings
    {
        readonly List<KeyValuePair<string, string>> strings;
        public LocalizedStrings(List<KeyValuePair<string, string>> strings) { this.strings = strings; }
        public uint GetCount() { return (uint)strings.Count; }
        public int FindLocaleName(string locale, out uint index, out bool exists)
        {
            int at = strings.FindIndex(s => string.Equals(s.Key, locale, StringComparison.OrdinalIgnoreCase));
            index = at < 0 ? 0 : (uint)at; exists = at >= 0;
            return 0;
        }
        public int GetLocaleNameLength(uint index, out uint length) { length = (uint)strings[(int)index].Key.Length; return 0; }
        /// <summary>
        /// The size argument is not checked here, and the name is appended to whatever the builder
        /// already holds; DirectWrite instead fails when the buffer cannot hold the name and its
        /// terminating null.
        /// </summary>
        public int GetLocaleName(uint index, StringBuilder name, uint size) { name.Append(strings[(int)index].Key); return 0; }
        public int GetStringLength(uint index, out uint length) { length = (uint)strings[(int)index].Value.Length; return 0; }
        public int GetString(uint index, StringBuilder text, uint size) { text.Append(strings[(int)index].Value); return 0; }
    }

    sealed class FontFace : DWrite.IFontFace
    {
        readonly SKTypeface typeface;
        public FontFace(SKTypeface typeface) { this.typeface = typeface; }

        internal static byte[] Table(SKTypeface typeface, string tag)
        {
            byte[] data;
            return typeface.TryGetTableData((uint)(tag[0] << 24 | tag[1] << 16 | tag[2] << 8 | tag[3]), out data) ? data : null;
        }
        // Unhinted, at the size given, so widths and outlines scale linearly.
        SKFont Sized(float size) { return new SKFont(typeface, size) { Hinting = SKFontHinting.None, LinearMetrics = true, Subpixel = true }; }

        public int GetFaceType() { throw new NotImplementedException(); }
        public void GetFiles() { throw new NotImplementedException(); }
        public uint GetIndex() { throw new NotImplementedException(); }
        public int GetSimulations() { throw new NotImplementedException(); }
        public int IsSymbolFont() { throw new NotImplementedException(); }
        /// <summary>
        /// Only DesignUnitsPerEm is filled in this stub, so ascent, descent, line gap and the other
        /// fields stay zero, unlike DirectWrite, which reads them from the font.
        /// </summary>
        public void GetMetrics(out DWrite.FontMetrics metrics)
        {
            metrics = new DWrite.FontMetrics { DesignUnitsPerEm = (ushort)typeface.UnitsPerEm };
        }
        public ushort GetGlyphCount() { throw new NotImplementedException(); }
        /// <summary>
        /// The sideways argument is ignored, and the vertical fields of each GlyphMetrics stay zero
        /// here, whereas DirectWrite also fills advance height, top and bottom bearings and
        /// vertical origin.
        /// </summary>
        public int GetDesignGlyphMetrics(ushort[] glyphs, uint count, DWrite.GlyphMetrics[] metrics, bool sideways)
        {
            using (SKFont font = Sized(typeface.UnitsPerEm))
            {
                var widths = new float[count]; var bounds = new SKRect[count];
                font.GetGlyphWidths(glyphs.Take((int)count).ToArray(), widths, bounds);
                for (int i = 0; i < count; i++)
                    metrics[i] = new DWrite.GlyphMetrics { AdvanceWidth = (uint)Math.Round(widths[i]), LeftSideBearing = (int)Math.Round(bounds[i].Left), RightSideBearing = (int)Math.Round(widths[i] - bounds[i].Right) };
            }
            return 0;
        }
        public int GetGlyphIndices(uint[] codePoints, uint count, ushort[] glyphs)
        {
            for (int i = 0; i < count; i++) glyphs[i] = typeface.GetGlyph((int)codePoints[i]);
            return 0;
        }
        // DirectWrite's tag holds the four letters in memory order, Skia's reads them big-endian.
        public int TryGetFontTable(uint tag, out IntPtr data, out uint size, out IntPtr context, out bool exists)
        {
            byte[] table = Table(typeface, new string(new[] { (char)(tag & 0xFF), (char)(tag >> 8 & 0xFF), (char)(tag >> 16 & 0xFF), (char)(tag >> 24) }));
            exists = table != null; size = exists ? (uint)table.Length : 0;
            // DirectWrite hands out a pointer into its own font data, whereas this stub copies the
            // table into unmanaged memory that only ReleaseFontTable frees.
            data = context = exists ? Marshal.AllocHGlobal(Math.Max(1, table.Length)) : IntPtr.Zero;
            if (exists) Marshal.Copy(table, 0, data, table.Length);
            return 0;
        }
        public void ReleaseFontTable(IntPtr context) { if (context != IntPtr.Zero) Marshal.FreeHGlobal(context); }

        // The glyphs set one after another at their own advances, y down, sent to the sink as
        // closed figures of lines and cubic Béziers (a quadratic or conic segment is raised to a
        // cubic from its control points).
        public int GetGlyphRunOutline(float emSize, ushort[] glyphs, IntPtr advances, IntPtr offsets, uint count, bool sideways, bool rightToLeft, DWrite.IGeometrySink sink)
        {
            // The advances, offsets, sideways and rightToLeft arguments are ignored in this stub,
            // whereas DirectWrite places the glyphs at the advances and offsets it is given.
            sink.SetFillMode(1);
            using (SKFont font = Sized(emSize))
            {
                var run = glyphs.Take((int)count).ToArray();
                var widths = new float[run.Length];
                font.GetGlyphWidths(run, widths, new SKRect[run.Length]);
                float x = 0;
                for (int i = 0; i < run.Length; x += widths[i], i++)
                    using (SKPath path = font.GetGlyphPath(run[i]))
                    using (SKPath.RawIterator iterator = path.CreateRawIterator())
                    {
                        var points = new SKPoint[4];
                        SKPathVerb verb;
                        bool open = false;
                        Func<SKPoint, DWrite.Point> at = p => new DWrite.Point { X = p.X + x, Y = p.Y };
                        while ((verb = iterator.Next(points)) != SKPathVerb.Done)
                        {
                            if (verb == SKPathVerb.Move) { if (open) sink.EndFigure(0); sink.BeginFigure(at(points[0]), 0); open = true; }
                            else if (verb == SKPathVerb.Line) sink.AddLines(new[] { at(points[1]) }, 1);
                            else if (verb == SKPathVerb.Quad || verb == SKPathVerb.Conic)
                            {
                                SKPoint a = points[0], c = points[1], b = points[2];
                                sink.AddBeziers(new[] { new DWrite.Bezier { First = at(new SKPoint(a.X + 2 * (c.X - a.X) / 3, a.Y + 2 * (c.Y - a.Y) / 3)), Second = at(new SKPoint(b.X + 2 * (c.X - b.X) / 3, b.Y + 2 * (c.Y - b.Y) / 3)), Third = at(b) } }, 1);
                            }
                            else if (verb == SKPathVerb.Cubic) sink.AddBeziers(new[] { new DWrite.Bezier { First = at(points[1]), Second = at(points[2]), Third = at(points[3]) } }, 1);
                            else if (verb == SKPathVerb.Close && open) { sink.EndFigure(1); open = false; }
                        }
                        if (open) sink.EndFigure(0);
                    }
            }
            return 0;
        }
    }
}
