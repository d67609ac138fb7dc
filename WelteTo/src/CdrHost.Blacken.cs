/*
 * Recursively recolors a shape: groups recurse into their children, and each leaf gets its fill
 * and outline set to the given color when their Type is non-zero, then has its transparency
 * removed.
 */
using System;

namespace WelteTo
{
    public sealed partial class CdrHost
    {
        private static void Blacken(dynamic shape, dynamic black)
        {
            int type = shape.Type;
            if (type == GroupShape)
            {
                // 复合形状: 递归到每个子形状以上色。
                foreach (dynamic sub in shape.Shapes) Blacken(sub, black);
                // Groups return here, so only leaf shapes reach the transparency reset below.
                return;
            }
            else
            {
                // Each step is caught on its own, so a failing fill does not stop the outline or
                // transparency steps.
                try { if ((int)(shape.Fill.Type) != 0) shape.Fill.ApplyUniformFill(black); }
                catch (Exception) { }
                try { if ((int)(shape.Outline.Type) != 0) shape.Outline.Color.CopyAssign(black); }
                catch (Exception) { }
            }
            try { shape.Transparency.ApplyNoTransparency(); } catch (Exception) { } // 无痕
        }
    }
}
