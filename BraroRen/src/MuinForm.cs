/*
 * Collects the settings for inserting a list of drawings into the current drawing and then starts
 * the run. The constructor calls Build, then LoadUi, then UpdateUi, so the controls are filled
 * from the saved settings and the last drawing list before their enabled states are set. Capture
 * writes every control back into the shared settings, stores the list paths and saves the state.
 * It is called by the close button and by Go. Go passes the settings and the list items to
 * MuinEngine.Run, shows a progress window and reports how many drawings were inserted along with
 * the first errors.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace BraroRen
{
    // 다중 삽입 [IJINS] 대화상자.
    // 목록의 도면을 지금 도면의 모형 공간에 블록 또는 외부참조로 한꺼번에 넣는다.
    public class MuinForm : Form
    {
        /// <summary>
        /// S is state.S, so Capture writes the settings straight into what state.Save stores.
        /// </summary>
        MuinState state;
        MuinSettings S;
        DwgListView list;
        RadioButton rbBlock, rbXref, rbAsc, rbDesc;
        CheckBox chkExplode, chkUni, chkRenB, chkRenD;
        ComboBox cbBase, cbBPat, cbDPat;
        NumericUpDown numX;
        TextBox txtXGap, txtYGap, txtSX, txtSY, txtSZ, txtExcl;
        Section gRen;

        public MuinForm(MuinState st)
        {
            state = st;
            S = st.S;
            Text = "PELVOVAN PLOT - 다중 삽입";
            Font = Ui.F;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Dpi scaling against a 96 dpi base lets the fixed pixel positions used in Build grow
            // on high-DPI screens.
            AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
            // Build must come first because LoadUi and UpdateUi assign to the control fields that
            // Build creates, and those fields are null until then.
            Build();
            LoadUi();
            UpdateUi();
        }

        void Build()
        {
            // One handler is shared by every control that changes which other controls are
            // enabled, so each change reruns UpdateUi as a whole.
            EventHandler upd = delegate { UpdateUi(); };

            // 왼쪽: 삽입 방식, 배치, 축척, 이름 바꾸기
            Section k = Ui.Grp(this, "삽입 방식", 12, 8, 330, 96);
            rbBlock = Ui.Toggle(k, MuinEngine.KindItems[0], 10, 28, 140, 28, true);
            rbXref = Ui.Toggle(k, MuinEngine.KindItems[1], 158, 28, 162, 28, false);
            // Only rbBlock gets the handler, because UpdateUi reads only rbBlock.Checked, and
            // CheckedChanged fires when the box is cleared as well as when it is set.
            rbBlock.CheckedChanged += upd;
            chkExplode = Ui.Chk(k, "넣은 블록 분해", 10, 66, 0, true, null);

            Section b = Ui.Grp(this, "배치", 12, 112, 330, 132);
            cbBase = Ui.Cmb(b, 10, 28, 310, MuinEngine.BaseItems, 1, true);
            // UpdateUi enables the count and the gaps for every base choice except index 0.
            cbBase.SelectedIndexChanged += upd;
            Label lx = Ui.Lbl(b, "가로 개수 :", 10, 66);
            numX = Ui.Num(b, Ui.After(lx, 8), 62, 64, 3, 0, 9999, 0);
            Ui.Lbl(b, "0 = 한 줄로 모두", Ui.After(numX, 8), 66, 0, 17, true);
            Label lg = Ui.Lbl(b, "X 간격 :", 10, 100);
            txtXGap = Ui.Txt(b, Ui.After(lg, 8), 96, 80, "0");
            Label lgy = Ui.Lbl(b, "Y 간격 :", Ui.After(txtXGap, 16), 100);
            txtYGap = Ui.Txt(b, Ui.After(lgy, 8), 96, 80, "0");

            Section sc = Ui.Grp(this, "축척", 12, 252, 330, 96);
            chkUni = Ui.Chk(sc, "X·Y·Z 같은 축척 (X 값)", 10, 28, 0, true, upd);
            Label l1 = Ui.Lbl(sc, "X :", 10, 64);
            txtSX = Ui.Txt(sc, Ui.After(l1, 6), 60, 66, "1");
            Label l2 = Ui.Lbl(sc, "Y :", Ui.After(txtSX, 16), 64);
            txtSY = Ui.Txt(sc, Ui.After(l2, 6), 60, 66, "1");
            Label l3 = Ui.Lbl(sc, "Z :", Ui.After(txtSY, 16), 64);
            txtSZ = Ui.Txt(sc, Ui.After(l3, 6), 60, 66, "1");

            gRen = Ui.Grp(this, "이름 바꾸기 (블록으로 삽입할 때)", 12, 356, 330, 150);
            chkRenB = Ui.Chk(gRen, "블록 이름", 10, 30, 0, false, upd);
            cbBPat = Ui.Cmb(gRen, 150, 28, 170, MuinEngine.PatternItems, 0, true);
            chkRenD = Ui.Chk(gRen, "치수 스타일 이름", 10, 62, 0, false, upd);
            cbDPat = Ui.Cmb(gRen, 150, 60, 170, MuinEngine.PatternItems, 0, true);
            Ui.Lbl(gRen, "바꾸지 않을 블록 (쉼표로 구분) :", 10, 94);
            txtExcl = Ui.Txt(gRen, 10, 116, 310, "");

            // 오른쪽: 삽입할 도면 (CalsForm 과 같은 단추 줄)
            Section liSec = Ui.Grp(this, "삽입할 도면", 354, 8, 476, 498);
            string[] add = { "도면 추가", "폴더 추가", "지금 보는 도면", "열린 도면 전부" };
            string[] addKind = { DwgListView.AddFiles, DwgListView.AddFolder, DwgListView.AddActiveKey, DwgListView.AddOpen };
            for (int i = 0; i < 4; i++)
            {
                // A per-iteration copy, so each button keeps its own kind.
                string key = addKind[i];
                Ui.Btn(liSec, add[i], 10 + i * 114, 28, 108, 26, (s, e) => list.AddByKind(key));
            }
            Ui.Btn(liSec, "선택 도면 열기", 10, 58, 104, 26, (s, e) => list.OpenSelected());
            Ui.Btn(liSec, "빼기", 120, 58, 50, 26, (s, e) => list.RemoveSelected());
            Ui.Btn(liSec, "비우기", 176, 58, 56, 26, (s, e) => list.ClearDrawings());
            // MoveSelected takes one code per button, matching the labels: 1 and 2 move one step
            // forward or back, and 0 and 3 move to the front or the end.
            Ui.Btn(liSec, "앞으로", 246, 58, 50, 26, (s, e) => list.MoveSelected(1));
            Ui.Btn(liSec, "뒤로", 302, 58, 50, 26, (s, e) => list.MoveSelected(2));
            Ui.Btn(liSec, "맨 앞", 358, 58, 50, 26, (s, e) => list.MoveSelected(0));
            Ui.Btn(liSec, "맨 뒤", 414, 58, 50, 26, (s, e) => list.MoveSelected(3));
            Ui.Lbl(liSec, "정렬 :", 10, 94);
            // Each radio sorts only when it becomes checked. CheckedChanged also fires on the
            // radio being cleared, so without this check every switch would sort twice, in
            // opposite orders.
            rbAsc = Ui.Rad(liSec, "▲ 이름순", 60, 92, 0, false, (s, e) => { if (rbAsc.Checked) list.SortByName(true); });
            rbDesc = Ui.Rad(liSec, "▼ 이름 역순", 160, 92, 0, false, (s, e) => { if (rbDesc.Checked) list.SortByName(false); });
            Ui.Lbl(liSec, "목록 순서대로 놓입니다.", 290, 94, 0, 17, true);
            // The list is created after the buttons above, but their lambdas read the list field
            // only when clicked, so the field is set by then.
            list = new DwgListView("결과", ListMenuKind.Simple) { Left = 10, Top = 122, Width = 456, Height = 364 };
            liSec.Controls.Add(list);

            Ui.Frame(this, "다중 삽입", 842, 514, new[]
            {
                Ui.Fb("사용법", (s, e) => Help()),
                Ui.Fb("닫기", (s, e) => { Capture(); Close(); }),
                Ui.Fb("도면 삽입", (s, e) => Go(), true, true)
            });
        }

        /// <summary>
        /// Formats with the invariant culture so the boxes show a period as the decimal point under
        /// any system locale, for example 2.5 as "2.5" and not "2,5".
        /// </summary>
        static string D(double v) { return v.ToString(CultureInfo.InvariantCulture); }

        void LoadUi()
        {
            (S.Kind == 1 ? rbXref : rbBlock).Checked = true;
            chkExplode.Checked = S.Explode;
            // Clamped to the combo's items, since an out-of-range SelectedIndex throws.
            cbBase.SelectedIndex = Math.Max(0, Math.Min(MuinEngine.BaseItems.Length - 1, S.Base));
            // NumericUpDown throws when Value lies outside its limits, so the saved count is held
            // to 0..9999. For example, 12000 loads as 9999 and -3 loads as 0.
            numX.Value = Math.Max(0, Math.Min(9999, S.XCount));
            txtXGap.Text = D(S.XGap);
            txtYGap.Text = D(S.YGap);
            chkUni.Checked = S.Uniform;
            txtSX.Text = D(S.SX); txtSY.Text = D(S.SY); txtSZ.Text = D(S.SZ);
            chkRenB.Checked = S.RenameBlocks;
            cbBPat.SelectedIndex = Math.Max(0, Math.Min(MuinEngine.PatternItems.Length - 1, S.BlockPattern));
            chkRenD.Checked = S.RenameDims;
            cbDPat.SelectedIndex = Math.Max(0, Math.Min(MuinEngine.PatternItems.Length - 1, S.DimPattern));
            txtExcl.Text = S.BlockExclude;
            // The drawings to insert are other files, so the last list comes back rather than the
            // active drawing.
            list.AddPaths(state.LastList);
        }

        void Capture()
        {
            // Uses the same encoding that LoadUi reads: 1 for external reference, 0 for block.
            S.Kind = rbXref.Checked ? 1 : 0;
            S.Explode = chkExplode.Checked;
            S.Base = cbBase.SelectedIndex;
            S.XCount = (int)numX.Value;
            // The second arguments, 0 for the gaps and 1 for the scales, match the values Build
            // first puts in these boxes.
            S.XGap = Util.ParseDouble(txtXGap.Text, 0);
            S.YGap = Util.ParseDouble(txtYGap.Text, 0);
            S.Uniform = chkUni.Checked;
            S.SX = Util.ParseDouble(txtSX.Text, 1);
            S.SY = Util.ParseDouble(txtSY.Text, 1);
            S.SZ = Util.ParseDouble(txtSZ.Text, 1);
            S.RenameBlocks = chkRenB.Checked;
            S.BlockPattern = cbBPat.SelectedIndex;
            S.RenameDims = chkRenD.Checked;
            S.DimPattern = cbDPat.SelectedIndex;
            S.BlockExclude = txtExcl.Text.Trim();
            // Only the paths are kept, and the next LoadUi rebuilds the rows from them with
            // AddPaths.
            state.LastList = list.Drawings.Select(i => i.Path).ToList();
            state.Save();
        }

        void UpdateUi()
        {
            // Explode and renaming apply only to block inserts; the count and gaps only to the two
            // laid-out placements; Y and Z only when the scale is not uniform.
            bool blk = rbBlock.Checked;
            chkExplode.Enabled = blk;
            // A disabled section disables its children while keeping their own Enabled values, so
            // the rename boxes return to their earlier states when block is chosen again.
            gRen.Enabled = blk;
            // The exclusion list is tied to the block rename box, since it only matters when block
            // names change.
            cbBPat.Enabled = txtExcl.Enabled = chkRenB.Checked;
            cbDPat.Enabled = chkRenD.Checked;
            numX.Enabled = txtXGap.Enabled = txtYGap.Enabled = cbBase.SelectedIndex != 0;
            txtSY.Enabled = txtSZ.Enabled = !chkUni.Checked;
        }

        void Help()
        {
            Ui.Info(
                "다중 삽입 [IJINS]\n\n" +
                "목록의 도면(DWG, DXF)을 지금 도면의 모형 공간에 한꺼번에 넣습니다.\n\n" +
                "1) 도면을 추가합니다. 목록 순서대로 놓입니다.\n" +
                "2) 블록으로 넣을지 외부참조로 붙일지 고릅니다. 블록은 넣은 뒤 분해할 수 있습니다.\n" +
                "3) 배치: 원래 좌표 그대로, 고정 간격(삽입점 사이 X·Y 간격), 또는 도면 범위 사이에 X·Y 간격을 두고 놓습니다. " +
                "가로 개수만큼 놓이면 아래 줄로 내려갑니다.\n" +
                "4) 블록으로 넣을 때 원본의 블록·치수 스타일 이름을 순번이나 파일명을 붙여 바꾸면 지금 도면의 같은 이름과 " +
                "겹치지 않습니다. 바꾸지 않을 블록은 쉼표로 나누어 적습니다.\n" +
                "5) [도면 삽입] 을 누르면 각 도면의 결과가 목록에 나옵니다.",
                "다중 삽입 사용법");
        }

        void Go()
        {
            // Settings are saved before any check, so they persist even when nothing runs.
            Capture();
            if (list.Drawings.Count == 0) { Ui.Warn("삽입할 도면이 비어 있습니다.", "PELVOVAN PLOT"); return; }
            MuinJob job = new MuinJob { S = S };
            // The job holds the same DwgItem objects as the list. Clearing Col2 here and calling
            // RefreshRows afterwards therefore shows each file's result in the list rows.
            job.Files.AddRange(list.Drawings);
            // Results of an earlier run are cleared, so a cancelled run shows which files it reached.
            foreach (DwgItem it in job.Files) it.Col2 = "";
            // This local flag is captured by two lambdas: the cancel button sets it and
            // job.Cancelled reads it.
            bool cancel = false;
            using (ProgressForm pf = new ProgressForm("다중 삽입"))
            {
                pf.CancelClicked += () => cancel = true;
                job.Cancelled = () => cancel;
                job.Status = t => pf.SetText(t);
                // The window is shown modeless with this form as its owner, so Run continues
                // within this same call while the window stays up.
                pf.Show(this);
                try { MuinEngine.Run(job); }
                catch (Exception ex) { job.Errors.Add(ex.Message); Util.Log("MUIN run: " + ex); }
                pf.Close();
            }
            // Redraws the rows so the Col2 values set during the run become visible.
            list.RefreshRows();
            // The summary gives inserted drawings against listed drawings, for example 3 of 5 when
            // five were listed and the job counted three.
            System.Text.StringBuilder sb = new System.Text.StringBuilder("다중 삽입을 마쳤습니다.\n넣은 도면 : " + job.Inserted + "개 / " + job.Files.Count + "개");
            // At most ten errors, so the message box stays readable.
            foreach (string e in job.Errors.Take(10)) sb.Append("\n · " + e);
            Ui.Info(sb.ToString(), "다중 삽입");
        }
    }
}
