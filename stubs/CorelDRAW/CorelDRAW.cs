// Stand-in for CorelDRAW, the host program, which can't be had here (and Mono has no COM). A
// plain managed object model with just the members CdrHost reads and calls late-bound:
// application, documents, pages, layers, shapes and their boxes, selection, curves and
// sub-paths, fills and outlines, text stories, ranges, lines and baselines, and PNG export.
// Coordinates are points with y upwards. Created text gets a plain layout from its font size:
// one line per paragraph break, wide (CJK) characters one em across, others 0.55 em, ink from
// 0.1 em below the baseline to 0.8 em above it. Export draws the curves and pictures of a page.
// Layer.CreateCurve and Layer.CreatePicture are how tests and tries put objects on a page.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;

namespace Stubs.Corel
{
    public sealed class Application
    {
        /// <summary>
        /// Fixed here; CorelDRAW reports the version actually running.
        /// </summary>
        public int VersionMajor = 24, VersionMinor = 0;
        public readonly Documents Documents = new Documents();
        public Document ActiveDocument;
        public readonly List<string> FontList = new List<string>();

        public Document CreateDocument(double width, double height, int pages)
        {
            var doc = new Document(this);
            for (int i = 1; i <= pages; i++) doc.Pages.Add(new Page(doc, i, "页面 " + i, width, height));
            doc.ActivePage = doc.Pages[1];
            Documents.Add(doc);
            return ActiveDocument = doc;
        }
        public Color CreateRGBColor(int r, int g, int b) { return new Color { R = r, G = g, B = b }; }
        public ExportOptions CreateStructExportOptions() { return new ExportOptions(); }
        /// <summary>
        /// A plain object; CorelDRAW returns a StructPaletteOptions with settable palette fields.
        /// </summary>
        public object CreateStructPaletteOptions() { return new object(); }
        public Rect CreateRect(double x, double y, double width, double height) { return new Rect(x, y, width, height); }
        /// <summary>
        /// Does nothing here; CorelDRAW redraws its window.
        /// </summary>
        public void Refresh() { }
    }

    public sealed class Documents : IEnumerable
    {
        readonly List<Document> list = new List<Document>();
        public int Count { get { return list.Count; } }
        internal void Add(Document doc) { list.Add(doc); }
        internal void Remove(Document doc) { list.Remove(doc); }
        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    public sealed class Document
    {
        public readonly Application Application;
        public int Unit = 3;
        public bool Dirty;
        public int OpenCommandGroups;
        public readonly Pages Pages = new Pages();
        public Page ActivePage;
        public readonly List<Shape> Selection = new List<Shape>();

        internal Document(Application app) { Application = app; }
        public ShapeRange SelectionRange { get { return new ShapeRange(Selection.ToList()); } }
        public void ClearSelection() { Selection.Clear(); }
        public void Activate() { Application.ActiveDocument = this; }
        /// <summary>
        /// Only counts open groups here; in CorelDRAW the commands between BeginCommandGroup and
        /// EndCommandGroup become one undo step.
        /// </summary>
        public void BeginCommandGroup(string name) { OpenCommandGroups++; }
        public void EndCommandGroup() { OpenCommandGroups--; }
        public void Close()
        {
            Application.Documents.Remove(this);
            if (Application.ActiveDocument == this) Application.ActiveDocument = Application.Documents.Cast<Document>().LastOrDefault();
        }
        /// <summary>
        /// The filter and range arguments are ignored, and Finish always writes a PNG. CorelDRAW
        /// picks the output format from the filter and what to export from the range.
        /// </summary>
        public ExportFilter ExportEx(string path, int filter, int range, ExportOptions options, object palette) { return new ExportFilter(this, path, options); }
    }

    public sealed class Pages : IEnumerable
    {
        readonly List<Page> list = new List<Page>();
        public int Count { get { return list.Count; } }
        // One-based, as CorelDRAW's collections are.
        public Page this[int index] { get { return list[index - 1]; } }
        internal void Add(Page page) { list.Add(page); }
        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    public sealed class Page
    {
        public readonly Document Document;
        public readonly int Index;
        public string Name;
        public double Width, Height;
        public readonly List<Layer> Layers = new List<Layer>();

        internal Page(Document doc, int index, string name, double width, double height)
        {
            Document = doc; Index = index; Name = name; Width = width; Height = height;
            CreateLayer("图层 1");
        }
        public Rect BoundingBox { get { return new Rect(0, 0, Width, Height); } }
        public List<Shape> Shapes { get { return Layers.SelectMany(l => l.Shapes).ToList(); } }
        public void Activate() { Document.ActivePage = this; }
        public Layer CreateLayer(string name) { var layer = new Layer(this, name); Layers.Add(layer); return layer; }
    }

