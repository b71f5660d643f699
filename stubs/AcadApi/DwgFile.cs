// AutoCAD stand-in: the stand-in's own plain-text drawing format (any extension, .dwg or .dxf).
//
// The file's first line is "AUTOCAD-STANDIN-DRAWING 1"; lines starting with '#' are comments.
// Every other line is one record:  TYPE|h=<hex handle>|key=value|key=value...
//   HEADER     the database variables: handseed, tilemode, ctab, clayer, textstyle, limmin, limmax
//   LAYER, STYLE, DIMSTYLE, VIEW   symbol table records (name=...)
//   BLOCK      a block definition (name=*Model_Space, *Paper_Space..., base, xref=<path> for an
//              external reference); the entities that follow with owner=<its handle> are its content
//   LAYOUT     a layout (name, block=<handle of its BLOCK>, tab, and its plot settings)
//   LINE, LWPOLYLINE, CIRCLE, TEXT, MTEXT, ATTDEF, INSERT, ATTRIB, VIEWPORT   entities, in drawing
//              order; owner=<BLOCK handle>, or for ATTRIB the handle of its INSERT
// Values: numbers in invariant culture, points as x,y or x,y,z, references as hex handles;
// '\' is written "\\", '|' "\p" and a line break "\n".
// The same records copy objects between databases and keep the state a transaction puts back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal class Rec
    {
        public string Type;
        public long Handle;
        public readonly List<KeyValuePair<string, string>> Pairs = new List<KeyValuePair<string, string>>();
        /// <summary>Turns a stored handle into an id of the database being read (clones map them).</summary>
        public Func<long, ObjectId> Resolve = h => ObjectId.Null;

        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        public string this[string key]
        {
            get { foreach (var p in Pairs) if (p.Key == key) return p.Value; return null; }
        }
        public void Set(string key, string v) { if (v != null) Pairs.Add(new KeyValuePair<string, string>(key, v)); }
        public void Set(string key, double v) { Set(key, v.ToString("R", IC)); }
        public void Set(string key, bool v) { Set(key, v ? "1" : "0"); }
        public void Set(string key, Point3d p) { Set(key, D(p.X) + "," + D(p.Y) + "," + D(p.Z)); }
        public void Set(string key, Point2d p) { Set(key, D(p.X) + "," + D(p.Y)); }
        public void Set(string key, ObjectId id) { if (!id.IsNull) Set(key, id.Handle.ToString()); }
        static string D(double v) { return v.ToString("R", IC); }

        public string Str(string key, string def = "") { return this[key] ?? def; }
        public double Num(string key, double def = 0)
        {
            double v; string s = this[key];
            return s != null && double.TryParse(s, NumberStyles.Float, IC, out v) ? v : def;
        }
        public bool Bool(string key, bool def = false) { string s = this[key]; return s == null ? def : s == "1"; }
        public Point3d P3(string key) { return P3(key, Point3d.Origin); }
        public Point3d P3(string key, Point3d def)
        {
            string s = this[key]; if (s == null) return def;
            double[] v = s.Split(',').Select(x => double.Parse(x, IC)).ToArray();
            return new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0);
        }
        public Point2d P2(string key) { Point3d p = P3(key); return new Point2d(p.X, p.Y); }
        public ObjectId Id(string key)
        {
            string s = this[key];
            return string.IsNullOrEmpty(s) ? ObjectId.Null : Resolve(long.Parse(s, NumberStyles.HexNumber));
        }
        public string ToLine()
        {
            var sb = new StringBuilder(Type);
            if (Handle != 0) sb.Append("|h=").Append(Handle.ToString("X"));
            foreach (var p in Pairs) sb.Append('|').Append(p.Key).Append('=').Append(Esc(p.Value));
            return sb.ToString();
        }

        public static Rec Parse(string line)
        {
            var parts = new List<string>();
            var cur = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\\' && i + 1 < line.Length)
                {
                    char n = line[++i];
                    cur.Append(n == 'p' ? '|' : n == 'n' ? '\n' : n);
                }
                else if (c == '|') { parts.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(c);
            }
            parts.Add(cur.ToString());
            var r = new Rec { Type = parts[0].Trim() };
            foreach (string p in parts.Skip(1))
            {
                int eq = p.IndexOf('=');
                if (eq < 0) continue;
                string k = p.Substring(0, eq), v = p.Substring(eq + 1);
                if (k == "h") r.Handle = long.Parse(v, NumberStyles.HexNumber);
                else r.Pairs.Add(new KeyValuePair<string, string>(k, v));
            }
            return r;
        }

        static string Esc(string s) { return s.Replace("\\", "\\\\").Replace("|", "\\p").Replace("\n", "\\n").Replace("\r", ""); }
    }

    internal static class DwgFile
    {
        public const string Magic = "AUTOCAD-STANDIN-DRAWING 1";

        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
        {
            { "LAYER", typeof(LayerTableRecord) }, { "STYLE", typeof(TextStyleTableRecord) },
            { "DIMSTYLE", typeof(DimStyleTableRecord) }, { "VIEW", typeof(ViewTableRecord) },
            { "BLOCK", typeof(BlockTableRecord) }, { "LAYOUT", typeof(Layout) },
            { "LINE", typeof(Line) }, { "LWPOLYLINE", typeof(Polyline) }, { "CIRCLE", typeof(Circle) },
            { "TEXT", typeof(DBText) }, { "MTEXT", typeof(MText) }, { "ATTDEF", typeof(AttributeDefinition) },
            { "INSERT", typeof(BlockReference) }, { "ATTRIB", typeof(AttributeReference) }, { "VIEWPORT", typeof(Viewport) },
        };

        public static string TypeName(DBObject o) { return Types.First(kv => kv.Value == o.GetType()).Key; }
        public static DBObject Create(string type)
        {
            Type t;
            if (!Types.TryGetValue(type, out t)) throw new Runtime.Exception(Runtime.ErrorStatus.FilerError, "unknown record " + type);
            return (DBObject)Activator.CreateInstance(t, true);
        }

        public static void Read(Database db, string path)
        {
            if (!File.Exists(path)) throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, "파일을 찾을 수 없습니다: " + path);
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            if (lines.Length == 0 || lines[0].Trim() != Magic)
                throw new Runtime.Exception(Runtime.ErrorStatus.DwgNeedsRecovery, "도면 파일 형식이 아닙니다: " + Path.GetFileName(path));
            var recs = lines.Skip(1).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).Select(Rec.Parse).ToList();
            db.Clear();
            Rec header = recs.FirstOrDefault(r => r.Type == "HEADER");
            var made = new List<Tuple<DBObject, Rec>>();
            foreach (Rec r in recs)
            {
                if (r.Type == "HEADER") continue;
                DBObject o = Create(r.Type);
                db.AddObject(o, r.Handle);
                made.Add(Tuple.Create(o, r));
            }
            Func<long, ObjectId> res = h => db.ById(h);
            foreach (var m in made) { m.Item2.Resolve = res; m.Item1.ReadRec(m.Item2); }
            // Membership: table records to their tables, entities to their owners, in file order.
            foreach (var m in made) db.Attach(m.Item1);
            if (header != null) { header.Resolve = res; db.ReadHeader(header); }
        }

        public static void Write(Database db, string path)
        {
            var sb = new StringBuilder();
            sb.AppendLine(Magic);
            Rec h = new Rec { Type = "HEADER" };
            db.WriteHeader(h);
            sb.AppendLine(h.ToLine());
            foreach (DBObject o in db.Records()) sb.AppendLine(Line(o));
            foreach (BlockTableRecord b in db.Records().OfType<BlockTableRecord>())
                foreach (ObjectId id in b)
                {
                    Entity e = (Entity)id.Obj;
                    sb.AppendLine(Line(e));
                    var br = e as BlockReference;
                    if (br != null) foreach (ObjectId a in br.AttributeCollection) sb.AppendLine(Line(a.Obj));
                }
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        static string Line(DBObject o)
        {
            Rec r = new Rec { Type = TypeName(o), Handle = o.Handle.Value };
            o.WriteRec(r);
            return r.ToLine();
        }
    }
}
