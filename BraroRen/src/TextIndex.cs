/*
 * Collects the text visible in one space as WCS points by walking block inserts recursively,
 * including attributes and text nested up to three block levels deep. Each item records the centre
 * of its geometric extents, carried through every enclosing insert transform. Build is called once
 * per space. ReadWindow is then called per frame and window, inverting the frame transform and
 * collecting text whose point falls inside the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BraroRen
{
    /// <summary>레이아웃의 가시 텍스트(세계좌표).</summary>
    public class TextItem
    {
        /// <summary>
        /// Centre of the entity's extents, carried into WCS through every enclosing insert.
        /// </summary>
        public Point3d P;
        public string S;
        /// <summary>
        /// Name of the nearest enclosing block record, or "" for text directly in the space.
        /// </summary>
        public string Block = "";        // 소속 블록명
    }

    public class TextIndex
    {
        public List<TextItem> Items = new List<TextItem>();

        /// <summary>공간 전체를 1회 스캔해 세계좌표 텍스트 목록을 만든다(블록 전개 + 숨김 속성 포함).</summary>
        public static TextIndex Build(Transaction tr, ObjectId spaceBtr)
        {
            var ti = new TextIndex();
            // The top-level space starts from the identity transform and an empty block name.
            ti.Scan(tr, spaceBtr, Matrix3d.Identity, 0, "");
            return ti;
        }

        public Dictionary<ObjectId, List<TextItem>> cache = new Dictionary<ObjectId, List<TextItem>>();

        private void Scan(Transaction tr, ObjectId btrId, Matrix3d xf, int depth, string blockName)
        {
            BlockTableRecord btr;
            // An unreadable record contributes nothing.
            try { btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead); } catch { return; }
            foreach (ObjectId id in btr)
            {
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null) continue;
                var br = e as BlockReference;
                if (br != null)
                {
                    foreach (ObjectId aid in br.AttributeCollection)
                    {
                        try
                        {
                            var ar = (AttributeReference)tr.GetObject(aid, OpenMode.ForRead);
                            if (string.IsNullOrWhiteSpace(ar.TextString)) continue;
                            // Attributes use the transform of the space holding the insert, not
                            // the insert's own BlockTransform. Blank values are skipped.
                            AddEnt(ar, ar.TextString, xf, blockName);
                        }
                        catch { }
                    }
                    // The space is depth 0, so inserts are opened to depth 3. Inserts found at
                    // depth 3 still give their attributes, but their contents are not read.
                    if (depth < 3)
                    {
                        try
                        {
                            // A dynamic block insert shows its anonymous record (its current
                            // visibility state and stretch), not the dynamic definition.
                            ObjectId subId = br.BlockTableRecord;
                            // continue here moves to the next entity in the outer loop.
                            if (subId.IsNull) continue;
                            string subName = blockName;
                            try { subName = ((BlockTableRecord)tr.GetObject(subId, OpenMode.ForRead)).Name; } catch { }
                            // The child's points pass through the insert's transform first and
                            // then the outer one.
                            Scan(tr, subId, xf * br.BlockTransform, depth + 1, subName);
                        }
                        catch (Exception ex) { Util.Log("TextIndex.Scan 블록 건너뜀 (" + br.Handle + "): " + ex.Message); }
                    }
                    // Inserts never count as text themselves.
                    continue;
                }
                string t;
                // Attribute definitions are excluded because the visible values come from the
                // insert's attribute references. AttributeDefinition derives from DBText, so
                // TryText alone would accept it.
                if (DwgUtil.TryText(e, out t) && !(e is AttributeDefinition) && !string.IsNullOrWhiteSpace(t))
                    AddEnt(e, t, xf, blockName);
            }
        }

        private static Matrix3d Combine(Matrix3d outer, Matrix3d inner)
        {
            // BlockTransform(outer) * inner와 동등: inner 기준 → outer 적용
            return outer * inner;
        }

        private void AddEnt(Entity e, string text, Matrix3d xf, string blockName)
        {
            try
            {
                Point3d p;
                try
                {
                    // Entities whose extents throw, for example empty text, are skipped.
                    var ext = e.GeometricExtents;
                    p = new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2, 0);
                }
                catch { return; }
                // The point is computed in the record's own coordinates and then moved into WCS by
                // xf.
                Items.Add(new TextItem { P = p.TransformBy(xf), S = text, Block = blockName });
            }
            catch { }
        }

        /// <summary>프레임 블록 좌표계의 창에 들어오는 텍스트를 읽는다.</summary>
        public string ReadWindow(FrameInst f, Win w, string sep = " ", bool leftToRight = false)
        {
            double rx0 = Math.Min(w.X1, w.X2), rx1 = Math.Max(w.X1, w.X2);
            double ry0 = Math.Min(w.Y1, w.Y2), ry1 = Math.Max(w.Y1, w.Y2);
            // Maps indexed WCS points back into the frame's block coordinates, matching the
            // block-space window.
            var gx = f.X.Inverse();
            var hits = new List<Tuple<double, double, string>>(); // axisX, axisY, text
            foreach (var it in Items)
            {
                var a = it.P.TransformBy(gx);
                // Window edges are inclusive, with a 1e-6 slack.
                if (a.X < rx0 - 1e-6 || a.X > rx1 + 1e-6 || a.Y < ry0 - 1e-6 || a.Y > ry1 + 1e-6) continue;
                hits.Add(Tuple.Create(a.X, a.Y, it.S));
            }
            if (hits.Count == 0) return "";
            // The row tolerance is 2% of the window height. Example: height 50 gives tol 1, so y
            // 20.2 and 19.9 both round to 20, share a row and are read by x.
            double tol = Math.Max(1e-6, (ry1 - ry0) * 0.02);
            // Left-to-right reads by x, then top first. Otherwise rows are read top down by
            // rounded y, then left to right.
            var ordered = leftToRight
                ? hits.OrderBy(h => h.Item1).ThenByDescending(h => h.Item2)
                : hits.OrderByDescending(h => Math.Round(h.Item2 / tol)).ThenBy(h => h.Item1);
            // Pieces that are empty after trimming are dropped, so sep never appears twice in a
            // row.
            return string.Join(sep, ordered.Select(h => Util.PlainText(h.Item3).Trim()).Where(s => s.Length > 0));
        }
    }
}
