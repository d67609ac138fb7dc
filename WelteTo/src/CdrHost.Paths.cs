/*
 * Walks a selection recursively, throwing on hidden, locked, text, non-path or PowerClip shapes
 * and appending one Leaf per remaining path shape to the shared output list. Each Leaf holds one
 * bounds array per curve subpath, or its Box otherwise.
 */
using System;
using System.Collections.Generic;

namespace WelteTo
{
    public sealed partial class CdrHost
    {
        private static void Paths(dynamic shape, List<Leaf> output)
        {
            // Checked before the type, so a hidden or locked group throws even if its children
            // would pass.
            if (!(bool)shape.Visible || (bool)shape.Locked) throw new Exception("选区含隐藏或锁定对象，请只选中需要恢复的转曲文字。");
            int type = shape.Type;
            if (type == GroupShape)
            {
                foreach (dynamic nested in shape.Shapes) Paths(nested, output);
                return;
            }
            if (type == TextShape) throw new Exception("选区含可编辑文字，请只选择转曲文字。");
            if (Array.IndexOf(PathShapes, type) < 0) throw new Exception("请只选择转曲文字路径；选区不能包含图片、特效或其他对象。");
            if (shape.PowerClip != null) throw new Exception("请先取消图框精确剪裁（PowerClip）后只选择文字。");
            // Shapes with neither fill nor outline are skipped without error and add no Leaf.
            if ((int)shape.Fill.Type == 0 && (int)shape.Outline.Type == 0) return;
            var leaf = new Leaf { Shape = shape, Box = Box(shape) };
            if (type == CurveShape)
            {
                dynamic subPaths = shape.Curve.SubPaths;
                int count = subPaths.Count;
                // SubPaths is indexed from 1 through Count.
                for (int i = 1; i <= count; i++)
                {
                    double x = 0, y = 0, w = 0, h = 0;
                    subPaths[i].GetBoundingBox(ref x, ref y, ref w, ref h);
                    // For x=1, y=2, w=3, h=4 this stores {1, 6, 4, 2}.
                    leaf.Parts.Add(new[] { x, y + h, x + w, y });
                }
            }
            // Non-curve shapes and curves without subpaths get a single part equal to the whole
            // Box.
            if (leaf.Parts.Count == 0) leaf.Parts.Add(leaf.Box);
            output.Add(leaf);
        }
    }
}
