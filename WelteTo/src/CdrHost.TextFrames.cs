/*
 * Reads a host document's shapes through late-bound dynamic calls. One helper turns each baseline
 * subpath of a story into a horizontal Line from its bounding box. The other walks a selection
 * recursively, gathering text shapes and throwing on anything else.
 */
using System;
using System.Collections.Generic;

namespace WelteTo
{
    public sealed partial class CdrHost
    {
        private static List<Line> Baselines(dynamic story)
        {
            var lines = new List<Line>();
            foreach (dynamic sub in story.Baselines.SubPaths)
            {
                dynamic box = sub.BoundingBox;
                // Right is Left plus Width and Y is the box bottom; Left 10 and Width 40 give
                // Right 50.
                lines.Add(new Line { Left = (double)box.Left, Right = (double)box.Left + (double)box.Width, Y = (double)box.Bottom });
            }
            return lines;
        }

        private static void CollectText(dynamic shape, List<object> output)
        {
            // This is checked before the type, so a hidden or locked child inside a group also
            // fails.
            if (!(bool)shape.Visible || (bool)shape.Locked)
            {
                throw new Exception("选区含隐藏或锁定对象，请先解锁。");
            }
            int type = (int)shape.Type;
            if (type == GroupShape)
            {
                // A group with a PowerClip is rejected before any of its children are visited.
                if (shape.PowerClip != null)
                {
                    throw new Exception("请只选择可编辑文本框，不能包含图框精确剪裁。");
                }
                foreach (dynamic child in shape.Shapes)
                {
                    CollectText(child, output);
                }
            }
            else if (type == TextShape)
            {
                int id = (int)shape.StaticID;
                // Matching on StaticID keeps each text shape only once, even if it is reached
                // twice.
                foreach (dynamic existing in output)
                {
                    if (id == (int)existing.StaticID)
                    {
                        return;
                    }
                }
                output.Add(shape);
            }
            else
            {
                // Any other type aborts the walk, and shapes already added stay in output.
                throw new Exception("请只选择可编辑文本框，不能包含转曲路径、图片或其他对象。");
            }
        }
    }
}
