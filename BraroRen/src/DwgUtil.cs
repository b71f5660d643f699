/*
 * Helpers for reading block inserts, attributes and text entities through a transaction the caller
 * opens and keeps alive. Each lookup catches its own failures and falls back to a harmless value,
 * so one unreadable object does not stop a scan. Frames, NameEval and TextIndex call these helpers
 * to filter inserts by class, match block names and pull strings from attributes and text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace BraroRen
{
    /// <summary>도면 인덱스를 만드는 공용 유틸.</summary>
    public static class DwgUtil
    {
        /// <summary>
        /// Resolved once, so IsInsert can test an id's class without opening the object.
        /// </summary>
        private static readonly RXClass InsertClass = RXObject.GetClass(typeof(BlockReference));

        public static bool IsInsert(ObjectId id)
        {
            // Ids with no class return false, and subclasses of BlockReference also count as
            // inserts.
            return id.ObjectClass != null && (id.ObjectClass == InsertClass || id.ObjectClass.IsDerivedFrom(InsertClass));
        }

        public static string EffName(BlockReference br, Transaction tr)
        {
            // If the record cannot be opened, the insert's own Name is returned instead of
            // throwing.
            try
            {
                // For a dynamic block the insert's own record is anonymous, so the dynamic
                // definition is used and every visibility state reports the defined name.
                ObjectId btrId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                return ((BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead)).Name;
            }
            catch { return br.Name; }
        }

        public static bool IsXref(BlockReference br, Transaction tr)
        {
            // A record that cannot be opened counts as not coming from an external reference.
            try { return ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).IsFromExternalReference; }
            catch { return false; }
        }

        public static List<KeyValuePair<string, string>> Attrs(BlockReference br, Transaction tr)
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (ObjectId id in br.AttributeCollection)
            {
                // Attributes that fail to open are skipped, so the list may be shorter than the
                // collection. Order and duplicate tags are kept as stored.
                try
                {
                    var ar = (AttributeReference)tr.GetObject(id, OpenMode.ForRead);
                    list.Add(new KeyValuePair<string, string>(ar.Tag, ar.TextString));
                }
                catch { }
            }
            return list;
        }

        /// <summary>텍스트 엔티티면 내용 추출(속성 참조·단일행·여러 줄 텍스트).</summary>
        public static bool TryText(Entity e, out string text)
        {
            // On false, text stays null.
            text = null;
            var ar = e as AttributeReference;
            if (ar != null)
            {
                text = ar.TextString;
                return true;
            }
            var dbt = e as DBText;
            if (dbt != null) { text = dbt.TextString; return true; }
            var mt = e as MText;
            // Only MText contents go through Util.PlainText. Attribute and single-line text return
            // TextString unchanged.
            if (mt != null) { text = Util.PlainText(mt.Contents); return true; }
            return false;
        }

        public static Point3d Center(Extents3d e)
        {
            // Z is dropped: extents (0,0,5)-(10,4,7) give (5,2,0).
            return new Point3d((e.MinPoint.X + e.MaxPoint.X) / 2, (e.MinPoint.Y + e.MaxPoint.Y) / 2, 0);
        }

        public static IEnumerable<ObjectId> Ids(BlockTableRecord btr)
        {
            // Lazy, so the record and its transaction must stay open until enumeration finishes.
            foreach (ObjectId id in btr) yield return id;
        }

        public static string Handle(ObjectId id) { return id.Handle.ToString(); }
    }
}
