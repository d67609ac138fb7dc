/*
 * Collects text shapes from the document's selection range in selection order, and checks that a
 * text shape is unmirrored, horizontal artistic or paragraph text before returning its horizontal
 * and vertical scale.
 */
using System;
using System.Collections.Generic;

namespace WelteTo
{
    public sealed partial class CdrHost
    {
        /// <summary>获取当前选区的全部图形文本，保持选择顺序。</summary>
        static List<dynamic> SelectedText(dynamic doc, string empty)
        {
            dynamic ranges = doc.SelectionRange;
            int n = (int)ranges.Count;
            if (n == 0) throw new Exception(empty);
            List<dynamic> texts = new List<dynamic>();
            // The range is indexed from 1, so the loop runs to n inclusive, passing each item with
            // the shared list.
            for (int i = 1; i <= n; i++) CollectText(ranges.Item(i), texts);
            return texts;
        }

        /// <summary>检查文字为水平、未镜像的美术字或段落文本，返回横向与纵向缩放。</summary>
        static double[] Upright(dynamic shape, string verb)
        {
            int type = (int)shape.Text.Type;
            if (type != ArtisticText && type != ParagraphText) throw new Exception(verb + "暂只支持美术字和段落文本，不支持路径文字。");
            double scaleX, rotation, skew, scaleY, x, y;
            shape.GetMatrix(out scaleX, out rotation, out skew, out scaleY, out x, out y);
            // Rotation or skew beyond 0.001 fails, as does a zero or negative scale on either axis
            // (mirrored text).
            if (Math.Abs(rotation) > 0.001 || Math.Abs(skew) > 0.001 || scaleX <= 0 || scaleY <= 0)
                throw new Exception("请先将旋转、倾斜或镜像文字调整为水平后再" + verb + "。");
            return new[] { scaleX, scaleY };
        }
    }
}
