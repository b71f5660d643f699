using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BraroRen
{
    /// <summary>
    /// 작업할 도면 하나. AutoCAD 에 열려 있는 도면이면 그 문서의 데이터베이스를 (쓰거나 출력할 때는 잠가서)
    /// 쓰고, 아니면 파일을 따로 읽는다(Side). Dispose 는 세션이 바꾼 것(현재 배치, 트루컬러)을 되돌린다.
    /// </summary>
    public class DwgSession : IDisposable
    {
        /// <summary>모형 또는 배치 하나. Name 은 배치 이름("Model" 포함).</summary>
        public class SpaceInfo
        {
            public string Name;
            public bool IsModel;
            public ObjectId BtrId;
            public ObjectId LayoutId;
        }

        public Database Db { get; private set; }
        public Document Doc { get; private set; }
        public string Path { get; private set; }
        public string FileName { get { return System.IO.Path.GetFileName(Path); } }
        public string BaseName { get { return System.IO.Path.GetFileNameWithoutExtension(Path); } }
        /// <summary>열려 있지 않아 파일에서 따로 읽은 도면.</summary>
        public bool Side { get { return Doc == null; } }
        /// <summary>열린 도면의 지금 화면이 평면(위에서 본, 돌리지 않은) 뷰인지.</summary>
        public bool LivePlan { get; private set; }
        /// <summary>출력하며 현재 배치를 바꾸기 전의 배치 이름. Dispose 가 되돌린다.</summary>
        public string OrigLayout;
        /// <summary>출력하는 동안 바꾼 트루컬러. Dispose 가 원래 색으로 되돌린다.</summary>
        public ColorOverride ColorFix;
        DocumentLock lk;

        DwgSession() { LivePlan = true; }

        /// <summary>write 나 plot 이면 열린 문서를 잠근다. 열려 있지 않은 도면은 파일에서 읽는다.</summary>
        public static DwgSession Open(string path, bool write, bool plot)
        {
            Document doc = FindOpen(path);
            if (doc != null) return FromDocument(doc, write || plot);
            if (!File.Exists(path)) throw new FileNotFoundException("도면 파일이 없습니다: " + path, path);
            Database db = new Database(false, true);
            try
            {
                db.ReadDwgFile(path, write ? FileOpenMode.OpenForReadAndWriteNoShare : FileOpenMode.OpenForReadAndAllShare, true, "");
                db.CloseInput(true);
            }
            catch { db.Dispose(); throw; }
            return new DwgSession { Db = db, Path = System.IO.Path.GetFullPath(path) };
        }

        public static DwgSession FromDocument(Document doc, bool write)
        {
            DwgSession s = new DwgSession { Doc = doc, Db = doc.Database, Path = doc.Name, lk = write ? doc.LockDocument() : null };
            try
            {
                var v = doc.Editor.GetCurrentView();
                s.LivePlan = v.ViewDirection.X == 0 && v.ViewDirection.Y == 0 && v.ViewDirection.Z > 0 && Math.Abs(v.ViewTwist) < 1e-9;
            }
            catch { }
            return s;
        }

        public static Document FindOpen(string path)
        {
            foreach (Document d in AcAp.DocumentManager)
                if (SamePath(d.Name, path)) return d;
            return null;
        }

        /// <summary>경로 비교(대소문자 무시, 상대 경로는 전체 경로로).</summary>
        public static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try { a = System.IO.Path.GetFullPath(a); b = System.IO.Path.GetFullPath(b); } catch { }
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>모형과 배치들, 배치 탭 순서대로.</summary>
        public List<SpaceInfo> Spaces(Transaction tr)
        {
            DBDictionary dict = (DBDictionary)tr.GetObject(Db.LayoutDictionaryId, OpenMode.ForRead);
            List<Tuple<int, SpaceInfo>> l = new List<Tuple<int, SpaceInfo>>();
            foreach (DBDictionaryEntry e in dict)
            {
                Layout lay = (Layout)tr.GetObject(e.Value, OpenMode.ForRead);
                l.Add(Tuple.Create(lay.TabOrder, new SpaceInfo { Name = lay.LayoutName, IsModel = lay.ModelType, BtrId = lay.BlockTableRecordId, LayoutId = e.Value }));
            }
            return l.OrderBy(t => t.Item1).Select(t => t.Item2).ToList();
        }

        /// <summary>path 가 null 이면 제자리에 저장한다. 따로 읽은 도면은 원래 파일 버전을 지킨다.</summary>
        public void Save(string path)
        {
            Db.SaveAs(path ?? Path, Side ? Db.OriginalFileVersion : DwgVersion.Current);
        }

        public void Dispose()
        {
            try { if (ColorFix != null) ColorFix.Restore(); }
            catch (Exception ex) { Util.Log("color restore " + Path + ": " + ex.Message); }
            ColorFix = null;
            if (OrigLayout != null)
            {
                Database keep = HostApplicationServices.WorkingDatabase;
                try { HostApplicationServices.WorkingDatabase = Db; LayoutManager.Current.CurrentLayout = OrigLayout; }
                catch (Exception ex) { Util.Log("layout restore " + Path + ": " + ex.Message); }
                finally { HostApplicationServices.WorkingDatabase = keep; }
                OrigLayout = null;
            }
            if (lk != null) { lk.Dispose(); lk = null; }
            if (Side && Db != null) Db.Dispose();
        }
    }
}
