/*
 * Builds lists of FrameInst windows from the contents of one drawing space, in three independent
 * ways: outermost axis-aligned rectangular polylines, paper-space viewport bounds, and fixed-size
 * windows offset from matching text. Each method scans the space's block table record inside the
 * caller's open transaction, opening entities only for read. Every source ends in Make, so all
 * frames come from the same corner-to-frame conversion.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Exc = Autodesk.AutoCAD.Runtime.Exception;


namespace BraroRen
{
    /// <summary>補助図枠。
    /// ① 図枠レイヤの閉じた矩形ポリライン／② ビューポート／③ 文字検索位置からの矩形。</summary>
    public static class AutoRects
    {
        /// <summary>
        /// Arguments are min X, min Y, max X, max Y; every caller passes the lower-left corner
        /// first.
        /// </summary>
        static FrameInst Make(DwgSession.SpaceInfo sp, double x1, double y1, double x2, double y2)
        {
            return MplEngine.WindowFrame(sp, x1, y1, x2, y2);
        }

        /// <summary>① 図枠レイヤの閉じた矩形ポリライン（他の矩形に含まれない矩形のみ）。<paramref name="layerRequired"/>が真でレイヤ名が空なら対象なし。</summary>
        public static List<FrameInst> Find(Transaction tr, DwgSession.SpaceInfo sp, string layer, bool layerRequired = false)
        {
            var outList = new List<FrameInst>();
            var btr = (BlockTableRecord)tr.GetObject(sp.BtrId, OpenMode.ForRead);
            var cand = new List<double[]>(); // xmin ymin xmax ymax
            foreach (ObjectId id in btr)
            {
                Entity ent;
                // An entity that fails to open is skipped so one bad object does not abort the
                // scan.
                try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                if (ent == null) continue;
                if (!(string.IsNullOrEmpty(layer) || string.Equals(ent.Layer, layer, StringComparison.OrdinalIgnoreCase))) continue;
                // With layerRequired set and an empty layer name, every entity is skipped and the
                // result is empty.
                if (layerRequired && string.IsNullOrEmpty(layer)) continue;
                var pl = ent as Polyline; if (pl == null) continue;
                double[] box;
                if (IsRect(pl, out box)) cand.Add(box);
            }
            // Drops rectangles whose width or height is at most 1e-6.
            cand = cand.Where(a => (a[2] - a[0]) > 1e-6 && (a[3] - a[1]) > 1e-6).ToList(); // 面積ゼロを除外
            foreach (var a in cand)
            {
                // A box is dropped only if another box encloses it (1e-6 tolerance) and has
                // strictly larger area. For example, [2,2,5,5] inside [0,0,10,10] is dropped. Two
                // identical boxes have equal area, so both are kept.
                var bigger = cand.Any(b => !ReferenceEquals(a, b) && b[0] <= a[0] + 1e-6 && b[1] <= a[1] + 1e-6 && b[2] >= a[2] - 1e-6 && b[3] >= a[3] - 1e-6 && (b[2] - b[0]) * (b[3] - b[1]) > (a[2] - a[0]) * (a[3] - a[1]) + 1e-9);
                if (!bigger) outList.Add(Make(sp, a[0], a[1], a[2], a[3]));
            }
            return outList;
        }
        /// <summary>直角（各辺が軸平行）の4頂点矩形。頂点数4、および閉じていない5点登録（始点と末端が一致）も許容する。</summary>
        static bool IsRect(Polyline pl, out double[] r)
        {
            r = null;
            int n = pl.NumberOfVertices;
            bool closed = pl.Closed;
            // An open five-vertex polyline whose last point returns to its first within 1e-6 is
            // treated as a closed four-vertex one.
            if (!closed && n == 5) { closed = pl.GetPoint2dAt(0).GetDistanceTo(pl.GetPoint2dAt(4)) < 1e-6; if (closed) n = 4; }
            if (!closed || n != 4) return false;
            // Any arc segment (nonzero bulge) rejects the polyline.
            for (int i = 0; i < n; i++) if (Math.Abs(pl.GetBulgeAt(i)) > 1e-9) return false; // 膨らみあり
            var pts = Enumerable.Range(0, 4).Select(i => pl.GetPoint2dAt(i)).ToArray();
            for (int i = 0; i < 4; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % 4];
                bool axial = Math.Abs(a.X - b.X) <= 1e-6 || Math.Abs(a.Y - b.Y) <= 1e-6; // X一致またはY一致
                if (!axial) return false;
            }
            // Result order is xmin, ymin, xmax, ymax, matching the candidate layout used by Find.
            r = new[] { pts.Min(q => q.X), pts.Min(q => q.Y), pts.Max(q => q.X), pts.Max(q => q.Y) };
            return true;
        }

        /// <summary>② 当該空間のビューポート（番号2以上）を外接矩形として。</summary>
        public static List<FrameInst> Viewports(Transaction tr, DwgSession.SpaceInfo sp, string layer)
        {
            var outList = new List<FrameInst>();
            if (sp.IsModel) return outList;
            var btr = (BlockTableRecord)tr.GetObject(sp.BtrId, OpenMode.ForRead);
            foreach (ObjectId id in btr)
            {
                Entity ent;
                try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                var vp = ent as Viewport;
                // Viewport number 1 is the layout's own paper-space viewport, so it is excluded.
                if (vp == null || vp.Number <= 1) continue;
                if (!(string.IsNullOrEmpty(layer) || string.Equals(ent.Layer, layer, StringComparison.OrdinalIgnoreCase))) continue;
                var c = vp.CenterPoint;
                // Center (100,50) with width 40 and height 20 gives the window (80,40)-(120,60).
                outList.Add(Make(sp, c.X - vp.Width / 2, c.Y - vp.Height / 2, c.X + vp.Width / 2, c.Y + vp.Height / 2));
            }
            return outList;
        }

        /// <summary>③ 指定文字を含む文字の位置からオフセットとサイズで窓を作る。サイズ未指定時は100。</summary>
        public static List<FrameInst> ByText(Transaction tr, DwgSession.SpaceInfo sp, MplSettings S)
        {
            var outList = new List<FrameInst>();
            // Blank search text yields no windows rather than matching every text.
            if (string.IsNullOrWhiteSpace(S.AreaText)) return outList;
            var idx = TextIndex.Build(tr, sp.BtrId);
            foreach (var it in idx.Items)
            {
                if (Util.PlainText(it.S).Trim().IndexOf(S.AreaText.Trim(), StringComparison.OrdinalIgnoreCase) < 0) continue;
                double width = S.TextAreaW > 0 ? S.TextAreaW : 100;
                double height = S.TextAreaH > 0 ? S.TextAreaH : 100;
                // Insertion point (10,20) with Dx 5, Dy -3 and unset sizes gives the window
                // (15,17)-(115,117).
                outList.Add(Make(sp, it.P.X + S.TextAreaDx, it.P.Y + S.TextAreaDy, it.P.X + S.TextAreaDx + width, it.P.Y + S.TextAreaDy + height));
            }
            return outList;
        }
    }
}
