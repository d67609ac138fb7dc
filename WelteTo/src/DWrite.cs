/*
 * Holds the COM interop to DirectWrite that font work needs, plus helpers built on it. The factory
 * is created once on demand, behind a lock. IFont and IFontFace objects reached through it are
 * passed to three helpers. Strings reads a font's localized names, Table copies an OpenType table
 * out of native memory and releases it, and Outline has DirectWrite draw a glyph run into a
 * managed PathSink that builds a GraphicsPath. Structs mirror DirectWrite's native layouts field
 * by field so they marshal unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text;

namespace WelteTo {
  // DirectWrite (dwrite.dll): only what FontMatcher calls. Every vtable slot is declared in
  // order up to the last one called.
  public static class DWrite {
    /// <summary>
    /// DWRITE_FONT_SIMULATIONS_NONE: a face created with it has no synthetic bold or oblique.
    /// </summary>
    public const int SimulationNone = 0;
    /// <summary>
    /// Guards both reading and replacing the shared factory.
    /// </summary>
    static readonly object gate = new object();
    static IFactory factory;

    [DllImport("dwrite.dll")]
    static extern int DWriteCreateFactory(int type, [In] ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object created);

    // One shared factory, created on first use, so nothing touches dwrite.dll before.
    public static IFactory Factory {
      get {
        lock (gate) {
          if (factory == null) {
            Guid iid = typeof(IFactory).GUID; object created;
            // Type 0 is DWRITE_FACTORY_TYPE_SHARED. A failing HRESULT throws before assignment, so
            // factory stays null and the next get tries again.
            Marshal.ThrowExceptionForHR(DWriteCreateFactory(0, ref iid, out created));
            factory = (IFactory)created;
          }
          return factory;
        }
      }
      // Setting null makes the next get create a fresh factory.
      set { lock (gate) factory = value; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GlyphMetrics {
      public int LeftSideBearing; public uint AdvanceWidth; public int RightSideBearing, TopSideBearing;
      public uint AdvanceHeight; public int BottomSideBearing, VerticalOriginY;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct FontMetrics {
      public ushort DesignUnitsPerEm, Ascent, Descent; public short LineGap;
      public ushort CapHeight, XHeight; public short UnderlinePosition, UnderlineThickness, StrikethroughPosition, StrikethroughThickness;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct Point { public float X, Y; }
    [StructLayout(LayoutKind.Sequential)]
    public struct Bezier { public Point First, Second, Third; }

    [ComImport, Guid("b859ee5a-d838-4b5b-a2e8-1adc7d93db48"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFactory {
      /// <summary>
      /// PreserveSig methods return the HRESULT instead of throwing, so callers test for a negative
      /// value.
      /// </summary>
      [PreserveSig] int GetSystemFontCollection(out IFontCollection collection, [MarshalAs(UnmanagedType.Bool)] bool checkForUpdates);
      void CreateCustomFontCollection();
      void RegisterFontCollectionLoader();
      void UnregisterFontCollectionLoader();
      [PreserveSig] int CreateFontFileReference([MarshalAs(UnmanagedType.LPWStr)] string path, IntPtr lastWriteTime, out IFontFile file);
      void CreateCustomFontFileReference();
      [PreserveSig] int CreateFontFace(int faceType, uint count, [MarshalAs(UnmanagedType.LPArray)] IFontFile[] files, uint index, int simulations, out IFontFace face);
    }

    [ComImport, Guid("739d886a-cef5-47dc-8769-1a8b41bebbb0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFontFile {
      void GetReferenceKey();
      void GetLoader();
      [PreserveSig] int Analyze([MarshalAs(UnmanagedType.Bool)] out bool supported, out int fileType, out int faceType, out uint faces);
    }

    [ComImport, Guid("a84cee02-3eea-4eee-a827-87c1a02a0fcc"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFontCollection {
      /// <summary>
      /// The native method returns the count itself rather than an HRESULT, hence PreserveSig with
      /// uint.
      /// </summary>
      [PreserveSig] uint GetFontFamilyCount();
      [PreserveSig] int GetFontFamily(uint index, out IFontFamily family);
    }

    // IDWriteFontFamily, with the slots of IDWriteFontList it extends.
    [ComImport, Guid("da20d8ef-812a-4c43-9802-62ec4abd7add"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFontFamily {
      void GetFontCollection();
      [PreserveSig] uint GetFontCount();
      [PreserveSig] int GetFont(uint index, out IFont font);
    }

    [ComImport, Guid("acd16696-8c14-4f5d-877e-fe3fc1d32737"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFont {
      void GetFontFamily();
      [PreserveSig] int GetWeight();
      [PreserveSig] int GetStretch();
      [PreserveSig] int GetStyle();
      [PreserveSig] int IsSymbolFont();
      void GetFaceNames();
      [PreserveSig] int GetInformationalStrings(int id, out ILocalizedStrings strings, [MarshalAs(UnmanagedType.Bool)] out bool exists);
      [PreserveSig] int GetSimulations();
      /// <summary>
      /// The native method returns nothing, so PreserveSig keeps the marshaller from treating the
      /// void as an HRESULT.
      /// </summary>
      [PreserveSig] void GetMetrics(out FontMetrics metrics);
      void HasCharacter();
      [PreserveSig] int CreateFontFace(out IFontFace face);
    }

    [ComImport, Guid("08256209-099a-4b34-b86d-c22b110e7771"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ILocalizedStrings {
      [PreserveSig] uint GetCount();
      [PreserveSig] int FindLocaleName([MarshalAs(UnmanagedType.LPWStr)] string locale, out uint index, [MarshalAs(UnmanagedType.Bool)] out bool exists);
      [PreserveSig] int GetLocaleNameLength(uint index, out uint length);
      [PreserveSig] int GetLocaleName(uint index, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, uint size);
      [PreserveSig] int GetStringLength(uint index, out uint length);
      [PreserveSig] int GetString(uint index, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, uint size);
    }

    [ComImport, Guid("5f49804d-7024-4d43-bfa9-d25984f53849"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFontFace {
      [PreserveSig] int GetFaceType();
      void GetFiles();
      [PreserveSig] uint GetIndex();
      [PreserveSig] int GetSimulations();
      [PreserveSig] int IsSymbolFont();
      [PreserveSig] void GetMetrics(out FontMetrics metrics);
      [PreserveSig] ushort GetGlyphCount();
      [PreserveSig] int GetDesignGlyphMetrics([MarshalAs(UnmanagedType.LPArray)] ushort[] glyphs, uint count, [Out, MarshalAs(UnmanagedType.LPArray)] GlyphMetrics[] metrics, [MarshalAs(UnmanagedType.Bool)] bool sideways);
      /// <summary>
      /// DirectWrite gives glyph index 0 for code points the font lacks.
      /// </summary>
      [PreserveSig] int GetGlyphIndices([MarshalAs(UnmanagedType.LPArray)] uint[] codePoints, uint count, [Out, MarshalAs(UnmanagedType.LPArray)] ushort[] glyphs);
      /// <summary>
      /// Tag is the four-character OpenType tag packed with its first letter in the low byte. The
      /// data pointer stays valid only until ReleaseFontTable is called with the returned context.
      /// </summary>
      [PreserveSig] int TryGetFontTable(uint tag, out IntPtr data, out uint size, out IntPtr context, [MarshalAs(UnmanagedType.Bool)] out bool exists);
      [PreserveSig] void ReleaseFontTable(IntPtr context);
      [PreserveSig] int GetGlyphRunOutline(float emSize, [MarshalAs(UnmanagedType.LPArray)] ushort[] glyphs, IntPtr advances, IntPtr offsets, uint count,
        [MarshalAs(UnmanagedType.Bool)] bool sideways, [MarshalAs(UnmanagedType.Bool)] bool rightToLeft, IGeometrySink sink);
    }

    // ID2D1SimplifiedGeometrySink, which DirectWrite hands the outline to.
    [ComImport, Guid("2cd9069e-12e2-11dc-9fed-001143a055f9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGeometrySink {
      /// <summary>
      /// The native sink methods return void, except Close, so each is declared PreserveSig to
      /// match.
      /// </summary>
      [PreserveSig] void SetFillMode(int mode);
      [PreserveSig] void SetSegmentFlags(int flags);
      [PreserveSig] void BeginFigure(Point start, int begin);
      [PreserveSig] void AddLines([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] Point[] points, uint count);
      [PreserveSig] void AddBeziers([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] Bezier[] beziers, uint count);
      [PreserveSig] void EndFigure(int end);
      [PreserveSig] int Close();
    }

    // Builds a GraphicsPath from the figures DirectWrite sends.
    [ComVisible(true)]
    sealed class PathSink : IGeometrySink {
      /// <summary>
      /// After Outline returns, the caller owns this path and must dispose it.
      /// </summary>
      public readonly GraphicsPath Path = new GraphicsPath(FillMode.Winding);
      /// <summary>
      /// The current pen point; each segment starts from it, so BeginFigure must come before any
      /// lines or curves.
      /// </summary>
      PointF last;
      /// <summary>
      /// D2D1_FILL_MODE_ALTERNATE is 0 and WINDING is 1.
      /// </summary>
      public void SetFillMode(int mode) { Path.FillMode = mode == 0 ? FillMode.Alternate : FillMode.Winding; }
      /// <summary>
      /// Segment flags such as smooth joins have no GraphicsPath equivalent and are ignored.
      /// </summary>
      public void SetSegmentFlags(int flags) { }
      /// <summary>
      /// The begin flag (filled or hollow) is ignored; every figure goes into one fillable path.
      /// </summary>
      public void BeginFigure(Point start, int begin) { Path.StartFigure(); last = new PointF(start.X, start.Y); }
      public void AddLines(Point[] points, uint count) {
        for (int i = 0; i < count; i++) { var next = new PointF(points[i].X, points[i].Y); Path.AddLine(last, next); last = next; }
      }
      public void AddBeziers(Bezier[] beziers, uint count) {
        for (int i = 0; i < count; i++) {
          // A D2D1_BEZIER_SEGMENT holds two control points and the end point; the start is the
          // previous end.
          var b = beziers[i]; var end = new PointF(b.Third.X, b.Third.Y);
          Path.AddBezier(last, new PointF(b.First.X, b.First.Y), new PointF(b.Second.X, b.Second.Y), end); last = end;
        }
      }
      // D2D1_FIGURE_END_CLOSED is 1.
      public void EndFigure(int end) { if (end == 1) Path.CloseFigure(); }
      /// <summary>
      /// S_OK: the path is already complete.
      /// </summary>
      public int Close() { return 0; }
    }

    // The font's informational strings of that id (DWRITE_INFORMATIONAL_STRING_ID), every
    // locale's, en-us first; english keeps only the en-us ones when the font has them.
    public static List<string> Strings(IFont font, int id, bool english) {
      var result = new List<string>();
      ILocalizedStrings strings; bool exists;
      // A failed call, an absent id or no strings object all give an empty list.
      if (font.GetInformationalStrings(id, out strings, out exists) < 0 || !exists || strings == null) return result;
      uint count = strings.GetCount(), at; bool found;
      // A failed lookup counts as no en-us entry.
      if (strings.FindLocaleName("en-us", out at, out found) < 0) found = false;
      var order = new List<uint>();
      if (found) order.Add(at);
      // With three locales and en-us at index 1, the order is 1, 0, 2; with english it is 1 alone.
      // With no en-us, every index is read in order whatever english says.
      if (!english || !found) for (uint i = 0; i < count; i++) if (!found || i != at) order.Add(i);
      foreach (uint index in order) {
        uint length;
        if (strings.GetStringLength(index, out length) < 0) continue;
        // The reported length excludes the terminating null, so the buffer and size get one more.
        var text = new StringBuilder((int)length + 1);
        if (strings.GetString(index, text, length + 1) < 0) continue;
        // Empty strings and strings that repeat across locales are skipped, and first-seen order
        // is kept.
        if (text.Length > 0 && !result.Contains(text.ToString())) result.Add(text.ToString());
      }
      return result;
    }

    // A copy of that OpenType table, or null.
    public static byte[] Table(IFontFace face, uint tag) {
      IntPtr data, context; uint size; bool exists;
      // A failed call or a missing table gives null.
      if (face.TryGetFontTable(tag, out data, out size, out context, out exists) < 0 || !exists) return null;
      try {
        // The table must be copied, because its memory belongs to DirectWrite and is released in
        // the finally below, even if copying throws.
        var copy = new byte[size];
        // An existing table of size 0 gives an empty array, not null.
        if (size > 0) Marshal.Copy(data, copy, 0, (int)size);
        return copy;
      } finally { face.ReleaseFontTable(context); }
    }

    // The glyph run's outline at that em size, with the font's own advances.
    public static GraphicsPath Outline(IFontFace face, ushort[] glyphs, float em) {
      var sink = new PathSink();
      // Coordinates come out in the units of em with the baseline at y = 0 and y growing downward,
      // so ink above the baseline has negative y.
      int hr = face.GetGlyphRunOutline(em, glyphs, IntPtr.Zero, IntPtr.Zero, (uint)glyphs.Length, false, false, sink);
      // On failure the partly built path is disposed before the exception is thrown.
      if (hr < 0) { sink.Path.Dispose(); Marshal.ThrowExceptionForHR(hr); }
      return sink.Path;
    }
  }
}
