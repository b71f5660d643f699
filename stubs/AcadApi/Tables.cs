// AutoCAD stand-in: symbol tables (blocks, layers, text and dimension styles, views), the
// layout dictionary, layouts and the layout manager.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class SymbolTable : DBObject, IEnumerable
    {
        internal readonly List<ObjectId> ids = new List<ObjectId>();
        internal ObjectId Find(string name)
        {
            return ids.FirstOrDefault(i => !i.IsErased && string.Equals(((SymbolTableRecord)i.Obj).Name, name, StringComparison.OrdinalIgnoreCase));
        }
        public bool Has(string name) { return !Find(name).IsNull; }
        public ObjectId this[string name]
        {
            get { ObjectId id = Find(name); if (id.IsNull) throw new Exception(ErrorStatus.KeyNotFound, "eKeyNotFound: " + name); return id; }
        }
        public ObjectId Add(SymbolTableRecord value)
        {
            if (Has(value.Name)) throw new Exception(ErrorStatus.DuplicateKey, "eDuplicateRecordName: " + value.Name);
            MarkWrite();
            db.Add(value);
            value.owner = ObjectId;
            ids.Add(value.ObjectId);
            return value.ObjectId;
        }
        public IEnumerator GetEnumerator() { return ids.Where(i => !i.IsErased).ToList().GetEnumerator(); }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
        internal override void WriteRec(Rec r) { base.WriteRec(r); r.Set("name", Name); }
        internal override void ReadRec(Rec r) { base.ReadRec(r); Name = r.Str("name"); }
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class DimStyleTable : SymbolTable { }
    public sealed class ViewTable : SymbolTable { }

    public class LayerTableRecord : SymbolTableRecord
    {
        public LayerTableRecord() { Color = Color.FromColorIndex(ColorMethod.ByAci, 7); }
        internal Color Color { get; set; }
        internal override void WriteRec(Rec r) { base.WriteRec(r); r.Set("color", Color.ToRec()); }
        internal override void ReadRec(Rec r) { base.ReadRec(r); Color = Color.FromRec(r.Str("color", "7")); }
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        internal string FileName { get; set; }
        internal override void WriteRec(Rec r) { base.WriteRec(r); r.Set("font", FileName); }
        internal override void ReadRec(Rec r) { base.ReadRec(r); FileName = r.Str("font", "txt"); }
    }

    public class DimStyleTableRecord : SymbolTableRecord { }

    public class ViewTableRecord : SymbolTableRecord
    {
        public ViewTableRecord() { ViewDirection = Vector3d.ZAxis; }
        public Point2d CenterPoint { get; set; }
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double ViewTwist { get; set; }
        public bool IsPaperspaceView { get; set; }
        public bool PerspectiveEnabled { get; set; }
        public bool FrontClipEnabled { get; set; }
        public bool BackClipEnabled { get; set; }
        public bool FrontClipAtEye { get; set; }
        internal override void WriteRec(Rec r)
        {
            base.WriteRec(r);
            r.Set("center", CenterPoint); r.Set("target", Target);
            r.Set("dir", new Point3d(ViewDirection.X, ViewDirection.Y, ViewDirection.Z));
            r.Set("width", Width); r.Set("height", Height); r.Set("twist", ViewTwist); r.Set("paper", IsPaperspaceView);
        }
        internal override void ReadRec(Rec r)
        {
            base.ReadRec(r);
            CenterPoint = r.P2("center"); Target = r.P3("target");
            Point3d d = r.P3("dir", new Point3d(0, 0, 1)); ViewDirection = new Vector3d(d.X, d.Y, d.Z);
            Width = r.Num("width"); Height = r.Num("height"); ViewTwist = r.Num("twist"); IsPaperspaceView = r.Bool("paper");
        }
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal readonly List<ObjectId> ids = new List<ObjectId>();
        internal ObjectId layout;
        Database xdb;

        internal Point3d Origin { get; set; }
        public string PathName { get; set; }
        public bool IsLayout { get { return !layout.IsNull; } }
        public bool IsAnonymous { get { return (Name ?? "").StartsWith("*"); } }
        public bool IsFromExternalReference { get { return !string.IsNullOrEmpty(PathName); } }

        public ObjectId AppendEntity(Entity entity)
        {
            MarkWrite();
            db.Add(entity);
            entity.owner = ObjectId;
            ids.Add(entity.ObjectId);
            return entity.ObjectId;
        }

        /// <summary>The referenced drawing of an external reference, read from its file (path relative to the host drawing).</summary>
        public Database GetXrefDatabase(bool incrementalSearch)
        {
            if (!IsFromExternalReference) return null;
            if (xdb != null) return xdb;
            string p = PathName;
            if (!Path.IsPathRooted(p) && db != null && db.Filename != null) p = Path.Combine(Path.GetDirectoryName(db.Filename), p);
            var x = new Database(false, true);
            x.ReadDwgFile(p, FileOpenMode.OpenForReadAndAllShare, true, "");
            return xdb = x;
        }

        public IEnumerator GetEnumerator() { return ids.Where(i => !i.IsErased).ToList().GetEnumerator(); }

        internal override void WriteRec(Rec r)
        {
            base.WriteRec(r);
            r.Set("base", Origin); r.Set("xref", PathName); r.Set("layout", layout);
        }
        internal override void ReadRec(Rec r)
        {
            base.ReadRec(r);
            Origin = r.P3("base"); PathName = r["xref"]; layout = r.Id("layout");
        }
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        internal string Key { get; private set; }
        public ObjectId Value { get; private set; }
    }

    /// <summary>The layout dictionary: layouts keyed by their names.</summary>
    public class DBDictionary : DBObject, IEnumerable
    {
        internal readonly List<ObjectId> ids = new List<ObjectId>();
        internal IEnumerable<ObjectId> Ids { get { return ids.Where(i => !i.IsErased); } }
        static string KeyOf(ObjectId id) { return ((Layout)id.Obj).LayoutName; }
        internal ObjectId SetAt(string searchKey, DBObject newValue)
        {
            MarkWrite();
            db.Add(newValue);
            newValue.owner = ObjectId;
            ids.Add(newValue.ObjectId);
            return newValue.ObjectId;
        }
        public IEnumerator GetEnumerator() { return Ids.Select(i => new DBDictionaryEntry(KeyOf(i), i)).ToList().GetEnumerator(); }
    }

    public class Layout : PlotSettings
    {
        internal Layout() : base(false) { }
        internal Layout(bool model) : base(model) { }
        public string LayoutName { get; set; }
        public int TabOrder { get; set; }
        public ObjectId BlockTableRecordId { get; internal set; }
        internal override void WriteRec(Rec r)
        {
            base.WriteRec(r);
            r.Set("name", LayoutName); r.Set("block", BlockTableRecordId); r.Set("tab", TabOrder);
        }
        internal override void ReadRec(Rec r)
        {
            base.ReadRec(r);
            LayoutName = r.Str("name"); BlockTableRecordId = r.Id("block"); TabOrder = (int)r.Num("tab");
        }
    }

    /// <summary>Current layout of the working database; its names are the layout names.</summary>
    public class LayoutManager
    {
        static readonly LayoutManager current = new LayoutManager();
        public static LayoutManager Current { get { return current; } }
        static Database Db
        {
            get
            {
                Database d = HostApplicationServices.WorkingDatabase;
                if (d == null) throw new Exception(ErrorStatus.NotApplicable, "no working database");
                return d;
            }
        }
        public string CurrentLayout
        {
            get { Database d = Db; return d.TileMode ? "Model" : d.Ctab; }
            set
            {
                Layout l = Db.LayoutNamed(value);
                if (l == null) throw new Exception(ErrorStatus.KeyNotFound, "eKeyNotFound: " + value);
                Db.Ctab = l.LayoutName;
            }
        }
    }
}