    public sealed class Layer
    {
        public readonly Page Page;
        public string Name;
        public bool Visible = true, Editable = true, IsGuidesLayer, IsDesktopLayer;
        public readonly List<Shape> Shapes = new List<Shape>();

        internal Layer(Page page, string name) { Page = page; Name = name; }
        public void Delete() { Page.Layers.Remove(this); }
        internal Shape Add(Shape shape) { shape.Layer = this; Shapes.Add(shape); return shape; }

        /// <summary>
        /// Language and charSet are ignored here; CorelDRAW applies them to the new text.
        /// </summary>
        public Shape CreateArtisticTextWide(double x, double y, string text, int language, int charSet, string font, double size)
        {
            var shape = new Shape(Shape.TextShape) { Text = new Text { X = x, Y = y } };
            foreach (char c in text) shape.Text.Chars.Add(new Char { Value = c, Font = font, Size = size });
            shape.Text.Story = new TextRange(shape.Text, 0, text.Length);
            return Add(shape);
        }
        // Curve text: each sub-path a closed polygon, filled black.
        public Shape CreateCurve(IEnumerable<PointF[]> subPaths)
        {
            var shape = new Shape(Shape.CurveShape) { Curve = new Curve() };
            foreach (PointF[] path in subPaths) shape.Curve.Paths.Add(path.Select(p => new[] { (double)p.X, (double)p.Y }).ToList());
            shape.Fill.ApplyUniformFill(new Color());
            return Add(shape);
        }
        public Shape CreatePicture(Bitmap picture, double left, double bottom, double width, double height)
        {
            return Add(new Shape(Shape.BitmapShape) { Picture = picture, Frame = new[] { left, bottom, width, height } });
        }
    }

    public sealed class Rect
    {
        public double Left, Bottom, Width, Height;
        public Rect(double left, double bottom, double width, double height) { Left = left; Bottom = bottom; Width = width; Height = height; }
        internal static Rect Union(IEnumerable<Rect> rects)
        {
            var all = rects.ToList();
            if (all.Count == 0) return new Rect(0, 0, 0, 0);
            double l = all.Min(r => r.Left), b = all.Min(r => r.Bottom), r2 = all.Max(r => r.Left + r.Width), t = all.Max(r => r.Bottom + r.Height);
            return new Rect(l, b, r2 - l, t - b);
        }
    }

    public sealed class Color
    {
        public int R, G, B;
        public void CopyAssign(Color other) { R = other.R; G = other.G; B = other.B; }
    }

    public sealed class Fill
    {
        public int Type;
        public Color UniformColor = new Color();
        public void ApplyUniformFill(Color color) { Type = 1; UniformColor.CopyAssign(color); }
        public void ApplyNoFill() { Type = 0; }
        public void CopyAssign(Fill other) { Type = other.Type; UniformColor.CopyAssign(other.UniformColor); }
    }

    public sealed class Outline
    {
        public int Type;
        public double Width = 1;
        public Color Color = new Color();
    }

    public sealed class Transparency
    {
        public int Amount;
        public void ApplyNoTransparency() { Amount = 0; }
    }

    public sealed class PowerClip
    {
        public readonly List<Shape> Shapes = new List<Shape>();
    }

    public sealed class Shape
    {
        public const int CurveShape = 3, BitmapShape = 5, TextShape = 6, GroupShape = 7;
        static int ids;
        public int Type, StaticID = ++ids;
        public bool Visible = true, Locked;
        public string Name;
        public Layer Layer;
        public List<Shape> Shapes = new List<Shape>();
        public PowerClip PowerClip;
        public Fill Fill = new Fill();
        public Outline Outline = new Outline();
        public Transparency Transparency = new Transparency();
        public Curve Curve;
        public Text Text;
        public Bitmap Picture;
        public double[] Frame;

        public Shape(int type) { Type = type; }

        public Rect BoundingBox
        {
            get
            {
                if (Type == GroupShape) return Rect.Union(Shapes.Select(s => s.BoundingBox));
                if (Type == TextShape) return Text.Box();
                if (Type == BitmapShape) return new Rect(Frame[0], Frame[1], Frame[2], Frame[3]);
                return Rect.Union(Curve.Paths.Select(Curve.Box));
            }
        }
        public void CreateSelection() { Document().Selection.Clear(); AddToSelection(); }
        public void AddToSelection() { Document().Selection.Add(this); }
        Document Document() { return Layer.Page.Document; }
        public void Delete() { Layer.Shapes.Remove(this); }

