/*
 * Lists the installed font faces of the given families through GDI and gives each a unique name.
 * For each family it gathers the distinct weight and italic styles, creates each face in a memory
 * DC and reads its PostScript name from the OpenType name table, falling back to "Family-Style".
 * Faces whose PostScript name is shared by several families are renamed, and later faces with a
 * repeated name are dropped.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace WelteTo {
  public static class CdrFonts {
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern int EnumFontFamiliesExW(IntPtr hdc, ref LOGFONT font,
      EnumProc proc, IntPtr data, uint flags);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr CreateFontIndirectW(ref LOGFONT font);
    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] static extern uint GetFontData(IntPtr hdc, uint table,
      uint offset, byte[] buffer, uint length);
    /// <summary>
    /// Reads a big-endian 16-bit value; callers check bounds first.
    /// </summary>
    static int U16(byte[] b, int n) { return (b[n] << 8) | b[n + 1]; }
    static string PostScript(IntPtr hdc) {
      const uint TAG_NAME = 0x656D616E;
      uint n = GetFontData(hdc, TAG_NAME, 0, null, 0);
      // A call with no buffer returns the table size; the error value, sizes above 4 MiB and sizes
      // below the six-byte header are rejected.
      if (n == 0xFFFFFFFF || n > 1u << 22 || n < 6) return null;
      var b = new byte[n];
      if (GetFontData(hdc, TAG_NAME, 0, b, n) == 0xFFFFFFFF) return null;
      // The header holds the record count at offset 2 and the string area offset at 4, and 12-byte
      // records start at offset 6.
      int cnt = U16(b, 2), str = U16(b, 4);
      string ps = null;
      for (int i = 0; i < cnt; i++) {
        int o = 6 + 12 * i;
        if (o + 12 > b.Length) break;
        // Only name ID 6, the PostScript name, is used.
        if (U16(b, o + 6) != 6) continue;
        int len = U16(b, o + 8), off = str + U16(b, o + 10), pe = U16(b, o);
        if (off + len > b.Length) continue;
        // Platforms 0 and 3 store UTF-16 big-endian text, and any other platform is read as ASCII.
        string raw = (pe == 0 || pe == 3) ?
          Encoding.BigEndianUnicode.GetString(b, off, len) :
          Encoding.ASCII.GetString(b, off, len);
        string v = raw.TrimEnd('\0');
        // A platform 3 record is returned at once; otherwise the last match wins, or null if none
        // matched.
        if (pe == 3) return v;
        ps = v;
      }
      return ps;
    }
    static int Style(int weight, bool italic) {
      // Maps weight bands to codes, e.g. 700 gives 1 and 400 gives 0, while 251 to 350 gives -1,
      // meaning no code.
      int w = weight <= 150 ? 4 : weight <= 250 ? 6 : weight <= 350 ? -1 :
        weight <= 450 ? 0 : weight <= 550 ? 8 : weight <= 650 ? 10 :
        weight <= 750 ? 1 : weight <= 850 ? 12 : 14;
      // Italic turns 1 into 3, 0 into 2 and any other code into the next number, e.g. 500 italic
      // gives 9.
      return w < 0 ? -1 : !italic ? w : w == 1 ? 3 : w == 0 ? 2 : w + 1;
    }
    public static List<CdrFace> Enumerate(IEnumerable<string> families) {
      var r = new List<CdrFace>();
      var ps = new List<string>();
      IntPtr dc = CreateCompatibleDC(IntPtr.Zero);
      try {
        // Skips empty names, names starting with '@' and names too long for the 32-character face
        // field with its terminator, and removes repeats.
        foreach (string family in families.Where(
            f => !String.IsNullOrEmpty(f) && f[0] != '@' && f.Length < 32).Distinct()) {
          var seen = new HashSet<string>();
          var found = new List<KeyValuePair<string, LOGFONT>>();
          EnumProc proc = delegate(ref ENUMLOGFONTEX f, IntPtr m, uint t, IntPtr d) {
            LOGFONT lf = f.elfLogFont;
            // Ignores entries with the low type bit set or another face name, and keeps only the
            // first entry per weight and italic pair; returning 1 continues enumeration.
            if ((t & 1) == 0 && lf.lfFaceName == family &&
                seen.Add(lf.lfWeight + "/" + (lf.lfItalic != 0)))
              found.Add(new KeyValuePair<string, LOGFONT>(f.elfStyle, lf));
            return 1;
          };
          var root = new LOGFONT { lfCharSet = 1, lfFaceName = family };
          EnumFontFamiliesExW(dc, ref root, proc, IntPtr.Zero, 0);
          // Keeps the delegate reachable until the native enumeration stops calling it.
          GC.KeepAlive(proc);
          foreach (var kv in found) {
            LOGFONT lf = kv.Value;
            lf.lfHeight = -64; lf.lfWidth = 0;
            IntPtr fh = CreateFontIndirectW(ref lf), old = IntPtr.Zero;
            string pn = null;
            if (fh != IntPtr.Zero) {
              old = SelectObject(dc, fh);
              try { pn = PostScript(dc); }
              finally { SelectObject(dc, old); DeleteObject(fh); }
            }
            string sty = String.IsNullOrEmpty(kv.Key) ? "Regular" : kv.Key;
            // ps stays parallel to r, so ps[i] is the PostScript name of r[i].
            ps.Add(pn);
            r.Add(new CdrFace {
              Name = String.IsNullOrEmpty(pn) ? family + "-" + sty : pn,
              Family = family, Style = sty, Weight = lf.lfWeight,
              Italic = lf.lfItalic != 0,
              CdrStyle = found.Count > 1 ? Style(lf.lfWeight, lf.lfItalic != 0) : -1
            });
          }
        }
      } finally { DeleteDC(dc); }
      // Collects PostScript names shared by faces of more than one family.
      var dup = new HashSet<string>(r.Select((f, i) => new { f, ps = ps[i] })
        .Where(x => x.ps != null).GroupBy(x => x.ps)
        .Where(g => g.Select(x => x.f.Family).Distinct().Count() > 1)
        .Select(g => g.Key), StringComparer.Ordinal);
      var names = new HashSet<string>(StringComparer.Ordinal);
      var res = new List<CdrFace>();
      for (int i = 0; i < r.Count; i++) {
        CdrFace f = r[i];
        string q = ps[i];
        if (q != null && dup.Contains(q)) {
          // E.g. a shared "Foo-Bold" with style "Bold Italic" becomes "Foo-BoldItalic", or
          // "Foo-BoldItalic-2" if that name is taken.
          string b = q.Split('-')[0] + "-" + f.Style.Replace(" ", "");
          f.Name = b;
          for (int x = 2; names.Contains(f.Name); x++) f.Name = b + "-" + x;
        }
        if (names.Add(f.Name)) res.Add(f);
      }
      return res;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ENUMLOGFONTEX {
      public LOGFONT elfLogFont;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string elfFullName;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string elfStyle;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string elfScript;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct LOGFONT {
      /// <summary>
      /// Field order and sizes follow the native LOGFONT layout that GDI reads by position.
      /// </summary>
      public int lfHeight; public int lfWidth; public int lfEscapement;
      public int lfOrientation; public int lfWeight; public byte lfItalic;
      public byte lfUnderline; public byte lfStrikeOut; public byte lfCharSet;
      public byte lfOutPrecision; public byte lfClipPrecision;
      public byte lfQuality; public byte lfPitchAndFamily;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string lfFaceName;
    }
    delegate int EnumProc(ref ENUMLOGFONTEX font, IntPtr metric, uint type, IntPtr data);
  }
}
