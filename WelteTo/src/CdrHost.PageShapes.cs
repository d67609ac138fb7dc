/*
 * Picks shapes from one page of a dynamic document: visible, unlocked shapes on editable ordinary
 * layers whose centre falls inside the page box, then either bitmap-holding shapes (overlay) or
 * curve-only shapes smaller than half the page.
 */
using System;
using System.Collections.Generic;

namespace WelteTo {
  public sealed partial class CdrHost {
    private List<object> PageShapes(dynamic doc, Dictionary<string,object> p, bool overlay, out int index, out int count, out string name) {
      count = (int)doc.Pages.Count;
      index = Json.String(p, "scope") == "document" ? (int)Json.Number(p, "index") : ((int)doc.ActivePage.Index) - 1;
      if (index < 0 || index >= count) throw new Exception("页面编号无效。");
      dynamic page = doc.Pages[index + 1];
      page.Activate();
      name = (string)page.Name;
      double[] box = Box(page);
      double area = (box[2] - box[0]) * (box[1] - box[3]);
      var result = new List<object>();
      foreach (dynamic s in page.Shapes) {
        // If reading any of these properties throws, the shape is skipped.
        try { if (!(bool)s.Visible || (bool)s.Locked || !(bool)s.Layer.Visible || !(bool)s.Layer.Editable || (bool)s.Layer.IsGuidesLayer || (bool)s.Layer.IsDesktopLayer) continue; }
        catch (Exception) { continue; }
        double[] g = Box(s);
        double cx = (g[0] + g[2]) / 2, cy = (g[1] + g[3]) / 2;
        if (cx < box[0] || cx > box[2] || cy > box[1] || cy < box[3]) continue;
        if (overlay) { if (HasBitmap(s)) result.Add(s); }
        else if (OnlyCurves(s) && (g[2] - g[0]) * (g[1] - g[3]) < area * .5) {
          // Curves with eight or fewer nodes are dropped; if the node count can't be read, the
          // shape is kept.
          if ((int)s.Type == CurveShape) { try { if ((int)s.Curve.Nodes.Count <= 8) continue; } catch (Exception) { } }
          result.Add(s);
        }
      }
      return result;
    }
  }
}
