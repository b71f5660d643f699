/*
 * Finds every top-level insert of the frame block in one space and maps the frame rectangle from
 * block coordinates into WCS corners, bounds, angle and size. It then orders the frames into rows
 * or columns with a tolerance and gives them 1-based positions. The expected order of calls is
 * Collect, then Sort, then Number. Each FrameInst keeps the insert's BlockTransform in X, which
 * NameEval and TextIndex invert to map WCS points back into the frame's block coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;

namespace BraroRen
{
    /// <summary>프레임 수집·정렬·번호 매기기.</summary>
    public static class Frames
    {
        /// <summary>공간(모형/배치)의 최상위 엔티티에서 블록 인식값과 이름이 같은 블록 삽입을 모은다.</summary>
        public static List<FrameInst> Collect(Transaction tr, ObjectId spaceBtr, string spaceName, bool isModel, FrameGeom g)
        {
            var list = new List<FrameInst>();
            // Returns an empty list for null geometry, a blank block name or a null space id.
            if (g == null || string.IsNullOrEmpty(g.BlockName) || spaceBtr.IsNull) return list;
            var btr = (BlockTableRecord)tr.GetObject(spaceBtr, OpenMode.ForRead);
            // Normalised, so the rectangle's corners may be stored in either order.
            double rx0 = Math.Min(g.X1, g.X2), rx1 = Math.Max(g.X1, g.X2), ry0 = Math.Min(g.Y1, g.Y2), ry1 = Math.Max(g.Y1, g.Y2);
            foreach (ObjectId id in btr)
            {
                if (!DwgUtil.IsInsert(id)) continue;
                BlockReference br;
                try { br = (BlockReference)tr.GetObject(id, OpenMode.ForRead); } catch { continue; }
                FrameInst fi;
                // If name lookup or the transform fails, the insert is logged and skipped instead
                // of aborting the whole collection.
                try
                {
                    string effName = DwgUtil.EffName(br, tr);
                    // NameEq lets an xref-prefixed name such as "XR|TITLE" match "TITLE".
                    if (!NameEq(effName, g.BlockName)) continue;
                    Matrix3d x = br.BlockTransform;
                    // The corners pass through BlockTransform, so rotation, scale and mirroring
                    // carry into WCS. P1..P4 follow the block-space corner order, so after
                    // rotation P1 need not be the WCS minimum.
                    var c1 = new Point3d(rx0, ry0, 0).TransformBy(x);
                    var c2 = new Point3d(rx1, ry0, 0).TransformBy(x);
                    var c3 = new Point3d(rx1, ry1, 0).TransformBy(x);
                    var c4 = new Point3d(rx0, ry1, 0).TransformBy(x);
                    fi = new FrameInst { Geom = g, Space = spaceName, IsModel = isModel, RefId = id, BlockName = effName, X = x, P1 = c1, P2 = c2, P3 = c3, P4 = c4, Ins = br.Position };
                }
                catch (Exception ex) { Util.Log("Collect 블록 건너뜀 (" + id.Handle + "): " + ex.Message); continue; }
                // Bounds come from all four corners. Example: rectangle (0,0)-(10,5) rotated 90°
                // at the origin gives P1(0,0), P2(0,10), P3(-5,10), P4(-5,0), so MinX=-5, MaxX=0,
                // MinY=0 and MaxY=10.
                fi.MinX = Math.Min(Math.Min(fi.P1.X, fi.P2.X), Math.Min(fi.P3.X, fi.P4.X));
                fi.MaxX = Math.Max(Math.Max(fi.P1.X, fi.P2.X), Math.Max(fi.P3.X, fi.P4.X));
                fi.MinY = Math.Min(Math.Min(fi.P1.Y, fi.P2.Y), Math.Min(fi.P3.Y, fi.P4.Y));
                fi.MaxY = Math.Max(Math.Max(fi.P1.Y, fi.P2.Y), Math.Max(fi.P3.Y, fi.P4.Y));
                // In the same example P1→P2 points straight up, so RotDeg=90, W=10 and H=5. Both
                // sizes include the insert's scale.
                fi.RotDeg = Math.Atan2(fi.P2.Y - fi.P1.Y, fi.P2.X - fi.P1.X) * 180 / Math.PI;
                fi.W = fi.P1.DistanceTo(fi.P2);
                fi.H = fi.P2.DistanceTo(fi.P3);
                list.Add(fi);
            }
            return list;
        }

        /// <summary>블록명 비교(대소문자 무시, 외부참조 접두 "이름|" 뒤쪽도 인정).</summary>
        public static bool NameEq(string a, string b)
        {
            // A null on either side never matches.
            if (a == null || b == null) return false;
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            // Only the prefix of a is stripped: "XR|TITLE" matches "title", but "TITLE" does not
            // match "XR|TITLE".
            int bar = a.LastIndexOf('|');
            return bar >= 0 && string.Equals(a.Substring(bar + 1), b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>기준점으로 행/열 정렬(tol 이내 값은 같은 줄로 묶음).</summary>
        public static List<FrameInst> Sort(IEnumerable<FrameInst> items, int order, int basis, double tol)
        {
            var list = items.ToList();
            Func<FrameInst, double> kx = f => f.KeyPoint(basis).X;
            Func<FrameInst, double> ky = f => f.KeyPoint(basis).Y;
            // Order 0 gives rows top to bottom, each read left to right. Order 1 gives columns
            // left to right, each bottom to top. Order 2 gives columns left to right, each top to
            // bottom. Order 3 gives rows bottom to top, each left to right. Any other value keeps
            // the input order. The basis picks the corner through KeyPoint.
            switch (order)
            {
                case 0: return Grid(list, ky, false, kx, true, tol);
                case 1: return Grid(list, kx, true, ky, true, tol);
                case 2: return Grid(list, kx, true, ky, false, tol);
                case 3: return Grid(list, ky, true, kx, true, tol);
                default: return list;
            }
        }

        private static List<FrameInst> Grid(List<FrameInst> l, Func<FrameInst, double> prim, bool primAsc, Func<FrameInst, double> sec, bool secAsc, double tol)
        {
            // Ties on the primary key are broken by insertion point, so the grouping below is
            // deterministic.
            var sorted = (primAsc ? l.OrderBy(prim) : l.OrderByDescending(prim)).ThenBy(f => f.Ins.X).ThenBy(f => f.Ins.Y).ToList();
            var result = new List<FrameInst>();
            int i = 0;
            while (i < sorted.Count)
            {
                // Each group is anchored to its first member's value, not chained. With tol 5 and
                // descending values 100, 97, 93, the 97 joins (difference 3) but 93 starts a new
                // group (difference 7).
                double p0 = prim(sorted[i]);
                var group = new List<FrameInst> { sorted[i] };
                int j = i + 1;
                while (j < sorted.Count && Math.Abs(prim(sorted[j]) - p0) <= tol) { group.Add(sorted[j]); j++; }
                result.AddRange(secAsc ? group.OrderBy(sec) : group.OrderByDescending(sec));
                i = j;
            }
            return result;
        }

        public static void Number(List<FrameInst> list)
        {
            // The positions are 1-based and follow the list as given, so call this after Sort.
            for (int i = 0; i < list.Count; i++) list[i].Index = i + 1;
        }
    }
}
