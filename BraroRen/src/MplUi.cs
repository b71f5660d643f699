/*
 * Provides the WinForms and AutoCAD editor pieces for a batch plotting feature: a progress window
 * with a cancel button, XML-persisted frame definitions and plot settings with named favorites,
 * editor prompts for picking a block reference and a two-corner window, and a dialog for choosing
 * attribute tags. FramePicker returns a block reference and a window in world coordinates, ToLocal
 * maps that window into the block's own coordinates, and AttrsOf reads the attributes that
 * AttrTagForm lists. MplRegistry and MplState each load and save one XML file under Util.DataDir
 * through Util.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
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
    // ==================================================================================================
    //  진행 창 - 배치 작업 동안 사용자가 멈춤 버튼을 누르면 이 창이 정지 신호를 만듭니다
    // ==================================================================================================
    public class ProgressForm : Form
    {
        /// <summary>
        /// Raised from the cancel button so a running batch can react to a stop request.
        /// </summary>
        public event Action CancelClicked;
        private Label lbl;
        public ProgressForm(string title)
        {
            this.Text = "PELVOVAN PLOT - " + title;
            this.Font = Ui.F;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 96);
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Ui.Surface;
            ForeColor = Ui.Ink;
            lbl = new Label { Left = 14, Top = 14, Width = 392, Height = 36, Text = "작업을 준비하고 있습니다…" };
            Controls.Add(lbl);
            var btn = new TButton { Text = "취소", Left = 160, Top = 58, Width = 100, Height = 28 };
            // The button is disabled after the first click, so CancelClicked is raised at most
            // once per form.
            btn.Click += (s, e) => { if (CancelClicked != null) CancelClicked(); btn.Enabled = false; lbl.Text = "취소하고 있습니다…"; };
            Controls.Add(btn);
        }
        /// <summary>
        /// DoEvents lets the label repaint and queued clicks such as cancel be handled while the
        /// caller keeps the UI thread busy.
        /// </summary>
        public void SetText(string t) { lbl.Text = t; System.Windows.Forms.Application.DoEvents(); }
    }

    public class MplFrameDef
    {
        /// <summary>
        /// Has no storage of its own; it always reflects the block name held in Geom.
        /// </summary>
        public string Title { get { return Geom.BlockName; } }
        public FrameGeom Geom = new FrameGeom();

        public bool UserFileName;

        public int IncDigits = 1;
        public NameSpec Front = new NameSpec();     // 앞 파일 이름
        public NameSpec Back = new NameSpec();     // 뒤 파일 이름
    }

    public class MplRegistry
    {
        public List<MplFrameDef> Frames = new List<MplFrameDef>();
        public static string FilePath { get { return Path.Combine(Util.DataDir, "mpl_frames.xml"); } }
        /// <summary>
        /// Loading and saving both go through Util with the same FilePath, so the registry file is
        /// shared by every call.
        /// </summary>
        public static MplRegistry Load() { return Util.LoadXml<MplRegistry>(FilePath); }
        public void Save() { Util.SaveXml(FilePath, this); }
    }

    public class MplSettings
    {
        public bool FitToPaper;
        public double OffX;
        public double OffY;

        public int Area;
        public int Target;
        public double TextAreaDx, TextAreaDy;
        public double TextAreaW, TextAreaH;
        public int Order;
        public int Basis;
        public bool UseExt;

        public int Exists;
        public bool PdfMerge;

        public bool MergePerFile;
        public bool DeleteIndividual;

        public bool Shade;
        public int ShadeMode;
        public bool FrameOff;
        public bool NoLineweight;
        public bool Transparency;
        public bool Collate;
        public bool Reverse;
        public bool ScaleLw;

        public bool ModelOnTop;
        public int Orient;
        public bool Mirror;

        /// <summary>
        /// MemberwiseClone gives a shallow copy, but every field here is a bool, int, double or
        /// string, so changing the copy leaves the original unchanged.
        /// </summary>
        public MplSettings Copy() { return (MplSettings)MemberwiseClone(); }

        /// <summary>
        /// Field initializers act as the defaults for a fresh settings object.
        /// </summary>
        public string Printer = "DWG To PDF.pc3";
        public string Paper = "";
        public string Style = "monochrome.ctb";
        public bool HideStb = true;
        public bool TrueColorBlack = true;
        public bool AutoFit = true;
        public double ScaleN = 1;
        public int ScaleMode = 1;
        public bool Center = true;
        public string AreaLayer = "";
        public string AreaText = "";
        public double Tol = 10;
        public bool ToFile = true;
        public string Ext = "";
        public bool SaveInDwgFolder = true;
        public string OutDir = "";
        public string MergeName = "";
        public int Copies = 1;
    }

    public class MplFavorite
    {
        public string Name = "";
        /// <summary>
        /// Keeps its own settings object, separate from the current settings under a name.
        /// </summary>
        public MplSettings S = new MplSettings();
    }

    public class MplState
    {
        /// <summary>
        /// Current, Favorites, the last lists and the UI flags are all persisted together in
        /// mpl_state.xml.
        /// </summary>
        public MplSettings Current = new MplSettings();
        public List<MplFavorite> Favorites = new List<MplFavorite>();
        public List<string> LastList = new List<string>();
        public List<string> LastStyles = new List<string>();
        public bool Expanded;
        public int StyleSync;
        public static string FilePath { get { return Path.Combine(Util.DataDir, "mpl_state.xml"); } }
        public static MplState Load() { return Util.LoadXml<MplState>(FilePath); }
        public void Save() { Util.SaveXml(FilePath, this); }
    }

    public static class FramePicker
    {
        /// <summary>
        /// Re-prompts until a reference passes the name and attribute checks, and returns null as
        /// soon as the user cancels or the prompt ends without OK.
        /// </summary>
        public static PickedRef PickBlock(string prompt, string mustBeName = null, bool needAttrs = false)
        {
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            var po = new PromptEntityOptions("\n" + prompt + (mustBeName != null ? " (블록 이름 = " + mustBeName + ")" : "") + ": ") { AllowNone = false };
            po.SetRejectMessage("\n블록(또는 외부참조)만 선택할 수 있습니다.");
            // With exactMatch false, classes derived from BlockReference are accepted as well.
            po.AddAllowedClass(typeof(BlockReference), false);
            while (true)
            {
                PromptEntityResult per = ed.GetEntity(po);
                if (per.Status != PromptStatus.OK) return null;
                // Each pick opens its own lock and read-only transaction; a rejected pick disposes
                // them before the next prompt.
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    BlockReference br = (BlockReference)tr.GetObject(per.ObjectId, OpenMode.ForRead);
                    string nm = DwgUtil.EffName(br, tr);
                    // Name comparison goes through Frames.NameEq on the effective name, not
                    // through plain string equality.
                    if (mustBeName != null && !Frames.NameEq(nm, mustBeName))
                    { ed.WriteMessage("\n지정한 도곽 [" + mustBeName + "] 이(가) 아닙니다. 다시 선택하세요."); continue; }
                    if (needAttrs && br.AttributeCollection.Count == 0)
                    { ed.WriteMessage("\n속성이 들어 있는 블록이 아닙니다. 다시 선택하세요."); continue; }
                    // Ref stays null; BlockTransform is a Matrix3d struct, so X stays usable after
                    // the transaction closes.
                    return new PickedRef { Id = per.ObjectId, Name = nm, Xref = DwgUtil.IsXref(br, tr), X = br.BlockTransform };
                }
            }
        }

        public class PickedRef
        {
            public BlockReference Ref;
            public ObjectId Id;
            public string Name;
            public bool Xref;
            public Matrix3d X;
        }

        /// <summary>
        /// Allows five attempts; if all five give a degenerate window it returns false with a and b
        /// left at the origin.
        /// </summary>
        public static bool PickWindow(string p1Prompt, string p2Prompt, out Point3d a, out Point3d b)
        {
            a = b = Point3d.Origin;
            Editor ed = AcAp.DocumentManager.MdiActiveDocument.Editor;
            int tries = 0;
            while (tries++ < 5)
            {
                PromptPointResult r1 = ed.GetPoint("\n" + p1Prompt + ": ");
                if (r1.Status != PromptStatus.OK) return false;
                PromptPointResult r2 = ed.GetCorner(new PromptCornerOptions("\n" + p2Prompt + ": ", r1.Value) { UseDashedLine = true });
                if (r2.Status != PromptStatus.OK) return false;
                // For example, corners (0,0) and (0,50) are rejected because the width is zero.
                if (Math.Abs(r1.Value.X - r2.Value.X) < 1e-6 || Math.Abs(r1.Value.Y - r2.Value.Y) < 1e-6)
                { ed.WriteMessage("\n두 모서리가 같은 자리이거나 한 줄 위에 있어 영역이 되지 않습니다. " +
                    "서로 다른 두 모서리를 다시 지정해 주세요."); continue; }
                // Prompted points are in the current UCS, so they are converted to world
                // coordinates before being returned.
                Matrix3d ucs = ed.CurrentUserCoordinateSystem;
                a = r1.Value.TransformBy(ucs); b = r2.Value.TransformBy(ucs);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies the inverse block transform and then orders the corners, so X1&lt;=X2 and
        /// Y1&lt;=Y2 whatever the pick order; for a block inserted at (100,0) with scale 1, picks
        /// (150,20) and (110,5) give X1=10, Y1=5, X2=50, Y2=20, and Z is dropped.
        /// </summary>
        public static Win ToLocal(PickedRef r, Point3d a, Point3d b)
        {
            Matrix3d inv = r.X.Inverse();
            Point3d p = a.TransformBy(inv), q = b.TransformBy(inv);
            return new Win { X1 = Math.Min(p.X, q.X), Y1 = Math.Min(p.Y, q.Y), X2 = Math.Max(p.X, q.X), Y2 = Math.Max(p.Y, q.Y) };
        }

        /// <summary>
        /// Opens its own lock and transaction, so it can be called outside any open transaction.
        /// </summary>
        public static List<KeyValuePair<string, string>> AttrsOf(ObjectId id)
        {
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                return DwgUtil.Attrs((BlockReference)tr.GetObject(id, OpenMode.ForRead), tr);
        }
    }

    public class AttrTagForm : Form
    {
        private readonly List<KeyValuePair<string, string>> attrs;
        private ListView lv;
        private TextBox txtTag, txtSep, txtVal;
        /// <summary>
        /// False until the first AddTag; it switches row clicks from replacing the preview to only
        /// updating pendingTag.
        /// </summary>
        private bool added;
        /// <summary>
        /// Tag of the most recently clicked row, still null before any row is selected.
        /// </summary>
        private string pendingTag;
        public List<string> Tags = new List<string>();
        public string Sep = "-";

        public AttrTagForm(List<KeyValuePair<string, string>> a)
        {
            attrs = a;
            this.Text = "PELVOVAN PLOT - 속성 태그 고르기"; this.Font = Ui.F;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterScreen; AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi;
            Ui.Lbl(this, "값을 읽어 올 태그를 목록에서 골라 주세요.", 12, 10, 0, 17, true);
            // --- 목록 ---
            lv = new ListView { Left = 12, Top = 34, Width = 406, Height = 280, View = View.Details, FullRowSelect = true, GridLines = false, HideSelection = false, MultiSelect = false, Font = Ui.F };
            lv.Columns.Add("태그", 180); lv.Columns.Add("값", 210);
            foreach (var r in attrs)
            {
                var it = new ListViewItem(r.Key);
                it.SubItems.Add(Util.PlainText(r.Value));
                lv.Items.Add(it);
            }
            lv.SelectedIndexChanged += (s, e) => OnRow();
            Controls.Add(lv);
            // --- 읽을 값 ---
            Section g = Ui.Grp(this, "읽어 올 값", 12, 322, 406, 100);
            Ui.Lbl(g, "선택 태그 :", 10, 32, 0, 17, false);
            txtTag = Ui.Txt(g, 84, 28, 146, "", true);
            Ui.Btn(g, "태그 더하기", 238, 27, 84, 26, (s, e) => AddTag());
            Ui.Lbl(g, "구분", 330, 32, 0, 17, false);
            txtSep = Ui.Txt(g, 362, 28, 34, "-", false);
            Ui.Lbl(g, "읽은 값 :", 10, 66, 0, 17, false);
            txtVal = Ui.Txt(g, 84, 62, 312, "", true);
            // --- 단추 ---
            Button[] fb = Ui.Frame(this, "속성 태그 고르기", 430, 432, new Ui.FooterBtn[] {
                Ui.Fb("취소", null, false, true, DialogResult.Cancel),
                Ui.Fb("선택 완료", (s, e) => okClicked(s, e), true, true, DialogResult.None) });
            // Enter triggers the confirm button, so it runs okClicked instead of closing directly.
            this.AcceptButton = fb[1];
            this.CancelButton = fb[0];
        }

        private void OnRow()
        {
            if (lv.SelectedItems.Count == 0) return;
            pendingTag = lv.SelectedItems[0].Text;
            // Before any add, each click replaces Tags with just that tag as a preview; after an
            // add, the built-up list is kept.
            if (!added) { Tags = new List<string> { pendingTag }; ShowTags(); }
        }

        private void AddTag()
        {
            if (pendingTag == null) return;
            // The first add starts afresh: the list so far is only the click's one-tag preview.
            if (!added) { added = true; Tags.Clear(); }
            // No duplicate check, so adding the same tag twice puts it in the list twice.
            Tags.Add(pendingTag);
            ShowTags();
        }

        private void ShowTags()
        {
            string sep = txtSep.Text;
            // Both boxes use the separator text as it is at this moment.
            txtTag.Text = string.Join(sep, Tags);
            // Lookup is case-insensitive and takes the first matching attribute; a missing tag
            // yields a default pair whose null Value becomes "". With Tags DWGNO and REV holding
            // A-01 and 3 and separator "-", the boxes show DWGNO-REV and A-01-3.
            var vals = Tags.Select(t => Util.PlainText(attrs.FirstOrDefault(a => string.Equals(a.Key, t, StringComparison.OrdinalIgnoreCase)).Value ?? ""));
            txtVal.Text = string.Join(sep, vals);
        }

        private void okClicked(object s, EventArgs e)
        {
            // The separator is read when the user confirms, not when tags were added.
            Sep = txtSep.Text;
            // Falls back to the last clicked row when the list is empty.
            if (Tags.Count == 0 && pendingTag != null) Tags.Add(pendingTag);
            // The confirm button has DialogResult None, so setting it here closes the dialog, and
            // an empty list closes it as Cancel.
            DialogResult = Tags.Count > 0 ? DialogResult.OK : DialogResult.Cancel;
        }
    }
}
