// AutoCAD stand-in: colours and the entities the plug-in reads, makes and copies, each with its
// extents, its transform and its record in the stand-in's drawing format.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByBlock = 193, ByLayer = 192, ByColor = 194, ByAci = 195, None = 200 }

    public sealed class Color
    {
        Color(ColorMethod m, short i, byte r, byte g, byte b) { ColorMethod = m; ColorIndex = i; Red = r; Green = g; Blue = b; }
        public ColorMethod ColorMethod { get; private set; }
        public short ColorIndex { get; private set; }
        public byte Red { get; private set; }
        public byte Green { get; private set; }
        public byte Blue { get; private set; }
        public bool IsByAci { get { return ColorMethod == ColorMethod.ByAci; } }
        public bool IsByColor { get { return ColorMethod == ColorMethod.ByColor; } }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            if (colorMethod == ColorMethod.ByLayer || colorIndex == 256) return new Color(ColorMethod.ByLayer, 256, 0, 0, 0);
            if (colorMethod == ColorMethod.ByBlock || colorIndex == 0) return new Color(ColorMethod.ByBlock, 0, 0, 0, 0);
            System.Drawing.Color c = Aci(colorIndex);
            return new Color(ColorMethod.ByAci, colorIndex, c.R, c.G, c.B);
        }
        public static Color FromRgb(byte red, byte green, byte blue) { return new Color(ColorMethod.ByColor, 7, red, green, blue); }

        /// <summary>The screen colour of the first ten index colours; the rest are greys.</summary>
        static System.Drawing.Color Aci(short i)
        {
            switch (i)
            {
                case 1: return System.Drawing.Color.Red;
                case 2: return System.Drawing.Color.Yellow;
                case 3: return System.Drawing.Color.Lime;
                case 4: return System.Drawing.Color.Cyan;
                case 5: return System.Drawing.Color.Blue;
                case 6: return System.Drawing.Color.Magenta;
                case 7: return System.Drawing.Color.White;
                // Index colours above 7 come out as greys here (for example index 8 gives
                // 96,96,96), whereas the AutoCAD palette gives most of those indexes hues.
                default: int g = 40 + (i * 7) % 200; return System.Drawing.Color.FromArgb(g, g, g);
            }
        }

        internal string ToRec()
        {
            return IsByColor ? "rgb:" + Red + "," + Green + "," + Blue : ColorIndex.ToString();
        }
        internal static Color FromRec(string s)
        {
            if (s.StartsWith("rgb:"))
            {
                byte[] v = s.Substring(4).Split(',').Select(byte.Parse).ToArray();
                return FromRgb(v[0], v[1], v[2]);
            }
            return FromColorIndex(ColorMethod.ByAci, short.Parse(s));
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Extents3d
    {
        Point3d min, max;
        public Extents3d(Point3d min, Point3d max) { this.min = min; this.max = max; }
        public Point3d MinPoint { get { return min; } }
        public Point3d MaxPoint { get { return max; } }
        public void AddPoint(Point3d p)
        {
            min = new Point3d(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
            max = new Point3d(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
        }
        public void AddExtents(Extents3d e) { AddPoint(e.min); AddPoint(e.max); }
        /// <summary>The box around the transformed corners of this box.</summary>
        internal Extents3d Through(Matrix3d m)
        {
            Extents3d r = new Extents3d(min.TransformBy(m), min.TransformBy(m));
            foreach (double x in new[] { min.X, max.X })
                foreach (double y in new[] { min.Y, max.Y })
                    foreach (double z in new[] { min.Z, max.Z }) r.AddPoint(new Point3d(x, y, z).TransformBy(m));
            return r;
        }
        internal static Extents3d Of(IEnumerable<Point3d> pts)
        {
            var l = pts.ToList();
            if (l.Count == 0) throw new Exception(ErrorStatus.InvalidInput, "eInvalidExtents");
            var e = new Extents3d(l[0], l[0]);
            foreach (var p in l) e.AddPoint(p);
            return e;
        }
    }

    public struct Extents2d
    {
        public Extents2d(double minX, double minY, double maxX, double maxY) : this() { MinPoint = new Point2d(minX, minY); MaxPoint = new Point2d(maxX, maxY); }
        public Point2d MinPoint { get; private set; }
        public Point2d MaxPoint { get; private set; }
    }

    public abstract class Entity : DBObject
    {
        protected Entity() { Layer = "0"; Color = Color.FromColorIndex(ColorMethod.ByLayer, 256); }
        public string Layer { get; set; }
        public Color Color { get; set; }
        public virtual Extents3d GeometricExtents { get { throw new Exception(ErrorStatus.InvalidInput, "eInvalidExtents"); } }
        /// <summary>
        /// TransformBy is internal in this stub, and entity types that do not override it ignore
        /// the matrix, whereas in AutoCAD Entity.TransformBy is public and moves every entity.
        /// </summary>
        internal virtual void TransformBy(Matrix3d transform) { }

        /// <summary>
        /// This stub sets only the layer, a ByLayer colour and, for text, the style. AutoCAD also
        /// applies the current linetype, lineweight and other defaults, and it takes the colour
        /// from the current entity colour rather than always ByLayer.
        /// </summary>
        public void SetDatabaseDefaults(Database db)
        {
            if (db == null) return;
            var l = db.Clayer.Obj as LayerTableRecord;
            Layer = l == null ? "0" : l.Name;
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            var t = this as DBText;
            if (t != null && t.TextStyleId.IsNull) t.TextStyleId = db.Textstyle;
        }

        /// <summary>A copy that belongs to no database (what Explode hands out).</summary>
        internal Entity Copy()
        {
            var n = (Entity)Activator.CreateInstance(GetType(), true);
            var r = new Rec();
            WriteRec(r);
            Database d = db;
            r.Resolve = h => d == null ? ObjectId.Null : d.ById(h);
            n.ReadRec(r);
            n.owner = ObjectId.Null;
            return n;
        }

        internal static double Angle(Vector3d v) { return Math.Atan2(v.Y, v.X); }

        internal override void WriteRec(Rec r) { base.WriteRec(r); r.Set("layer", Layer); r.Set("color", Color.ToRec()); }
        internal override void ReadRec(Rec r) { base.ReadRec(r); Layer = r.Str("layer", "0"); Color = Color.FromRec(r.Str("color", "256")); }
    }

    public class Line : Entity
    {
        internal const string Dxf = "LINE";
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public override Extents3d GeometricExtents { get { return Extents3d.Of(new[] { StartPoint, EndPoint }); } }
        internal override void TransformBy(Matrix3d m) { MarkWrite(); StartPoint = StartPoint.TransformBy(m); EndPoint = EndPoint.TransformBy(m); }
        internal override void WriteRec(Rec r) { base.WriteRec(r); r.Set("p1", StartPoint); r.Set("p2", EndPoint); }
        internal override void ReadRec(Rec r) { base.ReadRec(r); StartPoint = r.P3("p1"); EndPoint = r.P3("p2"); }
    }

    public class Circle : Entity
    {
        internal const string Dxf = "CIRCLE";
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public override Extents3d GeometricExtents
        {
            get { var d = new Vector3d(Radius, Radius, 0); return new Extents3d(Center + (-1 * d), Center + d); }
        }
        internal override void TransformBy(Matrix3d m)
        {
            MarkWrite();
            Radius *= Vector3d.XAxis.TransformBy(m).Length;
            Center = Center.TransformBy(m);
        }
        internal override void WriteRec(Rec r) { base.WriteRec(r); r.Set("center", Center); r.Set("r", Radius); }
        internal override void ReadRec(Rec r) { base.ReadRec(r); Center = r.P3("center"); Radius = r.Num("r"); }
    }

    public class Polyline : Entity
    {
        internal const string Dxf = "LWPOLYLINE";
        readonly List<double[]> v = new List<double[]>();
        public bool Closed { get; set; }
        internal double Elevation { get; set; }
        public int NumberOfVertices { get { return v.Count; } }
        public Point2d GetPoint2dAt(int index) { return new Point2d(v[index][0], v[index][1]); }
        public double GetBulgeAt(int index) { return v[index][2]; }
        public Point3d GetPoint3dAt(int index) { return new Point3d(v[index][0], v[index][1], Elevation); }
        public override Extents3d GeometricExtents { get { return Extents3d.Of(Enumerable.Range(0, v.Count).Select(GetPoint3dAt)); } }
        internal override void TransformBy(Matrix3d m)
        {
            MarkWrite();
            for (int i = 0; i < v.Count; i++) { Point3d p = GetPoint3dAt(i).TransformBy(m); v[i][0] = p.X; v[i][1] = p.Y; }
        }
        internal override void WriteRec(Rec r)
        {
            base.WriteRec(r);
            r.Set("closed", Closed); r.Set("elev", Elevation);
            r.Set("pts", string.Join(";", v.Select(p => string.Join(",", p.Select(x => x.ToString("R", System.Globalization.CultureInfo.InvariantCulture))))));
        }
        internal override void ReadRec(Rec r)
        {
            base.ReadRec(r);
            Closed = r.Bool("closed"); Elevation = r.Num("elev");
            v.Clear();
            foreach (string p in r.Str("pts").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                double[] x = p.Split(',').Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                v.Add(new[] { x[0], x[1], x.Length > 2 ? x[2] : 0 });
            }
        }
    }

    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

    /// <summary>A field in a text; the stand-in evaluates the drawing's file name variable.</summary>
    public class Field : DBObject
    {
        string code;
        public Field() { }
        public Field(string value) { code = value; }
        internal string GetFieldCode() { return code; }
        /// <summary>
        /// Evaluate has an empty body in this stub. A text's field value is worked out again each
        /// time TextString is read, and only file name codes are understood; any other code gives
        /// "####".
        /// </summary>
        public void Evaluate() { }
        /// <summary>%&lt;\AcVar Filename \f "%fnN"&gt;%: 2 name, 6 name with extension, 3 path and name, 7 full path.</summary>
        internal string Value(Database d)
        {
            string f = d == null ? null : d.Filename;
            if (f == null || code == null || code.IndexOf("Filename", StringComparison.OrdinalIgnoreCase) < 0) return "####";
            if (code.Contains("%fn2")) return Path.GetFileNameWithoutExtension(f);
            if (code.Contains("%fn6")) return Path.GetFileName(f);
            if (code.Contains("%fn3")) return Path.Combine(Path.GetDirectoryName(f), Path.GetFileNameWithoutExtension(f));
            return f;
        }
    }

    public class DBText : Entity
    {
        internal const string Dxf = "TEXT";
        string text = "";
        Field fld;
        public DBText() { Height = 2.5; WidthFactor = 1; }
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; }
        public double WidthFactor { get; set; }
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public string TextString { get { return fld != null ? fld.Value(db) : text; } set { MarkWrite(); text = value ?? ""; fld = null; } }
        public bool HasFields { get { return fld != null; } }
        public void SetField(Field f) { MarkWrite(); fld = f; }
        bool Aligned { get { return HorizontalMode != TextHorizontalMode.TextLeft || VerticalMode != TextVerticalMode.TextBase; } }

        /// <summary>Width of a line of text: narrow for Latin letters and digits, square for the rest.</summary>
        internal static double TextWidth(string s, double h, double wf)
        {
            // Widths are estimated from character counts rather than from font metrics as AutoCAD
            // measures them. For example, "AB" at height 2.5 and width factor 1 gives 0.7*2.5*2 =
            // 3.5.
            double w = 0;
            foreach (char c in s ?? "") w += (c < 128 ? 0.7 : 1.0) * h * wf;
            return w;
        }
        /// <summary>Box corners around the anchor in the text's own direction, then rotated.</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                double w = TextWidth(TextString, Height, WidthFactor), h = Height;
                if (w <= 0) w = h * 0.01;
                double x0 = 0, y0 = 0;
                Point3d a = Position;
                if (Aligned)
                {
                    a = AlignmentPoint;
                    x0 = HorizontalMode == TextHorizontalMode.TextRight ? -w : HorizontalMode == TextHorizontalMode.TextLeft ? 0 : -w / 2;
                    y0 = VerticalMode == TextVerticalMode.TextTop ? -h : VerticalMode == TextVerticalMode.TextVerticalMid || HorizontalMode == TextHorizontalMode.TextMid ? -h / 2 : 0;
                }
                Matrix3d m = Matrix3d.Displacement(a - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin);
                return new Extents3d(new Point3d(x0, y0, 0), new Point3d(x0 + w, y0 + h, 0)).Through(m);
            }
        }
        public void AdjustAlignment(Database alignmentDb)
        {
            // The database argument is ignored here. Position is derived from this stub's
            // estimated box alone, with no text style or font taken into account as AutoCAD would.
            if (!Aligned) return;
            Extents3d e = new DBText { TextString = TextString, Height = Height, WidthFactor = WidthFactor, HorizontalMode = HorizontalMode, VerticalMode = VerticalMode, AlignmentPoint = AlignmentPoint }.GeometricExtents;
            Vector3d off = e.MinPoint - AlignmentPoint;
            Position = AlignmentPoint + off.TransformBy(Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin));
        }
        internal override void TransformBy(Matrix3d m)
        {
            MarkWrite();
            Vector3d x = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m);
            Vector3d y = new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0).TransformBy(m);
            Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m);
            if (y.Length > 0) { WidthFactor *= x.Length / y.Length; Height *= y.Length; }
            Rotation = Angle(x);
        }
        internal override void WriteRec(Rec r)
        {
            base.WriteRec(r);
            r.Set("pos", Position); r.Set("align", AlignmentPoint); r.Set("height", Height); r.Set("wf", WidthFactor);
            r.Set("rot", Rotation); r.Set("style", TextStyleId); r.Set("hmode", (int)HorizontalMode); r.Set("vmode", (int)VerticalMode);
            r.Set("text", TextString);
            if (fld != null) r.Set("field", fld.GetFieldCode());
        }
        internal override void ReadRec(Rec r)
        {
            base.ReadRec(r);
            Position = r.P3("pos"); AlignmentPoint = r.P3("align"); Height = r.Num("height", 2.5); WidthFactor = r.Num("wf", 1);
            Rotation = r.Num("rot"); TextStyleId = r.Id("style");
            HorizontalMode = (TextHorizontalMode)(int)r.Num("hmode"); VerticalMode = (TextVerticalMode)(int)r.Num("vmode");
            text = r.Str("text"); fld = r["field"] == null ? null : new Field(r["field"]);
        }
    }

    public class AttributeDefinition : DBText
    {
        internal new const string Dxf = "ATTDEF";
        internal string Tag { get; set; }
        internal string Prompt { get; set; }
        internal bool Invisible { get; set; }
        internal bool Constant { get; set; }
        internal override void WriteRec(Rec r) { base.WriteRec(r); r.Set("tag", Tag); r.Set("prompt", Prompt); r.Set("invisible", Invisible); r.Set("constant", Constant); }
        internal override void ReadRec(Rec r) { base.ReadRec(r); Tag = r.Str("tag"); Prompt = r.Str("prompt"); Invisible = r.Bool("invisible"); Constant = r.Bool("constant"); }
    }

    public class AttributeReference : DBText
    {
        internal new const string Dxf = "ATTRIB";
        public string Tag { get; set; }
        internal bool Invisible { get; set; }
        internal override void WriteRec(Rec r) { base.WriteRec(r); r.Set("tag", Tag); r.Set("invisible", Invisible); }
        internal override void ReadRec(Rec r) { base.ReadRec(r); Tag = r.Str("tag"); Invisible = r.Bool("invisible"); }
    }

    public class MText : Entity
    {
        internal const string Dxf = "MTEXT";
        public MText() { TextHeight = 2.5; Contents = ""; }
        internal Point3d Location { get; set; }
        public string Contents { get; set; }
        internal double TextHeight { get; set; }
        internal double Width { get; set; }
        internal double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        /// <summary>Top-left attachment: lines run down from the location.</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                string[] lines = (Contents ?? "").Split(new[] { "\\P" }, StringSplitOptions.None);
                double w = Width > 0 ? Width : lines.Max(l => DBText.TextWidth(l, TextHeight, 1));
                double h = TextHeight * (1 + 1.5 * (lines.Length - 1));
                Matrix3d m = Matrix3d.Displacement(Location - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin);
                return new Extents3d(new Point3d(0, -h, 0), new Point3d(Math.Max(w, TextHeight * 0.01), 0, 0)).Through(m);
            }
        }
        internal override void TransformBy(Matrix3d m)
        {
            MarkWrite();
            Vector3d x = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m);
            Location = Location.TransformBy(m); TextHeight *= x.Length; Width *= x.Length; Rotation = Angle(x);
        }
        internal override void WriteRec(Rec r)
        {
            base.WriteRec(r);
            r.Set("pos", Location); r.Set("height", TextHeight); r.Set("width", Width); r.Set("rot", Rotation); r.Set("style", TextStyleId); r.Set("text", Contents);
        }
        internal override void ReadRec(Rec r)
        {
            base.ReadRec(r);
            Location = r.P3("pos"); TextHeight = r.Num("height", 2.5); Width = r.Num("width"); Rotation = r.Num("rot"); TextStyleId = r.Id("style"); Contents = r.Str("text");
        }
    }

    public class AttributeCollection : IEnumerable
    {
        readonly BlockReference br;
        internal AttributeCollection(BlockReference b) { br = b; }
        public int Count { get { return br.attribs.Count(i => !i.IsErased); } }
        public IEnumerator GetEnumerator() { return br.attribs.Where(i => !i.IsErased).ToList().GetEnumerator(); }
    }

    public class BlockReference : Entity
    {
        internal const string Dxf = "INSERT";
        internal readonly List<ObjectId> attribs = new List<ObjectId>();
        internal ObjectId blockId;
        public BlockReference() { ScaleFactors = new Scale3d(1); }
        public BlockReference(Point3d position, ObjectId blockTableRecord) : this() { Position = position; blockId = blockTableRecord; }
        public Point3d Position { get; set; }
        /// <summary>
        /// Rotation is internal in this stub, while AutoCAD's BlockReference exposes it publicly.
        /// </summary>
        internal double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; }
        public ObjectId BlockTableRecord { get { return blockId; } set { MarkWrite(); blockId = value; } }
        public string Name { get { var b = blockId.Obj as BlockTableRecord; return b == null ? "" : b.Name; } }
        /// <summary>
        /// Always false in this stub, so no reference is ever reported as a dynamic block, unlike
        /// AutoCAD.
        /// </summary>
        public bool IsDynamicBlock { get { return false; } }
        public ObjectId DynamicBlockTableRecord { get { return blockId; } }
        public AttributeCollection AttributeCollection { get { return new AttributeCollection(this); } }

        public Matrix3d BlockTransform
        {
            get
            {
                var b = blockId.Obj as BlockTableRecord;
                Point3d o = b == null ? Point3d.Origin : b.Origin;
                return Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                    * Matrix3d.Scaling(ScaleFactors) * Matrix3d.Displacement(Point3d.Origin - o);
            }
        }

        /// <summary>The definition's entities (an external reference's model space) through the block transform, and the attributes.</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                var b = blockId.Obj as BlockTableRecord;
                Extents3d? e = null;
                IEnumerable content = b == null ? new ObjectId[0] : b.IsFromExternalReference
                    ? (IEnumerable)(SymbolUtilityServices.GetBlockModelSpaceId(b.GetXrefDatabase(false)).Obj as BlockTableRecord) : b;
                Matrix3d m = BlockTransform;
                foreach (ObjectId id in content)
                {
                    Extents3d x;
                    try { x = ((Entity)id.Obj).GeometricExtents.Through(m); } catch { continue; }
                    if (e == null) e = x; else { var y = e.Value; y.AddExtents(x); e = y; }
                }
                foreach (ObjectId id in AttributeCollection)
                {
                    var a = (AttributeReference)id.Obj;
                    if (a.Invisible || string.IsNullOrEmpty(a.TextString)) continue;
                    if (e == null) e = a.GeometricExtents; else { var y = e.Value; y.AddExtents(a.GeometricExtents); e = y; }
                }
                if (e == null) throw new Exception(ErrorStatus.InvalidInput, "eInvalidExtents");
                return e.Value;
            }
        }

        internal override void TransformBy(Matrix3d m)
        {
            MarkWrite();
            Vector3d x = Vector3d.XAxis.TransformBy(m), y = Vector3d.YAxis.TransformBy(m);
            Position = Position.TransformBy(m);
            Rotation += Angle(x);
            ScaleFactors = new Scale3d(ScaleFactors.X * x.Length, ScaleFactors.Y * y.Length, ScaleFactors.Z);
            foreach (ObjectId a in AttributeCollection) ((Entity)a.Obj).TransformBy(m);
        }

        /// <summary>Copies of the definition's entities placed by the block transform (attribute definitions included).</summary>
        public void Explode(DBObjectCollection entitySet)
        {
            var b = blockId.Obj as BlockTableRecord;
            if (b == null || b.IsFromExternalReference) throw new Exception(ErrorStatus.NotApplicable, "eCannotExplodeEntity");
            Matrix3d m = BlockTransform;
            foreach (ObjectId id in b)
            {
                Entity c = ((Entity)id.Obj).Copy();
                c.TransformBy(m);
                entitySet.Add(c);
            }
        }

        internal override void WriteRec(Rec r)
        {
            base.WriteRec(r);
            r.Set("block", blockId); r.Set("pos", Position); r.Set("rot", Rotation);
            r.Set("scale", new Point3d(ScaleFactors.X, ScaleFactors.Y, ScaleFactors.Z));
        }
        internal override void ReadRec(Rec r)
        {
            base.ReadRec(r);
            blockId = r.Id("block"); Position = r.P3("pos"); Rotation = r.Num("rot");
            Point3d s = r.P3("scale", new Point3d(1, 1, 1)); ScaleFactors = new Scale3d(s.X, s.Y, s.Z);
        }
    }

    public class Viewport : Entity
    {
        internal const string Dxf = "VIEWPORT";
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int Number { get; internal set; }
        internal Point2d ViewCenter { get; set; }
        internal double ViewHeight { get; set; }
        public override Extents3d GeometricExtents
        {
            get { var d = new Vector3d(Width / 2, Height / 2, 0); return new Extents3d(CenterPoint + (-1 * d), CenterPoint + d); }
        }
        internal override void WriteRec(Rec r)
        {
            base.WriteRec(r);
            r.Set("center", CenterPoint); r.Set("width", Width); r.Set("height", Height); r.Set("number", Number);
            r.Set("viewcenter", ViewCenter); r.Set("viewheight", ViewHeight);
        }
        internal override void ReadRec(Rec r)
        {
            base.ReadRec(r);
            CenterPoint = r.P3("center"); Width = r.Num("width"); Height = r.Num("height"); Number = (int)r.Num("number");
            ViewCenter = r.P2("viewcenter"); ViewHeight = r.Num("viewheight");
        }
    }
}
