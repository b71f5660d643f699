// AutoCAD stand-in: an in-memory drawing database with handles, object ids, transactions that
// put back what they changed when they are not committed, copying between databases (Insert,
// Wblock, external references) and files in the stand-in's text format (see DwgFile.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1 }
    public enum FileOpenMode { OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3 }
    public enum DwgVersion { Current = 0, Newest = 33 }
    public enum DxfCode { Start = 0 }

    public struct Handle
    {
        readonly long v;
        public Handle(long value) { v = value; }
        public long Value { get { return v; } }
        public override string ToString() { return v.ToString("X"); }
    }

    public struct ObjectId
    {
        internal readonly DBObject Obj;
        internal ObjectId(DBObject o) { Obj = o; }
        public static ObjectId Null { get { return new ObjectId(null); } }
        public bool IsNull { get { return Obj == null; } }
        public bool IsErased { get { return Obj != null && Obj.erased; } }
        public Handle Handle { get { return Obj == null ? new Handle(0) : Obj.Handle; } }
        public Database Database { get { return Obj == null ? null : Obj.db; } }
        public RXClass ObjectClass { get { return Obj == null ? null : RXObject.GetClass(Obj.GetType()); } }
        public static bool operator ==(ObjectId a, ObjectId b) { return ReferenceEquals(a.Obj, b.Obj); }
        public static bool operator !=(ObjectId a, ObjectId b) { return !ReferenceEquals(a.Obj, b.Obj); }
        public override bool Equals(object o) { return o is ObjectId && (ObjectId)o == this; }
        public override int GetHashCode() { return Obj == null ? 0 : Obj.GetHashCode(); }
        public override string ToString() { return "(" + Handle + ")"; }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; private set; }
        public object Value { get; private set; }
    }

    public abstract class DBObject : RXObject
    {
        internal Database db;
        internal long handle;
        internal bool erased;
        internal ObjectId owner;

        public ObjectId ObjectId { get { return db == null ? ObjectId.Null : new ObjectId(this); } }
        public Handle Handle { get { return new Handle(handle); } }
        public Database Database { get { return db; } }
        public bool IsErased { get { return erased; } }
        public void Erase() { MarkWrite(); erased = true; }
        public void UpgradeOpen() { MarkWrite(); }
        internal void MarkWrite() { if (db != null) db.TransactionManager.Touch(this); }

        internal virtual void WriteRec(Rec r) { r.Set("owner", owner); if (erased) r.Set("erased", true); }
        internal virtual void ReadRec(Rec r) { owner = r.Id("owner"); erased = r.Bool("erased"); }
    }

    public class DBObjectCollection : IEnumerable
    {
        readonly List<DBObject> items = new List<DBObject>();
        public void Add(DBObject o) { items.Add(o); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class ObjectIdCollection : IEnumerable
    {
        readonly List<ObjectId> items = new List<ObjectId>();
        public int Count { get { return items.Count; } }
        public int Add(ObjectId id) { items.Add(id); return items.Count - 1; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class Transaction : IDisposable
    {
        readonly TransactionManager tm;
        internal readonly Dictionary<DBObject, Rec> Snaps = new Dictionary<DBObject, Rec>();
        internal readonly List<DBObject> Added = new List<DBObject>();
        bool done;
        internal Transaction(TransactionManager m) { tm = m; }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.IsNull) throw new Exception(ErrorStatus.InvalidInput, "eNullObjectId");
            if (id.Obj.erased) throw new Exception(ErrorStatus.WasErased, "eWasErased");
            if (mode == OpenMode.ForWrite) Touch(id.Obj);
            return id.Obj;
        }
        internal void Touch(DBObject o)
        {
            if (Snaps.ContainsKey(o) || Added.Contains(o)) return;
            Rec r = new Rec();
            o.WriteRec(r);
            Snaps[o] = r;
        }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { if (add && !Added.Contains(obj)) Added.Add(obj); }
        public void Commit() { if (!done) { done = true; tm.End(this, true); } }
        /// <summary>Not committed: puts back what the transaction changed.</summary>
        public void Dispose() { if (!done) { done = true; tm.End(this, false); } }
    }

    public class TransactionManager
    {
        readonly Database db;
        readonly List<Transaction> open = new List<Transaction>();
        internal TransactionManager(Database d) { db = d; }
        internal Transaction TopTransaction { get { return open.Count == 0 ? null : open[open.Count - 1]; } }
        public Transaction StartTransaction() { var t = new Transaction(this); open.Add(t); return t; }
        internal void Touch(DBObject o) { if (TopTransaction != null) TopTransaction.Touch(o); }
        internal void Added(DBObject o) { if (TopTransaction != null) TopTransaction.AddNewlyCreatedDBObject(o, true); }

        internal void End(Transaction t, bool commit)
        {
            int i = open.IndexOf(t);
            if (i < 0) return;
            // Inner transactions end with the one that ends.
            for (int k = open.Count - 1; k > i; k--) End(open[k], commit);
            open.RemoveAt(i);
            Transaction outer = TopTransaction;
            if (commit)
            {
                if (outer == null) return;
                foreach (var kv in t.Snaps) if (!outer.Snaps.ContainsKey(kv.Key) && !outer.Added.Contains(kv.Key)) outer.Snaps[kv.Key] = kv.Value;
                foreach (var o in t.Added) if (!outer.Added.Contains(o)) outer.Added.Add(o);
                return;
            }
            foreach (var kv in t.Snaps)
            {
                kv.Value.Resolve = h => (kv.Key.db ?? db).ById(h);
                kv.Key.ReadRec(kv.Value);
            }
            for (int k = t.Added.Count - 1; k >= 0; k--) if (t.Added[k].db != null) t.Added[k].db.Remove(t.Added[k]);
        }
    }

    public sealed class HostApplicationServices
    {
        static Database working;
        static readonly HostApplicationServices current = new HostApplicationServices();
        public static HostApplicationServices Current { get { return current; } }
        public static Database WorkingDatabase
        {
            get
            {
                if (working != null) return working;
                var d = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                return d == null ? null : d.Database;
            }
            set { working = value; }
        }
        /// <summary>Looks in the host's support folders (and its plot-style folder) for a file.</summary>
        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            // The database and hint arguments are ignored in this stub. Only the name as given,
            // the plot-style folder and the support folder are searched, unlike AutoCAD, which
            // searches its configured support paths.
            if (File.Exists(fileName)) return Path.GetFullPath(fileName);
            foreach (string d in new[] { Stand.PlotStyleDir, Stand.SupportDir })
            {
                string p = Path.Combine(d, Path.GetFileName(fileName));
                if (File.Exists(p)) return p;
            }
            throw new Exception(ErrorStatus.FileNotFound, fileName);
        }
    }

    public enum FindFileHint { Default = 0 }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) { return db.blocks.Find(BlockTableRecord.ModelSpace); }
        internal static ObjectId GetBlockPaperSpaceId(Database db) { return db.blocks.Find(BlockTableRecord.PaperSpace); }
    }

    public class Database : IDisposable
    {
        readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        long handseed = 1;
        internal BlockTable blocks;
        internal LayerTable layers;
        internal TextStyleTable styles;
        internal DimStyleTable dimStyles;
        internal ViewTable views;
        internal DBDictionary layouts;
        readonly TransactionManager tm;
        string ctab = "Model";
        Point3d extmin = new Point3d(1e20, 1e20, 1e20), extmax = new Point3d(-1e20, -1e20, -1e20);

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            tm = new TransactionManager(this);
            Clear();
            if (!buildDefaultDrawing) return;
            layers.Add(new LayerTableRecord { Name = "0" });
            styles.Add(new TextStyleTableRecord { Name = "Standard" });
            dimStyles.Add(new DimStyleTableRecord { Name = "Standard" });
            var ms = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            var ps = new BlockTableRecord { Name = BlockTableRecord.PaperSpace };
            blocks.Add(ms); blocks.Add(ps);
            var lm = new Layout(true) { LayoutName = "Model", TabOrder = 0, BlockTableRecordId = ms.ObjectId };
            var l1 = new Layout(false) { LayoutName = "Layout1", TabOrder = 1, BlockTableRecordId = ps.ObjectId };
            layouts.SetAt(lm.LayoutName, lm); layouts.SetAt(l1.LayoutName, l1);
            ms.layout = lm.ObjectId; ps.layout = l1.ObjectId;
            Clayer = layers["0"]; Textstyle = styles["Standard"];
        }

        /// <summary>Empties the database, leaving its tables and layout dictionary (handles 1 to 6).</summary>
        internal void Clear()
        {
            objects.Clear(); handseed = 1;
            AddObject(blocks = new BlockTable(), 0); AddObject(layers = new LayerTable(), 0);
            AddObject(styles = new TextStyleTable(), 0); AddObject(dimStyles = new DimStyleTable(), 0);
            AddObject(views = new ViewTable(), 0); AddObject(layouts = new DBDictionary(), 0);
            TileMode = true; ctab = "Model";
            Limmin = new Point2d(0, 0); Limmax = new Point2d(420, 297);
        }

        public TransactionManager TransactionManager { get { return tm; } }
        public ObjectId BlockTableId { get { return blocks.ObjectId; } }
        public ObjectId LayerTableId { get { return layers.ObjectId; } }
        public ObjectId TextStyleTableId { get { return styles.ObjectId; } }
        public ObjectId DimStyleTableId { get { return dimStyles.ObjectId; } }
        public ObjectId ViewTableId { get { return views.ObjectId; } }
        public ObjectId LayoutDictionaryId { get { return layouts.ObjectId; } }
        internal ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public bool TileMode { get; set; }
        public Point2d Limmin { get; set; }
        public Point2d Limmax { get; set; }
        public Point3d Extmin { get { return extmin; } }
        public Point3d Extmax { get { return extmax; } }
        internal string Filename { get; private set; }
        public DwgVersion OriginalFileVersion { get; private set; }

        internal string Ctab
        {
            get { return ctab; }
            set { ctab = value; TileMode = string.Equals(value, "Model", StringComparison.OrdinalIgnoreCase); }
        }
        internal Layout LayoutNamed(string name)
        {
            return layouts.Ids.Select(i => i.Obj).OfType<Layout>().FirstOrDefault(l => string.Equals(l.LayoutName, name, StringComparison.OrdinalIgnoreCase));
        }

        public ObjectId CurrentSpaceId
        {
            get
            {
                if (TileMode) return SymbolUtilityServices.GetBlockModelSpaceId(this);
                Layout l = LayoutNamed(ctab);
                return l == null ? SymbolUtilityServices.GetBlockPaperSpaceId(this) : l.BlockTableRecordId;
            }
        }

        // ---- objects ----
        internal void AddObject(DBObject o, long h)
        {
            if (h == 0) h = handseed;
            o.db = this;
            o.handle = h;
            objects[h] = o;
            if (h >= handseed) handseed = h + 1;
        }
        internal ObjectId Add(DBObject o)
        {
            if (o.db == this) return o.ObjectId;
            AddObject(o, 0);
            tm.Added(o);
            return o.ObjectId;
        }
        internal ObjectId ById(long h) { DBObject o; return objects.TryGetValue(h, out o) ? o.ObjectId : ObjectId.Null; }
        internal void Remove(DBObject o)
        {
            objects.Remove(o.handle);
            var ob = o.owner.Obj;
            if (ob is BlockTableRecord) ((BlockTableRecord)ob).ids.Remove(o.ObjectId);
            if (ob is BlockReference) ((BlockReference)ob).attribs.Remove(o.ObjectId);
            if (o is SymbolTableRecord) foreach (var t in new SymbolTable[] { blocks, layers, styles, dimStyles, views }) t.ids.Remove(o.ObjectId);
            if (o is Layout) layouts.ids.Remove(o.ObjectId);
            o.db = null;
        }
        /// <summary>Puts a read or copied object where it belongs: records in their table, entities with their owner.</summary>
        internal void Attach(DBObject o)
        {
            if (o is BlockTableRecord) blocks.ids.Add(o.ObjectId);
            else if (o is LayerTableRecord) layers.ids.Add(o.ObjectId);
            else if (o is TextStyleTableRecord) styles.ids.Add(o.ObjectId);
            else if (o is DimStyleTableRecord) dimStyles.ids.Add(o.ObjectId);
            else if (o is ViewTableRecord) views.ids.Add(o.ObjectId);
            else if (o is Layout) layouts.ids.Add(o.ObjectId);
            else if (o.owner.Obj is BlockTableRecord) ((BlockTableRecord)o.owner.Obj).ids.Add(o.ObjectId);
            else if (o.owner.Obj is BlockReference) ((BlockReference)o.owner.Obj).attribs.Add(o.ObjectId);
        }
        /// <summary>Table records and layouts, live, in table order (what a file holds before the entities).</summary>
        internal IEnumerable<DBObject> Records()
        {
            foreach (var t in new SymbolTable[] { layers, styles, dimStyles, views, blocks })
                foreach (ObjectId id in t.ids) if (!id.IsErased) yield return id.Obj;
            foreach (ObjectId id in layouts.ids) if (!id.IsErased) yield return id.Obj;
        }

        public bool TryGetObjectId(Handle h, out ObjectId id)
        {
            id = ById(h.Value);
            return !id.IsNull;
        }

        // ---- header ----
        internal void WriteHeader(Rec r)
        {
            r.Set("handseed", handseed.ToString("X"));
            r.Set("tilemode", TileMode); r.Set("ctab", ctab);
            r.Set("clayer", Clayer); r.Set("textstyle", Textstyle);
            r.Set("limmin", Limmin); r.Set("limmax", Limmax);
            r.Set("version", ((int)(OriginalFileVersion == DwgVersion.Current ? DwgVersion.Newest : OriginalFileVersion)).ToString(CultureInfo.InvariantCulture));
        }
        internal void ReadHeader(Rec r)
        {
            long hs = long.Parse(r.Str("handseed", "1"), NumberStyles.HexNumber);
            if (hs > handseed) handseed = hs;
            ctab = r.Str("ctab", "Model"); TileMode = r.Bool("tilemode", true);
            Clayer = r.Id("clayer"); Textstyle = r.Id("textstyle");
            if (Clayer.IsNull) Clayer = layers.Find("0");
            if (Textstyle.IsNull) Textstyle = styles.Find("Standard");
            Limmin = r.P2("limmin"); Limmax = r.P2("limmax");
            OriginalFileVersion = (DwgVersion)(int)r.Num("version", (int)DwgVersion.Newest);
        }

        // ---- files ----
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            // The mode, allowCPConversion and password arguments are ignored in this stub. The
            // file is read in the text format handled by DwgFile, unlike AutoCAD, which reads a
            // DWG file.
            DwgFile.Read(this, fileName);
            Filename = Path.GetFullPath(fileName);
        }
        /// <summary>
        /// logFilename is ignored, and the file is read in the same text format as ReadDwgFile,
        /// unlike AutoCAD, which imports a DXF file.
        /// </summary>
        public void DxfIn(string fileName, string logFilename) { ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, true, ""); }
        /// <summary>
        /// Empty body in this stub, unlike AutoCAD, which loads any objects not yet read and closes
        /// the file when asked.
        /// </summary>
        public void CloseInput(bool closeFile) { }
        public void SaveAs(string fileName, DwgVersion version)
        {
            if (version != DwgVersion.Current) OriginalFileVersion = version;
            // The text format is written in this stub, unlike AutoCAD, which writes a DWG file.
            // With DwgVersion.Current the recorded version is kept unchanged.
            DwgFile.Write(this, fileName);
            Filename = Path.GetFullPath(fileName);
        }

        /// <summary>Extents of model space from its entities; an empty drawing leaves min above max.</summary>
        public void UpdateExt(bool bestFit)
        {
            // bestFit is ignored in this stub.
            Extents3d? e = null;
            foreach (ObjectId id in blocks.Find(BlockTableRecord.ModelSpace).Obj as BlockTableRecord)
            {
                Extents3d x;
                try { x = ((Entity)id.Obj).GeometricExtents; } catch { continue; }
                if (e == null) e = x; else { var y = e.Value; y.AddExtents(x); e = y; }
            }
            extmin = e == null ? new Point3d(1e20, 1e20, 1e20) : e.Value.MinPoint;
            extmax = e == null ? new Point3d(-1e20, -1e20, -1e20) : e.Value.MaxPoint;
        }

        // ---- copies between databases ----
        /// <summary>Model space of another drawing as a new block definition; names already here win.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            // preserveSourceDatabase is ignored in this stub.
            var c = new Cloner(dataBase, this);
            c.AllSymbols();
            var btr = new BlockTableRecord { Name = blockName };
            blocks.Add(btr);
            var ms = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(dataBase).Obj;
            c.Map(ms, btr);
            c.Copy(ms.Cast<ObjectId>().Select(i => i.Obj));
            return btr.ObjectId;
        }

        /// <summary>The given objects, with the definitions they use, in a new database's model space.</summary>
        public Database Wblock(ObjectIdCollection outObjIds, Point3d basePoint)
        {
            var n = new Database(true, true);
            n.OriginalFileVersion = OriginalFileVersion;
            var c = new Cloner(this, n);
            var src = outObjIds.Cast<ObjectId>().Select(i => i.Obj).ToList();
            var ms = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(n).Obj;
            foreach (var o in src.Select(o => o.owner.Obj).Distinct()) c.Map(o, ms);
            var made = c.Copy(src);
            if (basePoint != Point3d.Origin)
                foreach (Entity e in made) e.TransformBy(Matrix3d.Displacement(Point3d.Origin - basePoint));
            return n;
        }

        public ObjectId AttachXref(string fileName, string blockName)
        {
            // Only a block record carrying the file path is added in this stub, and nothing here
            // reads the file, unlike AutoCAD, which resolves the external reference and loads its
            // contents.
            var btr = new BlockTableRecord { Name = blockName, PathName = fileName };
            return blocks.Add(btr);
        }

        /// <summary>
        /// Empty body in this stub, unlike AutoCAD, where disposing releases the database.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Copies objects from one database to another through their records, mapping ids.</summary>
    internal class Cloner
    {
        readonly Database src, dst;
        readonly Dictionary<DBObject, DBObject> map = new Dictionary<DBObject, DBObject>();
        public Cloner(Database s, Database d)
        {
            src = s; dst = d;
            Map(s.blocks, d.blocks); Map(s.layers, d.layers); Map(s.styles, d.styles);
            Map(s.dimStyles, d.dimStyles); Map(s.views, d.views); Map(s.layouts, d.layouts);
        }
        public void Map(DBObject a, DBObject b) { map[a] = b; }

        /// <summary>Every layer, text style, dimension style and (non-layout) block not yet here.</summary>
        public void AllSymbols()
        {
            foreach (var t in new SymbolTable[] { src.layers, src.styles, src.dimStyles })
                foreach (ObjectId id in t.ids) if (!id.IsErased) Record((SymbolTableRecord)id.Obj);
            foreach (ObjectId id in src.blocks.ids)
                if (!id.IsErased && !((BlockTableRecord)id.Obj).IsLayout) Record((SymbolTableRecord)id.Obj);
        }

        /// <summary>A record of the same name here stands for it; otherwise the record is copied.</summary>
        DBObject Record(SymbolTableRecord r)
        {
            DBObject m;
            if (map.TryGetValue(r, out m)) return m;
            SymbolTable t = r is BlockTableRecord ? dst.blocks : r is LayerTableRecord ? dst.layers
                : r is TextStyleTableRecord ? dst.styles : r is DimStyleTableRecord ? (SymbolTable)dst.dimStyles : dst.views;
            ObjectId here = t.Find(r.Name);
            if (!here.IsNull) { map[r] = here.Obj; return here.Obj; }
            var n = (SymbolTableRecord)Activator.CreateInstance(r.GetType(), true);
            map[r] = n;
            Fill(r, n);
            t.Add(n);
            var b = r as BlockTableRecord;
            if (b != null) Copy(b.Cast<ObjectId>().Select(i => i.Obj));
            return n;
        }

        void Fill(DBObject from, DBObject to)
        {
            var rec = new Rec();
            from.WriteRec(rec);
            rec.Resolve = h =>
            {
                ObjectId id = src.ById(h);
                if (id.IsNull) return ObjectId.Null;
                DBObject m;
                if (map.TryGetValue(id.Obj, out m)) return new ObjectId(m);
                return id.Obj is SymbolTableRecord ? Record((SymbolTableRecord)id.Obj).ObjectId : ObjectId.Null;
            };
            to.ReadRec(rec);
        }

        /// <summary>Copies entities (and the attributes of inserts) into the copies of their owners.</summary>
        public List<DBObject> Copy(IEnumerable<DBObject> ents)
        {
            var made = new List<DBObject>();
            var all = new List<DBObject>();
            foreach (DBObject e in ents)
            {
                all.Add(e);
                var br = e as BlockReference;
                if (br != null) all.AddRange(br.attribs.Select(a => a.Obj));
            }
            foreach (DBObject e in all)
            {
                if (e is Layout) continue;
                var n = (DBObject)Activator.CreateInstance(e.GetType(), true);
                map[e] = n;
            }
            foreach (DBObject e in all)
            {
                DBObject n = map[e];
                // Definitions the entity uses (block, text style, layer) come over first.
                var br = e as BlockReference;
                if (br != null && !br.blockId.IsNull) Record((SymbolTableRecord)br.blockId.Obj);
                var ent = e as Entity;
                if (ent != null) { ObjectId l = src.layers.Find(ent.Layer); if (!l.IsNull) Record((SymbolTableRecord)l.Obj); }
                Fill(e, n);
                dst.AddObject(n, 0);
                dst.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(n, true);
                dst.Attach(n);
                if (e.owner.Obj is BlockTableRecord) made.Add(n);
            }
            return made;
        }
    }
}
