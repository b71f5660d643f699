/*
 * These types only hold data for exporting block attribute values: settings, state kept between
 * runs, one row per block found, and a job object that carries inputs, callbacks and results.
 * CalsState is stored as XML under Util.DataDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BraroRen
{
    /// <summary>속성 블록 값 내보내기 — 설정값을 담는 그릇</summary>
    public class CalsSettings
    {
        public int Mode;
        public string LayoutName = "";
        public int Target;
        public string FormName = "";
        public int Order;
        /// <summary>
        /// Defaults to 10 until settings are loaded or changed.
        /// </summary>
        public double Tol = 10;
        public string LastXlsx = "";
    }

    /// <summary>블록 값 내보내기에서 마지막에 쓴 값만 따로 두는 파일.</summary>
    public class CalsState
    {
        public CalsSettings S = new CalsSettings();
        public List<string> LastList = new List<string>();

        /// <summary>
        /// Computed on each access, so it always follows the current Util.DataDir.
        /// </summary>
        public static string FilePath { get { return Path.Combine(Util.DataDir, "cals_state.xml"); } }

        public static CalsState Load()
        {
            return Util.LoadXml<CalsState>(FilePath);
        }

        public void Save()
        {
            Util.SaveXml(FilePath, this);
        }
    }

    public class CalsRow
    {
        public int Seq;
        public string Path = "";
        public string Space = "";
        public string Block = "";
        public string Handle = "";
        /// <summary>
        /// A list of pairs keeps the attributes' order and allows a tag to repeat, which a
        /// dictionary would not.
        /// </summary>
        public List<KeyValuePair<string, string>> Attrs = new List<KeyValuePair<string, string>>();
    }

    /// <summary>블록 값 내보내기 실행 상자</summary>
    public class CalsJob
    {
        public CalsSettings S;
        public List<DwgItem> Files = new List<DwgItem>();
        /// <summary>
        /// Both callbacks default to no-ops, so a job can run without the caller setting them. The
        /// default never cancels.
        /// </summary>
        public Action<string> Status = s => { };
        public Func<bool> Cancelled = () => false;
        public List<string> Errors = new List<string>();
        public List<CalsRow> Rows = new List<CalsRow>();
        /// <summary>
        /// Starts at zero and is left for the running job to count.
        /// </summary>
        public int Changed;
    }
}