        public void Move(double dx, double dy) { Transform(p => new[] { p[0] + dx, p[1] + dy }, 1, 1); }
        // Scales about the shape's own origin: the first baseline's start for text, the bottom
        // left of the box for the rest.
        public void Stretch(double x, double y, bool characters)
        {
            // The characters argument is ignored, and text is always transformed as a whole. In
            // CorelDRAW it chooses whether stretching text changes the character sizes instead.
            Rect box = BoundingBox;
            double[] origin = Type == TextShape ? new[] { Text.X, Text.Y } : new[] { box.Left, box.Bottom };
            Transform(p => new[] { origin[0] + (p[0] - origin[0]) * x, origin[1] + (p[1] - origin[1]) * y }, x, y);
        }
        void Transform(Func<double[], double[]> map, double x, double y)
        {
            foreach (Shape child in Shapes) child.Transform(map, x, y);
            if (Curve != null) foreach (var path in Curve.Paths) for (int i = 0; i < path.Count; i++) path[i] = map(path[i]);
            if (Frame != null)
            {
                double[] corner = map(new[] { Frame[0], Frame[1] });
                Frame = new[] { corner[0], corner[1], Frame[2] * x, Frame[3] * y };
            }
            if (Text != null)
            {
                double[] origin = map(new[] { Text.X, Text.Y });
                Text.X = origin[0]; Text.Y = origin[1]; Text.ScaleX *= x; Text.ScaleY *= y;
            }
        }
        public void GetMatrix(out double d11, out double d12, out double d21, out double d22, out double tx, out double ty)
        {
            d11 = Text != null ? Text.ScaleX : 1; d12 = 0; d21 = 0; d22 = Text != null ? Text.ScaleY : 1;
            tx = Text != null ? Text.X : 0; ty = Text != null ? Text.Y : 0;
        }

        internal Shape Clone(Layer layer)
        {
            var copy = (Shape)MemberwiseClone();
            copy.Layer = layer;
            copy.Shapes = Shapes.Select(s => s.Clone(layer)).ToList();
            copy.Fill = new Fill(); copy.Fill.CopyAssign(Fill);
            copy.Outline = new Outline { Type = Outline.Type, Width = Outline.Width }; copy.Outline.Color.CopyAssign(Outline.Color);
            if (Curve != null) { copy.Curve = new Curve(); copy.Curve.Paths.AddRange(Curve.Paths.Select(p => p.Select(q => (double[])q.Clone()).ToList())); }
            if (Frame != null) copy.Frame = (double[])Frame.Clone();
            return copy;
        }
    }

    public sealed class ShapeRange
    {
        readonly List<Shape> shapes;
        internal ShapeRange(List<Shape> shapes) { this.shapes = shapes; }
        public int Count { get { return shapes.Count; } }
        public Shape Item(int index) { return shapes[index - 1]; }
        public Rect BoundingBox { get { return Rect.Union(shapes.Select(s => s.BoundingBox)); } }
        // A new document holding copies of the shapes on a page of the same size.
        public Document CreateDocumentFrom(bool includeLinks)
        {
            Page source = shapes[0].Layer.Page;
            Document copy = source.Document.Application.CreateDocument(source.Width, source.Height, 1);
            Layer layer = copy.ActivePage.Layers[0];
            foreach (Shape shape in shapes) layer.Shapes.Add(shape.Clone(layer));
            return copy;
        }
    }

    public sealed class Curve
    {
        public readonly List<List<double[]>> Paths = new List<List<double[]>>();
        public SubPaths SubPaths { get { return new SubPaths(this); } }
        public Nodes Nodes { get { return new Nodes { Count = Paths.Sum(p => p.Count) }; } }
        internal static Rect Box(List<double[]> path)
        {
            double l = path.Min(p => p[0]), b = path.Min(p => p[1]);
            return new Rect(l, b, path.Max(p => p[0]) - l, path.Max(p => p[1]) - b);
        }
    }

    public sealed class Nodes { public int Count; }

    public sealed class SubPaths : IEnumerable
    {
        readonly Curve curve;
        internal SubPaths(Curve curve) { this.curve = curve; }
        public int Count { get { return curve.Paths.Count; } }
        public SubPath this[int index] { get { return new SubPath { BoundingBox = Curve.Box(curve.Paths[index - 1]) }; } }
        public IEnumerator GetEnumerator() { return Enumerable.Range(1, Count).Select(i => this[i]).GetEnumerator(); }
    }

    public sealed class SubPath
    {
        public Rect BoundingBox;
        public void GetBoundingBox(ref double x, ref double y, ref double width, ref double height)
        {
            x = BoundingBox.Left; y = BoundingBox.Bottom; width = BoundingBox.Width; height = BoundingBox.Height;
        }
    }

