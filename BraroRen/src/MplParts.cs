/*
 * Finds the folder that holds the plot style tables and tells monochrome or grayscale styles apart
 * by name. It also switches true-colour entities to black for the length of an output and puts
 * their saved colours back afterwards. Finally, it draws a line preview of one space, with each
 * page window outlined and numbered. The colour override keeps its own list of changed entities
 * between Apply and Restore, and Restore empties that list. The preview first gathers coloured
 * point paths in a transaction, then fits every path and window into the bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcColor = Autodesk.AutoCAD.Colors.Color;

namespace BraroRen
{
    /// <summary>플롯 스타일(ctb) 폴더와 흑백 스타일 판별.</summary>
    public static class Ctb
    {
        /// <summary>AutoCAD 가 플롯 스타일을 찾는 폴더(monochrome.ctb 가 있는 곳). 못 찾으면 null.</summary>
        public static string StyleDir()
        {
            try
            {
                // The folder of whatever file FindFile resolves for monochrome.ctb is taken as the
                // style folder. An empty result gives null.
                string f = HostApplicationServices.Current.FindFile("monochrome.ctb", HostApplicationServices.WorkingDatabase, FindFileHint.Default);
                return string.IsNullOrEmpty(f) ? null : Path.GetDirectoryName(f);
            }
            catch (Exception ex) { Util.Log("style dir: " + ex.Message); return null; }
        }

        /// <summary>흑백으로 찍는 스타일(monochrome, grayscale)인지 이름으로 본다.</summary>
        public static bool IsMonochrome(string style)
        {
            // A null style becomes an empty name, which matches neither word, so it counts as not
            // monochrome. For example, "Grayscale.ctb" reduces to "Grayscale", which matches
            // because the case is ignored.
            string n = Path.GetFileNameWithoutExtension(style ?? "");
            return n.IndexOf("monochrome", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("grayscale", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// 트루컬러(RGB) 객체는 흑백 스타일이 검정으로 바꾸지 않으므로, 출력하는 동안만 검정으로 바꿔 둔다.
    /// Restore 가 원래 색으로 되돌린다(DwgSession.Dispose 에서).
    /// </summary>
    public class ColorOverride
    {
        readonly Database db;
        /// <summary>
        /// Each entity id is paired with its colour from before the override, in the order changed.
        /// Restore walks this list.
        /// </summary>
        readonly List<KeyValuePair<ObjectId, AcColor>> saved = new List<KeyValuePair<ObjectId, AcColor>>();
        ColorOverride(Database d) { db = d; }

        /// <summary>바꾼 객체 수.</summary>
        public int Count { get { return saved.Count; } }

        public static ColorOverride Apply(Database db)
        {
            ColorOverride fix = new ColorOverride(db);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId bid in bt)
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead);
                    // Definitions from external references are skipped, so only entities defined
                    // in this drawing are recoloured.
                    if (btr.IsFromExternalReference) continue;
                    foreach (ObjectId id in btr)
                    {
                        Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        // Only entities with a ByColor (true colour) setting are saved and
                        // changed. Entities set ByLayer, ByBlock or by index colour stay as they
                        // are.
                        if (e == null || !e.Color.IsByColor) continue;
                        fix.saved.Add(new KeyValuePair<ObjectId, AcColor>(id, e.Color));
                        // Each entity is opened for read and upgraded to write only when it will
                        // actually be changed.
                        e.UpgradeOpen();
                        e.Color = AcColor.FromRgb(0, 0, 0);
                    }
                }
                tr.Commit();
            }
            return fix;
        }

        public void Restore()
        {
            // With nothing saved, no transaction is started. The list is cleared at the end, so a
            // second Restore does nothing.
            if (saved.Count == 0) return;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (var kv in saved)
                    if (!kv.Key.IsErased) ((Entity)tr.GetObject(kv.Key, OpenMode.ForWrite)).Color = kv.Value;
                tr.Commit();
            }
            saved.Clear();
        }
    }

    /// <summary>다중 출력 미리보기: 공간의 도형을 선으로 그리고, frames 면 페이지 창을 번호와 함께 표시한다.</summary>
    public static class Preview
    {
        public static Image Render(DwgSession sess, List<PageSpec> pages, bool frames, int width, int height)
        {
            List<Tuple<Color, Point3d[]>> paths = new List<Tuple<Color, Point3d[]>>();
            using (Transaction tr = sess.Db.TransactionManager.StartTransaction())
            {
                ObjectId space = SymbolUtilityServices.GetBlockModelSpaceId(sess.Db);
                // The first page's layout decides the space. With no pages, or a null layout id,
                // model space is used.
                if (pages.Count > 0 && !pages[0].LayoutId.IsNull)
                    space = ((Layout)tr.GetObject(pages[0].LayoutId, OpenMode.ForRead)).BlockTableRecordId;
                Collect(tr, space, Matrix3d.Identity, 0, paths);
                tr.Commit();
            }
            // Each page outline is a closed five-point path. It uses the frame corners when a
            // frame exists, and otherwise the window's extents at Z 0.
            List<Point3d[]> wins = frames ? pages.Select(p => p.Frame != null ? new[] { p.Frame.P1, p.Frame.P2, p.Frame.P3, p.Frame.P4, p.Frame.P1 }
                : new[] { new Point3d(p.Win.MinPoint.X, p.Win.MinPoint.Y, 0), new Point3d(p.Win.MaxPoint.X, p.Win.MinPoint.Y, 0),
                          new Point3d(p.Win.MaxPoint.X, p.Win.MaxPoint.Y, 0), new Point3d(p.Win.MinPoint.X, p.Win.MaxPoint.Y, 0),
                          new Point3d(p.Win.MinPoint.X, p.Win.MinPoint.Y, 0) }).ToList() : new List<Point3d[]>();

            Bitmap bmp = new Bitmap(Math.Max(1, width), Math.Max(1, height));
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Black);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                List<Point3d> all = paths.SelectMany(p => p.Item2).Concat(wins.SelectMany(w => w)).ToList();
                // With no geometry and no windows, the bitmap stays plain black.
                if (all.Count == 0) return bmp;
                double x0 = all.Min(p => p.X), x1 = all.Max(p => p.X), y0 = all.Min(p => p.Y), y1 = all.Max(p => p.Y);
                // The scale fits the bounding box inside an 8-pixel margin. For example, a 400x300
                // image with extents 1000 wide and 500 tall gives k = min(384/1000, 284/500) =
                // 0.384, ox = 8 and oy = 54. The 1e-9 floor avoids dividing by zero when all
                // points line up.
                double k = Math.Min((width - 16) / Math.Max(1e-9, x1 - x0), (height - 16) / Math.Max(1e-9, y1 - y0));
                double ox = (width - (x1 - x0) * k) / 2, oy = (height - (y1 - y0) * k) / 2;
                // Y is flipped because bitmap rows grow downward.
                Func<Point3d, PointF> map = p => new PointF((float)(ox + (p.X - x0) * k), (float)(height - oy - (p.Y - y0) * k));
                foreach (var p in paths)
                    using (Pen pen = new Pen(p.Item1, 1f))
                        if (p.Item2.Length > 1) g.DrawLines(pen, p.Item2.Select(map).ToArray());
                using (Pen pen = new Pen(Ui.Amber, 2f))
                using (Font f = new Font(Ui.F.FontFamily, 10f, FontStyle.Bold))
                    for (int i = 0; i < wins.Count; i++)
                    {
                        PointF[] w = wins[i].Select(map).ToArray();
                        g.DrawLines(pen, w);
                        // The number is placed 3 pixels inside the top-left of the window's screen
                        // bounds.
                        g.DrawString((i + 1).ToString(), f, Brushes.Gold, w.Min(q => q.X) + 3, w.Min(q => q.Y) + 3);
                    }
            }
            return bmp;
        }

        static Color ColorOf(Entity e)
        {
            AcColor c = e.Color;
            // ByColor and index colours draw in their RGB. Anything else, such as ByLayer or
            // ByBlock, draws light gray.
            if (c.IsByColor || c.IsByAci) return Color.FromArgb(c.Red, c.Green, c.Blue);
            return Color.Gainsboro;
        }

        /// <summary>선, 폴리선, 원과 (문자·뷰포트처럼 모양이 다른 것은) 범위 사각형. 블록은 3단계까지 안으로.</summary>
        static void Collect(Transaction tr, ObjectId btrId, Matrix3d x, int depth, List<Tuple<Color, Point3d[]>> paths)
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead))
            {
                Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) continue;
                Color col = ColorOf(e);
                Point3d[] pts = null;
                if (e is Line) pts = new[] { ((Line)e).StartPoint, ((Line)e).EndPoint };
                else if (e is Polyline)
                {
                    Polyline pl = (Polyline)e;
                    pts = Enumerable.Range(0, pl.NumberOfVertices).Select(pl.GetPoint3dAt).ToArray();
                    // A closed polyline repeats its first vertex so the outline closes. Vertices
                    // are joined by straight segments.
                    if (pl.Closed && pts.Length > 0) pts = pts.Concat(new[] { pts[0] }).ToArray();
                }
                else if (e is Circle)
                {
                    Circle c = (Circle)e;
                    // 33 points at 11.25-degree steps, with the last one equal to the first, close
                    // the circle at Z 0.
                    pts = Enumerable.Range(0, 33).Select(i => new Point3d(c.Center.X + c.Radius * Math.Cos(i * Math.PI / 16), c.Center.Y + c.Radius * Math.Sin(i * Math.PI / 16), 0)).ToArray();
                }
                else if (e is BlockReference && depth < 3 && !((BlockTableRecord)tr.GetObject(((BlockReference)e).BlockTableRecord, OpenMode.ForRead)).IsFromExternalReference)
                {
                    BlockReference br = (BlockReference)e;
                    // The outer transform is composed with the insert's own transform. Recursion
                    // happens at depths 0 to 2, so a reference met at depth 3 falls through and is
                    // drawn as an extents box.
                    Collect(tr, br.BlockTableRecord, x * br.BlockTransform, depth + 1, paths);
                    // Attributes of a traversed reference appear as silver extent boxes.
                    foreach (ObjectId a in br.AttributeCollection) Box(((Entity)tr.GetObject(a, OpenMode.ForRead)), x, Color.Silver, paths);
                    continue;
                }
                if (pts != null) paths.Add(Tuple.Create(col, pts.Select(p => p.TransformBy(x)).ToArray()));
                else if (!(e is AttributeDefinition)) Box(e, x, Color.Silver, paths);
            }
        }

        static void Box(Entity e, Matrix3d x, Color col, List<Tuple<Color, Point3d[]>> paths)
        {
            try
            {
                // Entities whose extents cannot be computed throw here and are left out of the
                // preview. The box corners are set at Z 0 before the transform is applied.
                Extents3d b = e.GeometricExtents;
                Point3d a = b.MinPoint, c = b.MaxPoint;
                paths.Add(Tuple.Create(col, new[] { a, new Point3d(c.X, a.Y, 0), c, new Point3d(a.X, c.Y, 0), a }.Select(p => p.TransformBy(x)).ToArray()));
            }
            catch { }
        }
    }
}
