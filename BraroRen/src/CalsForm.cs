/*
 * Runs one attribute round trip for title-block blocks: it either collects attribute rows from the
 * listed drawings and writes them to an .xlsx workbook, or applies an edited workbook back to
 * those drawings. The dialog and the caller share one settings object, S, taken from state.
 * Capture copies the controls into S and state.LastList and saves them. Go calls Capture first and
 * then hands a CalsJob to CalsEngine.CollectRows or CalsEngine.Import. A ProgressForm runs during
 * either call, and its cancel button sets a local flag that the engine reads through
 * job.Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace BraroRen
{
    /// <summary>속성 편집기 = 엑셀 왕복 (export→Excel→import).</summary>
    // A modal dialog for one attribute export/import run. Controls are built in Build, filled
    // from the saved settings in LoadUi, and written back in Capture.
    public partial class CalsForm : Form
    {
        /// <summary>
        /// state owns the saved settings and the last drawing list, and S is the same object as
        /// state.S, so every change to S is written out by state.Save.
        /// </summary>
        private CalsState state;
        private CalsSettings S;
        private DwgListView list;
        private RadioButton rbExp, rbImp;
        private TextBox txtForm;
        /// <summary>
        /// Indexes 0 to 4 match CalsEngine.TargetItems and the stored S.Target value.
        /// </summary>
        private RadioButton[] rbT = new RadioButton[5];
        /// <summary>
        /// Filled by Parts.OrderRadios, and each index is the S.Order value it stands for.
        /// </summary>
        private RadioButton[] rbOrder = new RadioButton[4];
        private TextBox txtTol;
        private RadioButton rbAsc, rbDesc;
        private Button btnGo;

        public CalsForm(CalsState st)
        {
            state = st;
            S = st.S;
            Text = "PELVOVAN PLOT - 도곽 속성 편집";
            Font = Ui.F;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
            Build();
            LoadUi();
        }

        private void Build()
        {
            Section act = Ui.Grp(this, "작업 종류", 12, 8, 330, 64);
            rbExp = Ui.Toggle(act, "엑셀로 내보내기", 10, 28, 148, 28, true);
            rbImp = Ui.Toggle(act, "엑셀 내용을 도면에 반영", 166, 28, 154, 28, false);
            // Both toggles refresh the run button's caption, so it always names the selected mode.
            rbExp.CheckedChanged += (s, e) => UpdateUi();
            rbImp.CheckedChanged += (s, e) => UpdateUi();

            Section sc = Ui.Grp(this, "찾아볼 공간", 12, 82, 330, 130);
            string[] names = CalsEngine.TargetItems;
            int[] cx = {10, 112, 214};
            // The first three targets share a row at the x positions in cx, and the last two reuse
            // the first two positions on the row below.
            for (int i = 0; i < 3; i++) rbT[i] = Ui.Rad(sc, names[i], cx[i], 30, 0, i == 0, null);
            for (int i = 0; i < 2; i++) rbT[3 + i] = Ui.Rad(sc, names[3 + i], cx[i], 56, 0, false, null);
            rbT[3].CheckedChanged += (s, e) =>
            {
                // The layout prompt appears only when the fourth target is chosen and no layout
                // name is stored. It also fires from LoadUi when the saved target is 3, before the
                // dialog is shown.
                if (rbT[3].Checked && string.IsNullOrWhiteSpace(S.LayoutName)) AskLayout();
            };

            Label l2 = Ui.Lbl(sc, "도곽 블록 이름 :", 10, 96);
            // The width leaves room for the pick icon at x 286. For example, if After returns 110,
            // the box is 168 wide and ends at 278.
            txtForm = Ui.Txt(sc, Ui.After(l2, 8), 92, 330 - Ui.After(l2, 8) - 52, "");
            Parts.IconPick(sc, 286, 91, (s, e) => PickForm());

            Section num = Ui.Grp(this, "도곽이 여러 개일 때 읽는 순서", 12, 222, 330, 104);
            Label l3 = Ui.Lbl(num, "순서 :", 10, 36);
            Parts.OrderRadios(num, Ui.After(l3, 8), 34, rbOrder, 0, 10);
            Label l4 = Ui.Lbl(num, "허용 오차 :", 10, 72);
            // The "10.0" default is replaced by the saved tolerance in LoadUi.
            txtTol = Ui.Txt(num, Ui.After(l4, 8), 68, 70, "10.0");

            Section liSec = Ui.Grp(this, "대상 도면", 354, 8, 476, 318);
            string[] add = { "도면 추가", "폴더 추가", "지금 보는 도면", "열린 도면 전부" };
            string[] addKind = { DwgListView.AddFiles, DwgListView.AddFolder, DwgListView.AddActiveKey, DwgListView.AddOpen };
            for (int i = 0; i < 4; i++)
            {
                // Copying the key into a local gives each lambda its own value; capturing i would
                // leave every button reading index 4 after the loop.
                string key = addKind[i];
                // These lambdas read the list field at click time, so they work even though list
                // is created further down.
                Ui.Btn(liSec, add[i], 10 + i * 114, 28, 108, 26, (s, e) => list.AddByKind(key));
            }
            Ui.Btn(liSec, "선택 도면 열기", 10, 58, 104, 26, (s, e) => list.OpenSelected());
            Ui.Btn(liSec, "빼기", 120, 58, 50, 26, (s, e) => list.RemoveSelected());
            Ui.Btn(liSec, "비우기", 176, 58, 56, 26, (s, e) => list.ClearDrawings());
            // The MoveSelected codes follow the button captions: 1 moves forward, 2 moves back, 0
            // moves to the front and 3 moves to the end.
            Ui.Btn(liSec, "앞으로", 246, 58, 50, 26, (s, e) => list.MoveSelected(1));
            Ui.Btn(liSec, "뒤로", 302, 58, 50, 26, (s, e) => list.MoveSelected(2));
            Ui.Btn(liSec, "맨 앞", 358, 58, 50, 26, (s, e) => list.MoveSelected(0));
            Ui.Btn(liSec, "맨 뒤", 414, 58, 50, 26, (s, e) => list.MoveSelected(3));
            Ui.Lbl(liSec, "정렬 :", 10, 94);
            // CheckedChanged fires on both the button being checked and the one being cleared, so
            // the Checked test keeps a single sort per change.
            rbAsc = Ui.Rad(liSec, "▲ 이름순", 60, 92, 0, true, (s, e) => { if (rbAsc.Checked) list.SortByName(true); });
            rbDesc = Ui.Rad(liSec, "▼ 이름 역순", 160, 92, 0, false, (s, e) => { if (rbDesc.Checked) list.SortByName(false); });
            list = new DwgListView("작업 결과", ListMenuKind.Simple) { Left = 10, Top = 122, Width = 456, Height = 184 };
            liSec.Controls.Add(list);

            Ui.FooterBtn go = Ui.Fb("엑셀로 내보내기", (s, e) => Go(), true, true) ;
            go.MinW = 150;
            var fb = Ui.Frame(this, "도곽 속성 편집 · 엑셀", 842, 334, new[]
            {
                Ui.Fb("사용법", (s, e) => Ui.Info(
                    "도곽 속성 편집 [IJATTR]\n\n" +
                    "속성 블록(도곽)의 속성값을 엑셀로 내보내 한꺼번에 고친 뒤, 다시 도면에 반영합니다.\n\n" +
                    "1) [엑셀로 내보내기] 를 고르고 실행하면 엑셀 파일이 만들어집니다.\n" +
                    "2) 엑셀에서 값을 고쳐 저장합니다. (도면·핸들 열은 지우지 마세요.)\n" +
                    "3) [엑셀 내용을 도면에 반영] 을 고르고 실행하면 고친 값이 도곽 속성에 들어갑니다.", "도곽 속성 편집 사용법")),
                Ui.Fb("닫기", (s, e) => { Capture(); Close(); }),
                go
            });
            // go is the third footer entry, so fb[2] is its button. It must be set before LoadUi
            // calls UpdateUi.
            btnGo = fb[2];
        }

        private void LoadUi()
        {
            (S.Mode == 1 ? rbImp : rbExp).Checked = true;
            // Out-of-range saved targets are clamped; a stored 7 selects the last button and -1
            // selects the first.
            rbT[Math.Max(0, Math.Min(4, S.Target))].Checked = true;
            txtForm.Text = S.FormName;
            // A stored order outside 0 to 3 leaves every order button unchecked.
            for (int i = 0; i < 4; i++) rbOrder[i].Checked = i == S.Order;
            // The invariant culture always writes a dot decimal, and Capture parses it back with
            // 10 as the fallback.
            txtTol.Text = S.Tol.ToString("0.0", CultureInfo.InvariantCulture);
            list.Drawings.AddRange(state.LastList.Select(p => new DwgItem { Path = p }));
            // Only when no saved drawings were restored is the active drawing added, and this
            // waits until the dialog is visible.
            Shown += (s, e) =>
            {
                if (list.Drawings.Count == 0) list.AddActive();
                list.RefreshRows();
            };
            // Restored rows appear at once instead of only after Shown.
            list.RefreshRows();
            UpdateUi();
        }

        private void Capture()
        {
            S.Mode = rbImp.Checked ? 1 : 0;
            // FindIndex returns -1 when nothing is checked, and Math.Max turns that into target 0.
            S.Target = Math.Max(0, Array.FindIndex(rbT, r => r.Checked));
            S.FormName = txtForm.Text.Trim();
            S.Order = Parts.OrderOf(rbOrder);
            S.Tol = Util.ParseDouble(txtTol.Text, 10);
            // The list order is saved as shown, so the next run restores the same sequence.
            state.LastList = list.Drawings.Select(i => i.Path).ToList();
            state.Save();
        }

        private void UpdateUi()
        {
            btnGo.Text = rbImp.Checked ? "도면에 반영하기" : "엑셀로 내보내기";
        }

        private void PickForm()
        {
            string nm = null;
            // The dialog is hidden while the user picks in the drawing. nm stays null on cancel,
            // so the text box keeps its old value.
            Ui.WhileHidden<object>(this, () =>
            {
                var r = FramePicker.PickBlock("속성이 있는 도곽 블록을 선택하세요", null, true);
                if (r != null) nm = r.Name;
                return null;
            });
            if (nm != null) txtForm.Text = nm;
        }

        private void Go()
        {
            // Capturing first means the job uses what is on screen, and the settings are saved
            // even if the run stops early.
            Capture();
            if (list.Drawings.Count == 0) { Ui.Warn("대상 도면이 비어 있습니다.", "PELVOVAN PLOT"); return; }
            var job = new CalsJob { S = S };
            job.Files.AddRange(list.Drawings);
            // The cancel flag is captured by the lambdas below, which let the progress window set
            // it and the engine poll it.
            bool cancel = false;

            if (rbExp.Checked)
            {
                using (var pf = new ProgressForm("속성 내보내기"))
                {
                    pf.CancelClicked += () => cancel = true;
                    job.Cancelled = () => cancel;
                    job.Status = t => pf.SetText(t);
                    pf.Show(this);
                    // An exception is added to job.Errors rather than shown, so any rows gathered
                    // before it are still exported.
                    try { CalsEngine.CollectRows(job); }
                    catch (System.Exception ex) { job.Errors.Add(ex.Message); }
                    pf.Close();
                }
                list.RefreshRows();
                // At most ten errors are listed, as the import summary does.
                string errs = string.Concat(job.Errors.Take(10).Select(e => "\n · " + e));
                if (job.Rows.Count == 0)
                {
                    Ui.Warn("내보낼 속성 블록(도곽)을 찾지 못했습니다.\n찾아볼 공간과 도곽 블록 이름을 확인해 주세요." + errs, "PELVOVAN PLOT");
                    return;
                }
                // The save dialog starts in the folder of the last workbook, or in the user's
                // Documents folder when none is stored.
                string dir = !string.IsNullOrEmpty(S.LastXlsx) ? Path.GetDirectoryName(S.LastXlsx) : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                using (var sd = new SaveFileDialog
                {
                    Filter = "엑셀 파일 (*.xlsx)|*.xlsx",
                    FileName = "도곽속성_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx",
                    InitialDirectory = dir,
                    Title = "속성을 저장할 엑셀 파일"
                })
                {
                    if (sd.ShowDialog(this) != DialogResult.OK) return;
                    // S.LastXlsx changes only after Write succeeds. state.Save runs again because
                    // Capture saved before the new path existed.
                    try { Xlsx.Write(sd.FileName, "속성", CalsEngine.ToTable(job.Rows), null, 1); S.LastXlsx = sd.FileName; state.Save(); }
                    catch (System.Exception ex) { Ui.Warn("엑셀 파일을 저장하지 못했습니다: " + ex.Message, "PELVOVAN PLOT"); return; }
                    if (Ui.Ask("속성 " + job.Rows.Count + "행을 내보냈습니다.\n" + sd.FileName + errs + "\n\n지금 엑셀에서 열어 볼까요?", "PELVOVAN PLOT"))
                    {
                        // UseShellExecute opens the workbook with whatever program is registered
                        // for .xlsx.
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sd.FileName) { UseShellExecute = true }); }
                        catch (System.Exception ex) { Ui.Warn(ex.Message, "PELVOVAN PLOT"); }
                    }
                }
            }
            else
            {
                string xl;
                // The last workbook path is offered as the default file.
                using (var od = new OpenFileDialog { Filter = "엑셀 파일 (*.xlsx)|*.xlsx", Title = "반영할 엑셀 파일", FileName = S.LastXlsx ?? "" })
                {
                    if (od.ShowDialog(this) != DialogResult.OK) return;
                    xl = od.FileName;
                }
                // changed stays 0 if Import throws, and the summary still reports the errors.
                int changed = 0;
                using (var pf = new ProgressForm("속성 반영"))
                {
                    pf.CancelClicked += () => cancel = true;
                    job.Cancelled = () => cancel;
                    job.Status = t => pf.SetText(t);
                    pf.Show(this);
                    try { changed = CalsEngine.Import(job, xl); }
                    catch (System.Exception ex) { job.Errors.Add(ex.Message); Util.Log("CALS import: " + ex); }
                    pf.Close();
                }
                list.RefreshRows();
                var sb = new System.Text.StringBuilder("도면에 반영했습니다.\n바뀐 속성 값 : " + changed + "개");
                foreach (var e in job.Errors.Take(10)) sb.Append("\n · " + e);
                Ui.Info(sb.ToString(), "속성 반영");
            }
        }
    }
}
