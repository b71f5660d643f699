/*
 * Builds a table listing the frame blocks found in a set of drawings, then writes that table into
 * the active drawing or into Excel. Collect opens each file in job.Files and chooses spaces
 * according to the space setting. It gathers block instances for every registered frame
 * definition, sorts them, and evaluates number, title and extra fields into DtcRow entries on
 * job.Rows. Table turns those rows into a header row plus string rows through Cell, and both
 * DrawInDrawing and DrawInExcel draw from it. Collect must therefore run before either output
 * method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BraroRen
{
    /// <summary>DTC (도곽 목록표 작성) 핵심.</summary>
    public static class DtcEngine
    {
        /// <summary>목록표 설정 공간 범위.</summary>
        public static readonly string[] SpaceItems =
            { "지금 보는 공간만", "모형 공간만", "모든 배치(Layout)", "모형 + 모든 배치" };

        /// <summary>목록표에 추가하는 제목.</summary>
        public static readonly string[] AddItems = { "블록 축척", "파일명", "도곽 순번", "공간 이름" };

        /// <summary>도곽 수집.</summary>
        public static void Collect(DtcJob job)
        {
            // Rows are cleared so repeated runs do not pile up. Each file is wrapped in its own
            // try, so a failing file only marks its Col2 and the job's Errors while the rest
            // continue.
            job.Rows.Clear();
            DtcSettings S = job.S;
            foreach (DwgItem w in job.Files)
            {
                // Cancellation is checked only between files, so a file that has started is
                // scanned to the end.
                if (job.Cancelled()) return;
                job.Status(w.Name + " 검색 중...");
                try
                {
                    using (DwgSession s = DwgSession.Open(w.Path, false, false))
                    {
                        using (Transaction tr = s.Db.TransactionManager.StartTransaction())
                        {
                            Database db = s.Db;
                            List<DwgSession.SpaceInfo> all = s.Spaces(tr);
                            List<DwgSession.SpaceInfo> spaces;
                            // The Space index follows SpaceItems order: 0 is the current space, 1
                            // model only, 2 all layouts, 3 model plus all layouts.
                            switch (S.Space)
                            {
                                case 1: spaces = all.Where(x => x.IsModel).ToList(); break;
                                case 2: spaces = all.Where(x => !x.IsModel).ToList(); break;
                                case 3: spaces = all; break;
                                default:
                                    // For the current space, TileMode means model space is
                                    // showing; otherwise the space whose record is CurrentSpaceId
                                    // is used, falling back to model space if none matches.
                                    spaces = db.TileMode ? all.Where(x => x.IsModel).ToList()
                                        : all.Where(x => x.BtrId == db.CurrentSpaceId).ToList();
                                    if (spaces.Count == 0) spaces = all.Where(x => x.IsModel).ToList();
                                    break;
                            }

                            int total = 0;
                            foreach (DwgSession.SpaceInfo sp in spaces)
                            {
                                var list = new List<FrameInst>();
                                // Instances from every frame definition are merged into one list
                                // before sorting, so the sequence spans definitions. Each instance
                                // is tagged with its definition so the evaluation below uses that
                                // definition's rules.
                                foreach (DtcFrameDef fr in job.Reg.Frames)
                                    foreach (FrameInst fi in Frames.Collect(tr, sp.BtrId, sp.Name, sp.IsModel, fr.Geom))
                                    { fi.Tag = fr; list.Add(fi); }
                                // A non-null OnlyHandles keeps only references whose handle string
                                // is in the set; null keeps them all.
                                if (job.OnlyHandles != null)
                                    list = list.Where(f => job.OnlyHandles.Contains(f.RefId.Handle.ToString())).ToList();
                                // Spaces without frames are skipped before a text index is built
                                // for them.
                                if (list.Count == 0) continue;
                                TextIndex ti = TextIndex.Build(tr, sp.BtrId);
                                // seq restarts at 1 in each space, so the sequence number is the
                                // sorted position within one space.
                                int seq = 0;
                                foreach (FrameInst f in Frames.Sort(list, S.Order, S.Basis, S.Tol))
                                {
                                    DtcFrameDef fd = (DtcFrameDef)f.Tag;
                                    BlockReference b = (BlockReference)tr.GetObject(f.RefId, OpenMode.ForRead);
                                    // Only the X scale factor is kept as the frame's scale.
                                    var r = new DtcRow { File = s.FileName, Path = s.Path, Space = sp.Name, Seq = ++seq, Scale = b.ScaleFactors.X };
                                    r.V["번호"] = fd.UseNo ? NameEval.Eval(tr, ti, sp.BtrId, f, fd.No) : "";
                                    r.V["제목"] = fd.UseName ? NameEval.Eval(tr, ti, sp.BtrId, f, fd.Name) : "";
                                    // All three extra keys are always written; those at or beyond
                                    // OtherCount, or every one when UseOther is off, are empty
                                    // strings.
                                    for (int k = 0; k < 3; k++)
                                        r.V["기타" + (k + 1)] = fd.UseOther && k < fd.OtherCount ? NameEval.Eval(tr, ti, sp.BtrId, f, fd.Others[k]) : "";
                                    job.Rows.Add(r);
                                    total++;
                                }
                            }
                            // Col2 shows the frame count for the file, e.g. 5 frames give "5개".
                            w.Col2 = total > 0 ? total + "개" : "도곽 없음";
                        }
                    }
                }
                catch (Exception ex) { w.Col2 = "오류: " + ex.Message; job.Errors.Add(w.Name + " : " + ex.Message); Util.Log("DTC "+w.Path+": "+ex); }
            }
        }

        public static string Cell(DtcSettings S, DtcCol c, DtcRow r)
        {
            string v;
            switch (c.Key)
            {
                // A multiplier below 1 counts as 1. For example, Scale 2 with Multiplier 500 gives
                // "1/" followed by 1000 formatted by Util.Fmt.
                case "블록 축척": v = "1/"+Util.Fmt(r.Scale * Math.Max(1, S.Multiplier), 3); break;
                case "파일명": v = Path.GetFileNameWithoutExtension(r.File); break;
                case "도곽 순번": v = r.Seq.ToString(); break;
                case "공간 이름": v = r.Space; break;
                case "빈칸": v = ""; break;
                // Other keys are read from the row's values; a missing key leaves v null, which
                // the next check turns into an empty cell.
                default: r.V.TryGetValue(c.Key, out v); break;
            }
            // Head and Tail are added only around a non-empty value, so empty cells stay blank
            // instead of showing a bare prefix or suffix.
            if (c.Key == "빈칸" || string.IsNullOrEmpty(v)) return "";
            return c.Head + v + c.Tail;
        }

        /// <summary>목록표 표(머리줄+데이터). 엑셀과 도면 내부가 함께 씀.</summary>
        public static List<List<string>> Table(DtcJob job, out List<DtcCol> cols)
        {
            DtcSettings S = job.S;
            // Only enabled columns are kept, in their configured order; cols is handed back so
            // callers know the widths and count.
            cols = S.Cols.Where(c => c.On).ToList();
            var t = new List<List<string>>();
            var head = cols.Select(c => c.Title).ToList();
            // A leading file column is added only for Excel output with XlsName above 0. Its cells
            // hold the full path when XlsName is 2 and the file name otherwise.
            if (S.ToExcel && S.XlsName > 0) head.Insert(0, "파일");
            t.Add(head);
            foreach (DtcRow r in job.Rows)
            {
                var rowv = cols.Select(c => Cell(S, c, r)).ToList();
                if (S.ToExcel && S.XlsName > 0) rowv.Insert(0, S.XlsName == 2 ? r.Path : r.File);
                t.Add(rowv);
            }
            return t;
        }

        /// <summary>도면 내부에 목록표 작성.</summary>
        public static int DrawInDrawing(DtcJob job, Point3d topLeft)
        {
            DtcSettings S = job.S;
            var doc = AcAp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            List<List<string>> t = Table(job, out var cols);
            double h = S.TextH;
            double rowH = S.RowK * S.TextH;
            // Column widths are multiples of the text height, with a width below 1 raised to 1.
            double[] w = cols.Select(c => Math.Max(1, c.Width) * h).ToArray();
            double totW = w.Sum();
            int n = t.Count - 1;
            // Without a row limit, every row fits on one page; the minimum of 1 avoids dividing by
            // zero. For example, 25 rows with a limit of 10 give 3 pages, and the last holds 5
            // rows; 0 rows give one header-only page.
            int lim = S.LimitRows && S.Limit > 0 ? S.Limit : Math.Max(1, n);
            int pages = Math.Max(1, (int)Math.Ceiling(n / (double)lim));
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    string lay = Parts.LayerOrZero(db, tr, S.LineLayer), tlay = Parts.LayerOrZero(db, tr, S.TextLayer);
                    Autodesk.AutoCAD.Colors.Color lc = Parts.ColorOf(S.LineColor), tc = Parts.ColorOf(S.TextColor);
                    ObjectId styId = Parts.StyleId(db, tr, S.Font);
                    int made = 0;
                    for (int pg = 0; pg < pages; pg++)
                    {
                        // Pages are placed left to right, each shifted by the table width plus a
                        // gap of two row heights.
                        double L = topLeft.X + pg * (totW + 2 * rowH), T = topLeft.Y;
                        int from = pg * lim, count = Math.Min(lim, n - from); if (count < 0) count = 0;
                        int rows = count + 1;
                        // rows counts the header too, so rows + 1 horizontal lines close the grid
                        // top and bottom.
                        for (int i = 0; i <= rows; i++) { AddLine(tr, db, btr, new Point3d(L, T - i * rowH, 0), new Point3d(L + totW, T - i * rowH, 0), lay, lc); made++; }
                        double x = L;
                        for (int j = 0; j <= cols.Count; j++)
                        {
                            AddLine(tr, db, btr, new Point3d(x, T, 0), new Point3d(x, T - rows * rowH, 0), lay, lc); made++;
                            if (j < cols.Count) x += w[j];
                        }
                        for (int rr = 0; rr < rows; rr++)
                        {
                            // Row 0 repeats the header on every page; data row rr maps to table
                            // index from + rr.
                            var row = rr == 0 ? t[0] : t[1 + from + rr - 1];
                            x = L;
                            for (int j = 0; j < cols.Count; j++)
                            {
                                string v = j < row.Count ? row[j] : "";
                                if (!string.IsNullOrEmpty(v))
                                { AddText(tr, db, btr, new Point3d(x + w[j] / 2, T - rr * rowH - rowH / 2, 0), v, h, tlay, tc, styId); made++; }
                                x += w[j];
                            }
                        }
                    }
                    // The return value is the number of lines and texts created.
                    tr.Commit();
                    return made;
                }
            }
        }
        static void AddLine(Transaction tr, Database db, BlockTableRecord btr, Point3d a, Point3d b, string layer, Autodesk.AutoCAD.Colors.Color col)
        {
            // Database defaults are applied first, so the layer and colour set next override them.
            var ln = new Line(a, b); ln.SetDatabaseDefaults(db); ln.Layer = layer; ln.Color = col;
            btr.AppendEntity(ln); tr.AddNewlyCreatedDBObject(ln, true);
        }
        static void AddText(Transaction tr, Database db, BlockTableRecord btr, Point3d at, string s, double h, string layer, Autodesk.AutoCAD.Colors.Color col, ObjectId style)
        {
            var t = new DBText(); t.SetDatabaseDefaults(db);
            t.Height = h; t.TextString = s; t.Layer = layer; t.Color = col; t.TextStyleId = style;
            t.HorizontalMode = TextHorizontalMode.TextCenter; t.VerticalMode = TextVerticalMode.TextVerticalMid;
            t.AlignmentPoint = at;
            // AdjustAlignment runs after the text is added, so its position is recomputed from the
            // centred alignment point.
            btr.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true); t.AdjustAlignment(db);
        }

        /// <summary>엑셀로 작성. 활성 엑셀이 있으면 시작 셀을 지정받아 거기부터, 없으면 새 파일.</summary>
        public static string DrawInExcel(DtcJob job, Func<bool> askStartCell)
        {
            List<List<string>> t = Table(job, out _);
            DtcSettings S = job.S;

            object xl = ExcelBridge.GetActive();
            // The start-cell prompt appears only when Excel is running. Declining it, or any
            // exception while writing, falls through to saving a new file.
            if (xl != null && askStartCell())
            {
                try
                {
                    dynamic app = xl;
                    dynamic ws = app.ActiveSheet;
                    dynamic sel = app.Selection;
                    // The selection's top-left cell anchors the table. The width is the longest
                    // row, and shorter rows are padded with empty strings.
                    int r0 = sel.Row, c0 = sel.Column, rows = t.Count, cols = t.Max(r => r.Count);
                    var data = new object[rows, cols];
                    for (int i = 0; i < rows; i++) for (int j = 0; j < cols; j++) data[i, j] = j < t[i].Count ? t[i][j] : "";
                    dynamic dest = ws.Range(ws.Cells[r0, c0], ws.Cells[r0 + rows - 1, c0 + cols - 1]);
                    // The text format is set before the values so that number-like strings stay
                    // text.
                    dest.NumberFormat = "@"; dest.Value2 = data;
                    if (S.XlsLines) dest.Borders.LineStyle = 1;
                    dynamic head = ws.Range(ws.Cells[r0, c0], ws.Cells[r0, c0 + cols - 1]);
                    // The header row is made bold and centred.
                    head.Font.Bold = true; head.HorizontalAlignment = -4108;
                    dest.EntireColumn.AutoFit();
                    return "엑셀의 선택한 셀부터 표를 작성했습니다.";
                }
                catch (Exception ex) { Util.Log("excel draw: " + ex.Message); }
            }
            // A timestamp to the second in the Documents folder gives each run its own file name.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "도곽목록표_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx");
            Xlsx.Write(file, "도곽 목록표", t, null, 1);
            // Failing to open the file is ignored; the message still reports the saved path.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true }); } catch { }
            return "엑셀 파일로 저장했습니다.\n" + file;
        }
    }
}
