/*
 * Builds a string signature of a snapshot's contents. Overlay snapshots are walked shape by shape,
 * descending into groups, and any hidden, locked or editable-text shape aborts the walk. Other
 * snapshots are summarized per leaf from its shape's id, box, part count and fill type.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WelteTo
{
    public sealed partial class CdrHost
    {
        static string Fingerprint(List<Leaf> leaves)
        {
            var s = new StringBuilder();
            foreach (var l in leaves)
            {
                // Each leaf adds id, then every box number followed by a comma, then part count
                // and fill type, ending with ';'.
                s.Append((int)l.Shape.StaticID).Append(':');
                foreach (double v in Box(l.Shape)) s.Append(FormatNumber(v)).Append(',');
                s.Append(l.Parts.Count).Append(':');
                s.Append((int)l.Shape.Fill.Type);
                s.Append(';');
            }
            return s.ToString();
        }

        static void Visit(dynamic shape, StringBuilder s, ref int count)
        {
            // count rises for every visited shape, group children included, before any check runs.
            count++;
            // A hidden or locked shape anywhere in the tree, even nested in a group, throws and
            // discards the partial signature.
            if (!(bool)shape.Visible || (bool)shape.Locked) throw new Exception("选区含隐藏或锁定对象，请先解锁并显示。");
            int type = (int)shape.Type;
            if (type == TextShape) throw new Exception("请选择图片、转曲文字或包含它们的编组；不要混选可编辑文本。");
            s.Append(type).Append(':');
            s.Append((int)shape.StaticID).Append(':');
            foreach (double v in Box(shape)) s.Append(FormatNumber(v)).Append(',');
            s.Append('|');
            // Only groups are descended into. Children follow the parent's own entry depth-first,
            // so order and nesting change the string.
            if (type == GroupShape) foreach (dynamic child in shape.Shapes) Visit(child, s, ref count);
        }

        static string OverlaySignature(List<object> items)
        {
            var s = new StringBuilder();
            int count = 0;
            foreach (dynamic item in items) Visit(item, s, ref count);
            return s.ToString();
        }

        static string Signature(Snapshot snap)
        {
            // The Overlay flag picks which of the two signature forms is built.
            return snap.Overlay ? OverlaySignature(snap.Items) : Fingerprint(snap.Leaves);
        }
    }
}
