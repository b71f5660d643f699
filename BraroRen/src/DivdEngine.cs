/*
 * Splits each listed drawing into one DWG per frame found in its model space. Run works through
 * the files and records a per-file status in Col2. An error in one file is logged and the loop
 * continues. RunFile collects and sorts the frames, measures every model-space entity's extents
 * once, and assigns each entity to each frame that contains its centre or its whole extents. It
 * then names each piece from the file name, from text inside the frame, or from a naming rule.
 * Non-empty pieces are written out with Wblock. Job.Outputs gathers saved paths across all files
 * in the run so later names avoid earlier ones, and DivdState keeps the settings and last list as
 * XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

#pragma warning disable CS0168  // 실패해도 다음 도면으로 넘어가야 하므로 예외를 받아 버린다.

namespace BraroRen
{
    // =========================================================================
    // 도면 분할 [DIVD]
    //
    // 도곽 하나에 도면 파일 하나.  도곽에 걸친 객체는 자르지 않고, 객체
    // 중심이 도곽 안에 들거나 객체 전체가 도곽 안에 드는 객체만 내보낸다.
    // =========================================================================

    /// <summary>저장해 둔 선택·옵션.</summary>
    public class DivdState
    {
        /// <summary>
        /// Stored under Util.DataDir, so every use of the dialog shares one state file.
        /// </summary>
        public static string FilePath { get { return Path.Combine(Util.DataDir, "divd_state.xml"); } }
        public static DivdState Load() { return Util.LoadXml<DivdState>(FilePath); }
        public void Save() { Util.SaveXml(FilePath, this); }

        public DivdSettings S = new DivdSettings();
        // 마지막으로 작업한 목록
        public List<string> LastList = new List<string>();
    }

    public class DivdSettings
    {
        public FrameGeom Frame = new FrameGeom();
        public bool UseSep;                  // 글씨 사이에 구분자를 넣는다
        public string Sep = "";
        public int Basis;                    // 0=파일 이름 1=도곽 안 글씨 2=이름 규칙
        public NameSpec Phrase = new NameSpec();   // 이름을 조립한 설정
        public int SaveMode;                 // 0=지정한 위치 1=원본 도면과 같은 폴더 2=아래 하위 폴더
        public string Dir = "";
        public string SubFolder = "도면 분할";
        public string Prefix = "", Suffix = "";
        /// <summary>
        /// The width passed to Util.Pad for the sequence number in fallback names.
        /// </summary>
        public int Digits = 1;
    }

    /// <summary>
    /// 도곽별 파일 저장 작업.
    /// </summary>
    public class DivdJob
    {
        public DivdSettings S;
        /// <summary>
        /// Null keeps every frame. Otherwise a frame is kept only when the string form of its
        /// reference handle is in the set.
        /// </summary>
        public HashSet<string> OnlyHandles;
        public List<DwgItem> Files = new List<DwgItem>();
        /// <summary>
        /// The no-op defaults let a caller run a job without wiring progress or cancellation.
        /// </summary>
        public Action<string> Status = delegate { };
        public Func<bool> Cancelled = delegate { return false; };
        public List<string> Errors = new List<string>();
        /// <summary>
        /// Receives every saved path in order, and RunFile also reads it to avoid reusing a name
        /// within the same run.
        /// </summary>
        public List<string> Outputs = new List<string>();
    }

    public static class DivdEngine
    {
        /// <summary>
        /// 목록의 도면마다 도곽별 파일로 나눈다.
        /// </summary>
        public static void Run(DivdJob job)
        {
            foreach (DwgItem it in job.Files)
            {
                // Cancellation is checked only between drawings, so a drawing already being split
                // finishes first.
                if (job.Cancelled()) break;
                job.Status(it.Name + " 분할 중...");
                try
                {
                    int n = RunFile(job, it);
                    // "도곽 없음" is also shown when frames exist but every piece was empty, because n
                    // counts saved files, not frames.
                    it.Col2 = n > 0 ? n + "개 저장" : "도곽 없음";
                }
                catch (Exception e) { it.Col2 = "오류: " + e.Message; job.Errors.Add(it.Name + " : " + e.Message); Util.Log("DIVD " + it.Path + ": " + e); }
            }
        }

        /// <summary>저장 위치 — 지정한 폴더 / 원본 파일과 같은 폴더 / 그 아래 하위 폴더</summary>
        private static string OutDir(DivdSettings S, string dwgPath)
        {
            string src = Path.GetDirectoryName(dwgPath);
            // A path with no directory part falls back to the user's Documents folder.
            if (string.IsNullOrEmpty(src)) src = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string dir;
            switch (S.SaveMode)        // 0=지정한 위치 1=원본 도면과 같은 폴더 2=아래 하위 폴더
            {
                case 0: dir = string.IsNullOrWhiteSpace(S.Dir) ? src : S.Dir; break;
                case 1: dir = src; break;
                // The default branch covers SaveMode 2 and any other value. Only the subfolder
                // name passes through SafeFileName, not Dir.
                default: dir = Path.Combine(src, string.IsNullOrWhiteSpace(S.SubFolder) ? "도면 분할" : Util.SafeFileName(S.SubFolder)); break;
            }
            // Creates the folder when it is missing and does nothing when it already exists.
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A piece is one frame, its output file name, and the ids of the model-space objects
        /// copied into it.
        /// </summary>
        private class Piece { public FrameInst F; public string Name; public ObjectIdCollection Ids = new ObjectIdCollection(); }

        private static int RunFile(DivdJob job, DwgItem item)
        {
            DivdSettings S = job.S;
            List<Piece> got = new List<Piece>();

            using (DwgSession src = DwgSession.Open(item.Path, false, false))
            {
                Database sdb = src.Db;
                using (Transaction tr = sdb.TransactionManager.StartTransaction())
                {
                    // First throws when no model-space entry exists, and Run records that as this
                    // file's error.
                    DwgSession.SpaceInfo ms = src.Spaces(tr).First(x => x.IsModel);
                    List<FrameInst> all = Frames.Collect(tr, ms.BtrId, ms.Name, true, S.Frame);
                    // 고른 도곽만 남긴다.
                    if (job.OnlyHandles != null)
                        all = all.Where(f => job.OnlyHandles.Contains(f.RefId.Handle.ToString())).ToList();
                    // The sequence number n used in fallback names follows this sorted order.
                    List<FrameInst> frames = Frames.Sort(all, 0, 0, 10);
                    // Returning 0 saves nothing for this drawing.
                    if (frames.Count == 0) { tr.Commit(); return 0; }

                    // The text index is built only for naming by text inside the frame.
                    TextIndex txt = S.Basis == 1 ? TextIndex.Build(tr, ms.BtrId) : null;

                    // 원본 객체의 범위는 도곽마다 다시 재지 않도록 한 번만
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(ms.BtrId, OpenMode.ForRead);
                    var ext = new List<Tuple<ObjectId, Extents3d>>();
                    foreach (ObjectId id in btr)
                    {
                        // Non-entities make e null, so reading e throws, as do objects with no
                        // extents. Both are skipped here and so belong to no piece.
                        try
                        {
                            Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            ext.Add(Tuple.Create(id, e.GeometricExtents));
                        }
                        catch { }
                    }

                    int n = 0;
                    foreach (FrameInst f in frames)
                    {
                        n++;
                        Piece p = new Piece { F = f };

                        // 객체 중심이 도곽 안에 들거나 객체가 도곽에 전부 들어가면 이 도면으로 내보낸다.
                        foreach (var kv in ext)
                        {
                            Extents3d x = kv.Item2;
                            Point3d c = DwgUtil.Center(x);
                            // The 1e-6 tolerance keeps points lying exactly on the frame edge.
                            // Example: extents (0,0)-(10,2) have centre (5,1), which falls inside
                            // a frame spanning X 0 to 5. An object can go into several pieces when
                            // frames touch or overlap.
                            bool inCenter = c.X >= f.MinX - 1e-6 && c.X <= f.MaxX + 1e-6
                                         && c.Y >= f.MinY - 1e-6 && c.Y <= f.MaxY + 1e-6;
                            bool inside = x.MinPoint.X >= f.MinX - 1e-6 && x.MaxPoint.X <= f.MaxX + 1e-6
                                       && x.MinPoint.Y >= f.MinY - 1e-6 && x.MaxPoint.Y <= f.MaxY + 1e-6;
                            if (inCenter || inside) p.Ids.Add(kv.Item1);
                        }

                        // 파일 이름
                        string name = "";
                        if (S.Basis == 1)
                        {
                            List<string> parts = new List<string>();
                            foreach (Win wn in S.Phrase.Wins)
                            {
                                // Empty window texts are dropped, so the separator never appears
                                // twice in a row.
                                string v = txt.ReadWindow(f, wn, " ", false);
                                if (!string.IsNullOrEmpty(v)) parts.Add(v);
                            }
                            name = string.Join(S.UseSep ? (S.Sep ?? "") : "", parts);
                        }
                        else if (S.Basis == 2) name = NameEval.Eval(tr, null, ms.BtrId, f, S.Phrase);
                        // The file-name basis is also the fallback whenever the text or rule
                        // result is blank. n counts every sorted frame, including ones later
                        // skipped as empty, so the numbers in saved names can have gaps.
                        if (S.Basis == 0 || string.IsNullOrWhiteSpace(name))
                            name = S.Prefix + src.BaseName + S.Suffix + Util.Pad(n, S.Digits);

                        p.Name = Util.SafeFileName(name);
                        got.Add(p);
                    }
                    tr.Commit();
                }

                // 도곽마다 파일로 저장
                string outDir = OutDir(S, src.Path);
                // Only names made in this run, by this or an earlier drawing, are tracked,
                // case-insensitively. Repeats become "A(2)", "A(3)", since k is incremented before use.
                HashSet<string> taken = new HashSet<string>(job.Outputs, StringComparer.OrdinalIgnoreCase);
                int made = 0;
                foreach (Piece p in got)
                {
                    if (p.Ids.Count == 0) continue;                 // 도곽 안에 객체가 없으면 빈 파일을 만들지 않는다
                    string path = Path.Combine(outDir, p.Name + ".dwg");
                    int k = 1;
                    while (taken.Contains(path)) path = Path.Combine(outDir, p.Name + "(" + (++k) + ").dwg");
                    taken.Add(path);

                    // Wblock copies the selected objects into a new database with the origin as
                    // base point, so coordinates stay as they were. The database is disposed once
                    // saved.
                    using (Database pdb = sdb.Wblock(p.Ids, Point3d.Origin))
                    {
                        // When src.Side is true the file keeps the source's original DWG version;
                        // otherwise it uses the current format.
                        pdb.SaveAs(path, src.Side ? sdb.OriginalFileVersion : DwgVersion.Current);
                    }
                    // The path is recorded only after SaveAs succeeds. If SaveAs throws, the
                    // exception goes up to Run, and files already saved for this drawing stay
                    // listed.
                    job.Outputs.Add(path);
                    made++;
                }
                return made;
            }
        }
    }
}
