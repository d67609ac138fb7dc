/*
 * Resolves font faces by name for dynamic ranges, and turns loosely typed values into checked
 * coordinates and four-number rectangles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WelteTo {
	public sealed partial class CdrHost {
		private Dictionary<string, CdrFace> faces;
		private CdrFace Face(string name)
		{
			// Fonts runs while faces is null; a null or unknown name returns null rather than
			// throwing.
			if (faces == null)
				Fonts();
			CdrFace f;
			return name != null && faces.TryGetValue(name, out f) ? f : null;
		}
		private static void ApplyFace(dynamic range, CdrFace face)
		{
			range.Font = face.Family;
			// A negative style is skipped, and a style the range rejects is ignored, so the family
			// still applies.
			if (face.CdrStyle >= 0)
				try { range.Style = face.CdrStyle; } catch { }
		}
		private static double[] Ink(dynamic shape)
		{
			return Box(shape);
		}
		private static double Number(object v)
		{
			// Strings and booleans are refused even where Convert could read them.
			if (v == null || v is string || v is bool)
				throw new Exception("坐标格式无效。");
			double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
			if (double.IsNaN(d) || double.IsInfinity(d))
				throw new Exception("坐标无效。");
			return d;
		}
		private static double[] Rect(object v)
		{
			var src = v as IEnumerable;
			if (src == null || v is string)
				return null;
			var values = src.Cast<object>().Select(Number).ToArray();
			// Any count other than four returns null, whereas a bad element throws.
			return values.Length == 4 ? values : null;
		}
	}
}