    public sealed class Char
    {
        public char Value;
        public string Font;
        public double Size, CharSpacing, BaselineShift;
        public int Style, Underline, Strikethru, Alignment;
        public Fill Fill = new Fill { Type = 1 };
        internal Char With(char value) { var copy = (Char)MemberwiseClone(); copy.Value = value; copy.Fill = new Fill(); copy.Fill.CopyAssign(Fill); return copy; }
    }

    // The text of a text shape, laid out from its first baseline (X, Y).
    public sealed class Text
    {
        public int Type;
        public TextRange Story;
        public double X, Y, ScaleX = 1, ScaleY = 1, LineSpacing = double.NaN;
        public readonly List<Char> Chars = new List<Char>();

        internal static bool Wide(char c) { return c >= 0x2E80; }
        // Each line: its first character, its end (before the break), baseline, and width.
        internal List<double[]> Layout()
        {
            var lines = new List<double[]>();
            double largest = Chars.Count == 0 ? 0 : Chars.Max(c => c.Size);
            double spacing = double.IsNaN(LineSpacing) ? largest * 1.2 : LineSpacing;
            int start = 0;
            for (int i = 0; i <= Chars.Count; i++)
            {
                if (i < Chars.Count && Chars[i].Value != '\r') continue;
                double width = 0;
                for (int j = start; j < i; j++) width += Chars[j].Size * (Wide(Chars[j].Value) ? 1 : 0.55) * ScaleX;
                lines.Add(new double[] { start, i, Y - lines.Count * spacing * ScaleY, width });
                start = i + 1;
            }
            return lines;
        }
        internal Rect Box()
        {
            var boxes = new List<Rect>();
            foreach (double[] line in Layout())
            {
                if (line[3] <= 0) continue;
                double size = Chars.Skip((int)line[0]).Take((int)(line[1] - line[0])).Max(c => c.Size) * ScaleY;
                boxes.Add(new Rect(X, line[2] - 0.1 * size, line[3], 0.9 * size));
            }
            return boxes.Count == 0 ? new Rect(X, Y, 0, 0) : Rect.Union(boxes);
        }
    }

    public sealed class TextRange
    {
        readonly Text text;
        public readonly int Start, End;
        internal TextRange(Text text, int start, int end) { this.text = text; Start = start; End = end; }
        internal IEnumerable<Char> Chars { get { return text.Chars.Skip(Start).Take(End - Start); } }
        internal Char First { get { return text.Chars[Math.Min(Start, text.Chars.Count - 1)]; } }
        void Each(Action<Char> change) { foreach (Char c in Chars) change(c); }

        public string Text { get { return new string(Chars.Select(c => c.Value).ToArray()); } }
        public int Length { get { return End - Start; } }
        public string Font { get { return First.Font; } set { Each(c => c.Font = value); } }
        public double Size { get { return First.Size; } set { Each(c => c.Size = value); } }
        public int Style { get { return First.Style; } set { Each(c => c.Style = value); } }
        public double CharSpacing { get { return First.CharSpacing; } set { Each(c => c.CharSpacing = value); } }
        public int Underline { get { return First.Underline; } set { Each(c => c.Underline = value); } }
        public int Strikethru { get { return First.Strikethru; } set { Each(c => c.Strikethru = value); } }
        public double BaselineShift { get { return First.BaselineShift; } set { Each(c => c.BaselineShift = value); } }
        public int Alignment { get { return First.Alignment; } set { Each(c => c.Alignment = value); } }
        public RangeFill Fill { get { return new RangeFill(this); } }

