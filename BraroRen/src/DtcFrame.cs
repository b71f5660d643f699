/*
 * Settings classes for the register feature, saved as XML files in Util.DataDir: DtcRegistry holds
 * the frame definitions in dtc_frames.xml, and DtcState holds the table settings and the last file
 * list in dtc_state.xml. The field initializers create default list entries, and the loaded
 * entries are appended after them, so both Load methods remove the leading defaults and restore
 * defaults only when nothing was loaded. DtcJob carries settings, registry, files and callbacks
 * into a run and collects rows and errors from it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Autodesk.AutoCAD.Geometry;

namespace BraroRen
{
    // ------------------------------------------------------------------
    // 대장 도곽 한 종류. 기준 도곽과 거기서 읽을 값의 지정을 적어 둔다.
    // ------------------------------------------------------------------
    public class DtcFrameDef
    {
        public FrameGeom     Geom  = new FrameGeom();   // 기준 도곽. BlockName 이 곧 종류 이름이다
        /// <summary>
        /// Which value groups are read from the frame: number and name are on by default, the
        /// others off.
        /// </summary>
        public bool          UseNo = true;
        public bool          UseName = true;
        public bool          UseOther = false;
        public NameSpec      No   = new NameSpec { SortWins = true };
        public NameSpec      Name = new NameSpec { SortWins = true };
        /// <summary>
        /// Three default slots; DtcRegistry.Load removes exactly these three when saved slots
        /// follow them.
        /// </summary>
        public List<NameSpec> Others = new List<NameSpec>
        {
            new NameSpec { SortWins = true },
            new NameSpec { SortWins = true },
            new NameSpec { SortWins = true }
        };

        /// <summary>
        /// Starts at three, matching the number of default Others slots.
        /// </summary>
        public int           OtherCount = DefaultOthers;
        public const int     DefaultOthers = 3;

        /// <summary>
        /// The list title is just the frame's block name, so two definitions with the same block
        /// look the same.
        /// </summary>
        public string        Title { get { return Geom.BlockName; } }
    }

    public class DtcRegistry
    {
        public List<DtcFrameDef> Frames = new List<DtcFrameDef>();

        public static string FilePath
        {
            get { return System.IO.Path.Combine(Util.DataDir, "dtc_frames.xml"); }
        }

        public static DtcRegistry Load()
        {
            DtcRegistry r = Util.LoadXml<DtcRegistry>(FilePath);
            // 읽을 때 기본 칸 뒤에 저장된 칸이 덧붙으므로 앞의 기본 칸을 걷어 내고, 모자라면 채운다.
            foreach (DtcFrameDef d in r.Frames)
            {
                // Example: a saved definition with 2 slots loads as 3 defaults plus 2 = 5, so the
                // 3 defaults are removed and one blank slot is added back to reach 3. With no
                // saved slots the count is exactly 3 and the defaults stay.
                if (d.Others.Count > DtcFrameDef.DefaultOthers)
                    d.Others.RemoveRange(0, DtcFrameDef.DefaultOthers);
                while (d.Others.Count < DtcFrameDef.DefaultOthers)
                    d.Others.Add(new NameSpec { SortWins = true });
            }
            return r;
        }

        public void Save() { Util.SaveXml(FilePath, this); }
    }

    // ------------------------------------------------------------------
    // 대장 표의 한 칸(열) 설정
    // ------------------------------------------------------------------
    public class DtcCol
    {
        public bool   On    = false;
        public string Key   = "";     // 어느 값을 넣을지
        public string Title = "";     // 표 머리행에 적을 글
        public int    Width = 15;     // 칸 너비
        public string Head  = "";     // 앞에 붙일 글
        public string Tail  = "";     // 뒤에 붙일 글
    }

    public class DtcSettings
    {
        public int    Order  = 0;
        public int    Basis  = 0;
        public int    Space  = 0;
        public double Tol    = 10.0;
        /// <summary>
        /// Filled with defaults at construction; on load the saved columns follow them, and
        /// DtcState.Load trims the defaults.
        /// </summary>
        public List<DtcCol> Cols = DefaultCols();

        // 기본 열 구성
        public static List<DtcCol> DefaultCols()
        {
            // Six columns: number, title and blank ("비고") are on, the three extra columns are off.
            List<DtcCol> l = new List<DtcCol>();
            l.Add(new DtcCol { Key = "번호", Title = "도면 번호", On = true, Width = 15 });
            l.Add(new DtcCol { Key = "제목", Title = "도면 이름", On = true, Width = 40 });
            l.Add(new DtcCol { Key = "기타1", Title = "기타1",    On = false, Width = 40 });
            l.Add(new DtcCol { Key = "기타2", Title = "기타2",    On = false, Width = 15 });
            l.Add(new DtcCol { Key = "기타3", Title = "기타3",    On = false, Width = 15 });
            l.Add(new DtcCol { Key = "빈칸",  Title = "비고",     On = true,  Width = 15 });
            return l;
        }
        public int        Multiplier  = 1;
        public string     LineLayer   = "0";
        public string     LineColor   = "ByLayer";
        public string     TextLayer   = "0";
        public string     TextColor   = "ByLayer";
        public string     Font        = "Standard";
        public double     TextH       = 2.5;
        public double     RowK        = 3.0;
        public bool       ToExcel     = false;
        public int        XlsName     = 0;
        public bool       XlsLines    = true;
        public bool       LimitRows   = false;
        public int        Limit       = 20;
    }

    public class DtcState
    {
        public DtcSettings S        = new DtcSettings();
        public List<string> LastList = new List<string>();

        public static string FilePath
        {
            get { return System.IO.Path.Combine(Util.DataDir, "dtc_state.xml"); }
        }
        public static DtcState Load()
        {
            DtcState st = Util.LoadXml<DtcState>(FilePath);
            // 읽을 때 기본 열 뒤에 저장된 열이 덧붙으므로 앞의 기본 열을 걷어 낸다.
            int basis = DtcSettings.DefaultCols().Count;
            if (st.S.Cols != null && st.S.Cols.Count > basis)
                st.S.Cols.RemoveRange(0, basis);
            // A list that is null or empty after loading falls back to the six default columns.
            if (st.S.Cols == null || st.S.Cols.Count == 0)
                st.S.Cols = DtcSettings.DefaultCols();
            return st;
        }
        public void Save() { Util.SaveXml(FilePath, this); }
    }

    // 대장의 한 줄 분량
    public class DtcRow
    {
        public int    Seq;
        public string File = "";
        public string Path = "";
        public string Space = "";
        public double Scale = 1.0;
        public Dictionary<string, string> V = new Dictionary<string, string>();
    }

    public class DtcJob
    {
        public DtcSettings     S;
        public DtcRegistry     Reg;
        public List<DwgItem>   Files = new List<DwgItem>();
        public HashSet<string> OnlyHandles;
        /// <summary>
        /// No-op status and a Cancelled that returns false by default, so a job runs without any
        /// callbacks being set.
        /// </summary>
        public Action<string>  Status      = delegate(string s) { };
        public Func<bool>      Cancelled   = delegate { return false; };
        public List<string>    Errors      = new List<string>();

        /// <summary>
        /// Output of a run, one DtcRow per table line.
        /// </summary>
        public List<DtcRow>    Rows        = new List<DtcRow>();
    }
}
