/*
 * Recursively inspects shapes through dynamic calls: one check finds a bitmap in groups or
 * PowerClip contents, the other accepts only visible curves or clip-free groups of them.
 */
namespace WelteTo
{
	public sealed partial class CdrHost
	{
		// 递归判定一个对象是否含参考图（Bitmap 或 PowerClip 等容器内含 Bitmap）。
		private static bool HasBitmap(dynamic shape)
		{
			int t = shape.Type;
			if (t == BitmapShape) return true;
			if (t == GroupShape)
			{
				foreach (var sub in shape.Shapes) if (HasBitmap(sub)) return true;
			}
			// Any exception while reading PowerClip is swallowed and counts as no clip.
			try
			{
				var pc = shape.PowerClip;
				if (pc != null)
				{
					foreach (var sub in pc.Shapes) if (HasBitmap(sub)) return true;
				}
			}
			catch { }
			return false;
		}

		// 可见形状是否只由曲线组成；群组须不含 PowerClip，且全部子形状都是曲线。
		private static bool OnlyCurves(dynamic shape)
		{
			if (!(bool)shape.Visible) return false;
			int t = shape.Type;
			if (t == CurveShape) return true;
			if (t == GroupShape) // 全部子形状都是曲线时才算
			{
				try
				{
					if (shape.PowerClip != null) return false;
				}
				catch { }
				bool found = false;
				foreach (var sub in shape.Shapes)
				{
					if (!OnlyCurves(sub)) return false;
					found = true;
				}
				// An empty group returns false.
				return found;
			}
			return false;
		}
	}
}