        // Relative to this range, as the story is the whole text.
        public TextRange Range(int start, int end) { return new TextRange(text, Start + start, Start + end); }
        public TextRanges Characters { get { return new TextRanges(Enumerable.Range(Start, Length).Select(i => new TextRange(text, i, i + 1)).ToList()); } }
        public TextRanges Lines { get { return new TextRanges(text.Layout().Select(l => new TextRange(text, (int)l[0], (int)l[1])).ToList()); } }
        public BaselineCurve Baselines
        {
            get { return new BaselineCurve { SubPaths = text.Layout().Select(l => new SubPath { BoundingBox = new Rect(text.X, l[2], l[3], 0) }).ToList() }; }
        }
        // Runs of characters that share all their attributes.
        public List<TextRange> EnumRanges()
        {
            var runs = new List<TextRange>();
            int start = Start;
            for (int i = Start + 1; i <= End; i++)
                if (i == End || !Same(text.Chars[i], text.Chars[start])) { runs.Add(new TextRange(text, start, i)); start = i; }
            return runs;
        }
        static bool Same(Char a, Char b)
        {
            return a.Font == b.Font && a.Size == b.Size && a.Style == b.Style && a.CharSpacing == b.CharSpacing && a.Underline == b.Underline
                && a.Strikethru == b.Strikethru && a.BaselineShift == b.BaselineShift && a.Fill.Type == b.Fill.Type
                && a.Fill.UniformColor.R == b.Fill.UniformColor.R && a.Fill.UniformColor.G == b.Fill.UniformColor.G && a.Fill.UniformColor.B == b.Fill.UniformColor.B;
        }
        public void CopyAttributes(TextRange source)
        {
            Char from = source.First;
            for (int i = Start; i < End; i++) text.Chars[i] = from.With(text.Chars[i].Value);
        }
        /// <summary>
        /// The line-spacing type is ignored and the value is always taken as the distance in
        /// points; in CorelDRAW the type decides how the value is read.
        /// </summary>
        public void SetLineSpacing(int type, float value) { text.LineSpacing = value; }
    }

    public sealed class RangeFill
    {
        readonly TextRange range;
        internal RangeFill(TextRange range) { this.range = range; }
        public int Type { get { return range.First.Fill.Type; } }
        public void ApplyNoFill() { foreach (Char c in range.Chars) c.Fill.ApplyNoFill(); }
        public void CopyAssign(RangeFill other) { Fill from = other.range.First.Fill; foreach (Char c in range.Chars) c.Fill.CopyAssign(from); }
    }

    public sealed class TextRanges : IEnumerable
    {
        readonly List<TextRange> list;
        internal TextRanges(List<TextRange> list) { this.list = list; }
        public int Count { get { return list.Count; } }
        public TextRange Item(int index) { return list[index - 1]; }
        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    public sealed class BaselineCurve { public List<SubPath> SubPaths; }

    public sealed class ExportOptions
    {
        public int SizeX, SizeY, ResolutionX, ResolutionY, AntiAliasingType, ImageType;
        public bool Transparent, Overwrite, MaintainAspect;
        public Rect ExportArea;
    }

    // Finish writes the PNG: the export area of the document's active page at SizeX × SizeY.
    public sealed class ExportFilter
    {
        readonly Document doc; readonly string path; readonly ExportOptions options;
        internal ExportFilter(Document doc, string path, ExportOptions options) { this.doc = doc; this.path = path; this.options = options; }
        public void Finish()
        {
            Rect area = options.ExportArea;
            using (var bitmap = new Bitmap(options.SizeX, options.SizeY, PixelFormat.Format24bppRgb))
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(System.Drawing.Color.White);
                g.SmoothingMode = options.AntiAliasingType != 0 ? SmoothingMode.AntiAlias : SmoothingMode.None;
                g.Transform = new Matrix((float)(options.SizeX / area.Width), 0, 0, (float)(-options.SizeY / area.Height),
                    (float)(-area.Left * options.SizeX / area.Width), (float)((area.Bottom + area.Height) * options.SizeY / area.Height));
                foreach (Shape shape in doc.ActivePage.Shapes) Draw(g, shape);
                bitmap.Save(path, ImageFormat.Png);
            }
        }
        static void Draw(Graphics g, Shape shape)
        {
            if (!shape.Visible) return;
            foreach (Shape child in shape.Shapes) Draw(g, child);
            if (shape.Picture != null)
            {
                var state = g.Save();
                g.TranslateTransform((float)shape.Frame[0], (float)(shape.Frame[1] + shape.Frame[3]));
                g.ScaleTransform((float)(shape.Frame[2] / shape.Picture.Width), (float)(-shape.Frame[3] / shape.Picture.Height));
                g.DrawImage(shape.Picture, 0, 0, shape.Picture.Width, shape.Picture.Height);
                g.Restore(state);
            }
            if (shape.Curve == null) return;
            using (var path = new GraphicsPath(FillMode.Alternate))
            {
                foreach (var points in shape.Curve.Paths) path.AddPolygon(points.Select(p => new PointF((float)p[0], (float)p[1])).ToArray());
                Func<Color, System.Drawing.Color> rgb = c => System.Drawing.Color.FromArgb(c.R, c.G, c.B);
                if (shape.Fill.Type != 0) using (var brush = new SolidBrush(rgb(shape.Fill.UniformColor))) g.FillPath(brush, path);
                if (shape.Outline.Type != 0) using (var pen = new Pen(rgb(shape.Outline.Color), (float)shape.Outline.Width)) g.DrawPath(pen, path);
            }
        }
    }
}
