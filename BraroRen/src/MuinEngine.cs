/*
 * Inserts a batch of drawing files into model space of the current drawing, one transaction per
 * file. Each file goes in as a copied block definition or as an attached external reference, with
 * optional scaling and explosion. MuinSettings holds the options, and MuinState stores them with
 * the last file list. MuinJob carries one run's files, settings, progress and cancel callbacks,
 * and collects the results. Run reads each file into a side database and places it according to
 * the chosen layout, carrying the grid position from one file to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BraroRen
{
    // 도형(도면조각) 합치기
    public class MuinSettings
    {
        public int    Kind        = 0;       // 0 블록 1 Xref
        public bool   RenameBlocks= false;
        /// <summary>
        /// Indexes PatternItems and selects a case in Pattern.
        /// </summary>
        public int    BlockPattern= 0;
        public bool   RenameDims  = false;
        public int    DimPattern  = 0;
        /// <summary>
        /// Base 2 uses the drawing extents. If a file's extents are empty, that file goes at the
        /// origin.
        /// </summary>
        public int    Base        = 1;       // 0 원래 1 고정 2 사이
        /// <summary>
        /// 0 or less means no column limit, so Run never wraps to a new row.
        /// </summary>
        public int    XCount      = 3;
        public double XGap        = 0;
        public int    YCount      = 0;
        public double YGap        = 0;
        /// <summary>
        /// When true, SX is used for all three axes and SY/SZ are ignored.
        /// </summary>
        public bool   Uniform     = true;
        public double SX = 1, SY = 1, SZ = 1;
        public string BlockExclude= "";
        public bool   Explode     = true;
    }

    public class MuinState
    {
        public static string FilePath => Path.Combine(Util.DataDir, "muin_state.xml");
        public static MuinState Load() { return Util.LoadXml<MuinState>(FilePath); }
        public void Save() { Util.SaveXml(FilePath, this); }

        public MuinSettings S = new MuinSettings();
        public List<string> LastList = new List<string>();
    }

    public class MuinJob
    {
        public List<DwgItem> Files = new List<DwgItem>();
        public MuinSettings S;
        /// <summary>
        /// The defaults do nothing, so Run can call these without null checks.
        /// </summary>
        public Action<string> Status = _ => { };
        public Func<bool> Cancelled = () => false;
        public List<string> Errors = new List<string>();
        public int Inserted = 0;
    }

    public static partial class MuinEngine
    {
        /// <summary>
        /// These arrays are index-aligned with Kind, Base and the pattern number.
        /// </summary>
        public static readonly string[] KindItems = { "블록으로 삽입", "외부참조(Xref)로 붙이기" };
        public static readonly string[] BaseItems =
            { "원래 좌표 유지", "고정 간격으로 배치", "도면 범위 사이 간격으로 배치" };
        public static readonly string[] PatternItems =
            { "순번_이름", "이름_순번", "파일명_이름", "이름_파일명" };

        /// <summary>
        /// Any pattern number outside 1 to 3 falls back to "index_name". For example, pattern 2
        /// with file "A01" and name "DOOR" gives "A01_DOOR".
        /// </summary>
        private static string Pattern(int p, int idx, string name, string file)
        {
            switch (p)
            {
                case 1: return name + "_" + idx;
                case 2: return file + "_" + name;
                case 3: return name + "_" + file;
                default: return idx + "_" + name;
            }
        }

        /// <summary>
        /// If the name is taken, suffixes start at _2. For example, with "PLAN" already defined the
        /// result is "PLAN_2", then "PLAN_3".
        /// </summary>
        private static string UniqueName(Transaction tr, Database db, string baseName)
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            string n = baseName;
            int i = 1;
            while (bt.Has(n)) n = baseName + "_" + (++i);
            return n;
        }

        // ───── 실행 ─────
        public static void Run(MuinJob job)
        {
            MuinSettings s = job.S;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database destDb = doc.Database;
            // The document stays locked for the whole batch. A cancel is checked only between
            // files, so files already inserted remain.
            using (doc.LockDocument())
            {
                double curX = 0, curY = 0, rowH = 0;
                int col = 0, row = 0, seq = 0;
                foreach (DwgItem file in job.Files)
                {
                    if (job.Cancelled()) return;
                    // seq counts every attempted file, including failed ones, and is passed on
                    // when renaming.
                    seq++;
                    job.Status(file.Name + " 삽입 중...");
                    try
                    {
                        string baseName = Path.GetFileNameWithoutExtension(file.Path);
                        Extents3d ext; bool extOk = false;
                        // A side database with no default content and no document, disposed once
                        // the file has been inserted.
                        using (Database src = new Database(false, true))
                        {
                            if (file.Path.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase))
                                src.DxfIn(file.Path, null);
                            else
                                src.ReadDwgFile(file.Path, FileOpenMode.OpenForReadAndAllShare, true, "");
                            src.CloseInput(true);
                            try
                            {
                                src.UpdateExt(true);
                                ext = new Extents3d(src.Extmin, src.Extmax);
                                // An empty drawing leaves its minimum X above its maximum X, so
                                // extOk keeps such files out of extents-based layout.
                                extOk = src.Extmin.X <= src.Extmax.X;
                            }
                            catch { ext = new Extents3d(); }

                            double sx = s.SX, sy = s.Uniform ? s.SX : s.SY, sz = s.Uniform ? s.SX : s.SZ;

                            Point3d pos = Point3d.Origin;
                            if (s.Base == 1)
                            {
                                int xc = s.XCount > 0 ? s.XCount : int.MaxValue;
                                // Rows grow downward. With XCount 3, XGap 100 and YGap 50, the
                                // fourth file goes to column 0, row 1, at (0,-50).
                                pos = new Point3d(col * s.XGap, -row * s.YGap, 0);
                                col++;
                                if (col >= xc) { col = 0; row++; }
                            }
                            else if (s.Base == 2 && extOk)
                            {
                                int xc = s.XCount > 0 ? s.XCount : int.MaxValue;
                                double w = (ext.MaxPoint.X - ext.MinPoint.X) * sx;
                                double h = (ext.MaxPoint.Y - ext.MinPoint.Y) * sy;
                                // Aligns the file's scaled left edge with curX and its top edge with
                                // curY. With extents (10,5)-(110,85), XGap 20 and curX 0, the
                                // position is (-10,-85) and the next curX is 120. A wrap lowers
                                // curY by the tallest height in the row plus YGap.
                                pos = new Point3d(curX - ext.MinPoint.X * sx,
                                                  curY - ext.MaxPoint.Y * sy, 0);
                                curX += w + s.XGap;
                                rowH = Math.Max(rowH, h);
                                col++;
                                if (col >= xc)
                                {
                                    col = 0; curX = 0;
                                    curY -= rowH + s.YGap;
                                    rowH = 0;
                                }
                            }

                            using (Transaction tr = destDb.TransactionManager.StartTransaction())
                            {
                                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                                    SymbolUtilityServices.GetBlockModelSpaceId(destDb), OpenMode.ForWrite);
                                ObjectId srcBtrId;
                                // The block or xref name comes from the sanitised file name, made
                                // unique against the target's block table.
                                string btrName = UniqueName(tr, destDb, Util.SafeFileName(baseName));
                                if (s.Kind == 1)       // Xref
                                {
                                    srcBtrId = destDb.AttachXref(file.Path, btrName);
                                }
                                else                    // 블록 삽입
                                {
                                    if (s.RenameBlocks || s.RenameDims)
                                        RenameInSource(src, s, seq, baseName);
                                    // Copies the whole source database into a new block definition
                                    // named btrName.
                                    srcBtrId = destDb.Insert(btrName, src, false);
                                }
                                BlockReference br = new BlockReference(pos, srcBtrId)
                                { ScaleFactors = new Scale3d(sx, sy, sz) };
                                ms.AppendEntity(br);
                                tr.AddNewlyCreatedDBObject(br, true);
                                // Block mode with Explode on, for DWG and DXF alike.
                                if (s.Kind == 0 && s.Explode)
                                {
                                    DBObjectCollection exp = new DBObjectCollection();
                                    br.Explode(exp);
                                    foreach (DBObject o in exp)
                                    {
                                        Entity e = (Entity)o;
                                        ms.AppendEntity(e);
                                        tr.AddNewlyCreatedDBObject(e, true);
                                    }
                                    // After its pieces are added to model space, the reference and
                                    // then its definition are erased. A failed erase of the
                                    // definition is ignored.
                                    br.Erase();
                                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(srcBtrId, OpenMode.ForWrite);
                                    try { btr.Erase(); } catch { }
                                }
                                tr.Commit();
                            }
                        }
                        // Col2 holds each file's outcome text. A failure is recorded and logged,
                        // and the loop moves on to the next file.
                        file.Col2 = "삽입됨";
                        job.Inserted++;
                    }
                    catch (Exception ex)
                    {
                        file.Col2 = "오류: " + ex.Message;
                        job.Errors.Add(file.Name + " : " + ex.Message);
                        Util.Log("MUIN " + file.Path + ": " + ex);
                    }
                }
            }
        }
    }
}
