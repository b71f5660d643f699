/*
 * Runs the frame-list dialog: it holds the target drawings, the table columns, the table look and
 * the output choice. Build creates the controls, LoadUi copies the saved settings into them, and
 * Capture writes them back and saves both the state and the frame registry. The column editor
 * changes S.Cols directly, and the filling flag stops control events from writing back while the
 * controls are being filled. Execute collects one row per frame with DtcEngine.Collect, either
 * from every listed drawing or from frames picked in the active drawing. It then draws the table
 * at a picked point or sends it to Excel, and reports the count and up to ten errors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BraroRen
{
    // 도곽 목록표 [IJLIST] 대화상자.
    // 지정한 도곽마다 번호·제목·기타 값을 읽어 한 줄씩 모으고, 도면 안에 표로 그리거나 엑셀로 쓴다.
    public class DtcForm : Form
    {
        /// <summary>
        /// S is state.S. The column list is edited in place, so S.Cols always holds what the list
        /// shows.
        /// </summary>
        DtcState state;
        DtcSettings S;
        DtcRegistry reg;

        DwgListView list;
        Label lblCount;
        TextBox txtSel;
        ListView lvCols;
        TextBox txtTitle, txtHead, txtTail;
        NumericUpDown numWidth, numMul, numLimit;
        ComboBox cbAdd;
        readonly RadioButton[] rbOrder = new RadioButton[4];
        ComboBox cbBasis, cbSpace, cbLineLayer, cbLineColor, cbTextLayer, cbTextColor, cbFont, cbXlsName;
        TextBox txtTol, txtH, txtRowK;
        CheckBox chkLimit, chkXlsLines;
        RadioButton rbDwg, rbXls;
        /// <summary>True while the column list or its edit boxes are being filled, so their events don't write back.</summary>
        bool filling;

        /// <summary>
        /// The order matters: LoadUi needs the controls that Build creates, and UpdateUi sets the
        /// enabled states from the values LoadUi has just loaded.
        /// </summary>
        public DtcForm(DtcState st, DtcRegistry rg)
        {
            state = st;
            S = st.S;
            reg = rg;
            Text = "PELVOVAN PLOT - 도곽 목록표";
            Font = Ui.F;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;

            Build();
            LoadUi();
            UpdateUi();
        }

        void Build()
        {
            // The right column starts at L + SW + 12 = 424, and RX + RW + 12 = 828 matches the
            // dialog width passed to Ui.Frame.
            int L = 12, SW = 400, RX = 424, RW = 392;

            // 왼쪽: 목록표 열과 표 모양
            Section s1 = Ui.Grp(this, "목록표 열", L, 8, SW, 304);
            lvCols = new ListView { Left = 10, Top = 26, Width = 380, Height = 136, View = View.Details, CheckBoxes = true,
                FullRowSelect = true, GridLines = false, HideSelection = false, MultiSelect = false, Font = Ui.F };
            lvCols.Columns.Add("값", 82);
            lvCols.Columns.Add("머리글", 110);
            lvCols.Columns.Add("너비", 44);
            lvCols.Columns.Add("앞 글", 60);
            lvCols.Columns.Add("뒤 글", 60);
            // The check box writes On into the matching S.Cols entry by index. The filling guard
            // skips the writes that Items.Add would cause during FillCols, and the bounds check
            // guards against a row with no entry.
            lvCols.ItemChecked += (s, e) => { if (!filling && e.Item.Index < S.Cols.Count) S.Cols[e.Item.Index].On = e.Item.Checked; };
            lvCols.SelectedIndexChanged += delegate { LoadCol(); };
            s1.Controls.Add(lvCols);
            Label l1 = Ui.Lbl(s1, "머리글 :", 10, 174, 0, 17, false);
            txtTitle = Ui.Txt(s1, Ui.After(l1, 6), 170, 150, "", false);
            Label l2 = Ui.Lbl(s1, "너비(글자 높이의 배) :", Ui.After(txtTitle, 12), 174, 0, 17, false);
            numWidth = Ui.Num(s1, Ui.After(l2, 6), 170, 50, 15, 1, 999, 0);
            Label l3 = Ui.Lbl(s1, "앞 글 :", 10, 206, 0, 17, false);
            txtHead = Ui.Txt(s1, Ui.After(l3, 6), 202, 100, "", false);
            Label l4 = Ui.Lbl(s1, "뒤 글 :", Ui.After(txtHead, 16), 206, 0, 17, false);
            txtTail = Ui.Txt(s1, Ui.After(l4, 6), 202, 100, "", false);
            // Each of the four edit controls writes straight back into the selected column through
            // SaveCol.
            txtTitle.TextChanged += delegate { SaveCol(); };
            numWidth.ValueChanged += delegate { SaveCol(); };
            txtHead.TextChanged += delegate { SaveCol(); };
            txtTail.TextChanged += delegate { SaveCol(); };
            cbAdd = Ui.Cmb(s1, 10, 238, 110, DtcEngine.AddItems, 0, true);
            Ui.Btn(s1, "열 추가", 126, 236, 66, 26, delegate { AddCol(); });
            Ui.Btn(s1, "열 빼기", 196, 236, 66, 26, delegate { RemoveCol(); });
            Ui.Btn(s1, "▲", 282, 236, 50, 26, delegate { MoveCol(-1); });
            Ui.Btn(s1, "▼", 336, 236, 50, 26, delegate { MoveCol(1); });
            Label l5 = Ui.Lbl(s1, "블록 축척 배율 :", 10, 276, 0, 17, false);
            numMul = Ui.Num(s1, Ui.After(l5, 6), 272, 70, 1, 1, 100000, 0);
            // The hint label gives the scale as 1/(block scale × multiplier); for example, a block
            // scale of 2 with a multiplier of 50 reads as 1/100.
            Ui.Lbl(s1, "축척 = 1/(블록 축척 × 배율)", Ui.After(numMul, 10), 276, 0, 17, true);

            Section s2 = Ui.Grp(this, "표 모양", L, 320, SW, 200);
            Ui.Lbl(s2, "선 도면층 :", 10, 30, 86, 17, false);
            cbLineLayer = Ui.Cmb(s2, 98, 26, 136, null, 0, true);
            Parts.IconPick(s2, 238, 25, delegate { PickLayer(cbLineLayer); });
            Ui.Lbl(s2, "색 :", 274, 30, 0, 17, false);
            cbLineColor = Ui.Cmb(s2, 302, 26, 88, null, 0, true);
            Ui.Lbl(s2, "글자 도면층 :", 10, 62, 86, 17, false);
            cbTextLayer = Ui.Cmb(s2, 98, 58, 136, null, 0, true);
            Parts.IconPick(s2, 238, 57, delegate { PickLayer(cbTextLayer); });
            Ui.Lbl(s2, "색 :", 274, 62, 0, 17, false);
            cbTextColor = Ui.Cmb(s2, 302, 58, 88, null, 0, true);
            Ui.Lbl(s2, "문자 스타일 :", 10, 94, 86, 17, false);
            cbFont = Ui.Cmb(s2, 98, 90, 136, null, 0, true);
            // A null name means nothing was picked. A picked style is added to the list first so
            // that SelectedItem can accept it.
            Parts.IconPick(s2, 238, 89, delegate {
                string n = Parts.PickStyleName(this);
                if (n != null) {
                    if (!cbFont.Items.Contains(n)) cbFont.Items.Add(n);
                    cbFont.SelectedItem = n;
                }
            });
            Ui.Lbl(s2, "글자 높이 :", 10, 126, 86, 17, false);
            // 2.5 and 3 are only initial text. LoadUi replaces both with the saved values.
            txtH = Ui.Txt(s2, 98, 122, 60, "2.5", false);
            Label l6 = Ui.Lbl(s2, "줄 높이(글자 높이의 배) :", 176, 126, 0, 17, false);
            txtRowK = Ui.Txt(s2, Ui.After(l6, 6), 122, 50, "3", false);
            // Ticking the box enables or disables the row-count field through UpdateUi.
            chkLimit = Ui.Chk(s2, "한 쪽에 넣을 줄 수 :", 10, 158, 0, false, delegate { UpdateUi(); });
            numLimit = Ui.Num(s2, Ui.After(chkLimit, 6), 156, 60, 20, 1, 9999, 0);
            Ui.Lbl(s2, "줄 (넘치면 오른쪽에 다음 쪽)", Ui.After(numLimit, 6), 160, 0, 17, true);

            // 오른쪽: 대상 도면, 도곽 순서, 작성 방식
            Section r1 = Ui.Grp(this, "대상 도면", RX, 8, RW, 240);
            Ui.Lbl(r1, "도면 파일이나 폴더를 끌어다 놓거나, 우클릭 메뉴로 추가합니다.", 10, 26, 0, 17, true);
            list = new DwgListView("도곽 수", ListMenuKind.Simple);
            list.Left = 10; list.Top = 50; list.Width = 372; list.Height = 126;
            r1.Controls.Add(list);
            // The count label follows list changes. The path box shows the first selected drawing,
            // or is blank when nothing is selected.
            list.ListChanged += delegate { lblCount.Text = list.CountText; };
            list.SelectedIndexChanged += delegate { txtSel.Text = list.SelectedDrawings.FirstOrDefault()?.Path ?? ""; };
            lblCount = Ui.Lbl(r1, "", 10, 184, 372, 17, true);
            Label l7 = Ui.Lbl(r1, "경로 :", 10, 210, 0, 17, false);
            txtSel = Ui.Txt(r1, Ui.After(l7, 6), 206, RW - Ui.After(l7, 6) - 12, "", true);

            Section r2 = Ui.Grp(this, "도곽 순서와 공간", RX, 256, RW, 128);
            Label l8 = Ui.Lbl(r2, "방향 :", 10, 32, 0, 17, false);
            Parts.OrderRadios(r2, Ui.After(l8, 8), 30, rbOrder, 0, 10);
            Label l9 = Ui.Lbl(r2, "기준점 :", 10, 64, 0, 17, false);
            cbBasis = Ui.Cmb(r2, Ui.After(l9, 8), 60, 150, Parts.BasisItems, 0, true);
            Label l10 = Ui.Lbl(r2, "허용 오차 :", Ui.After(cbBasis, 14), 64, 0, 17, false);
            txtTol = Ui.Txt(r2, Ui.After(l10, 8), 60, 60, "10", false);
            Label l11 = Ui.Lbl(r2, "공간 :", 10, 96, 0, 17, false);
            cbSpace = Ui.Cmb(r2, Ui.After(l11, 8), 92, 200, DtcEngine.SpaceItems, 0, true);

            Section r3 = Ui.Grp(this, "작성 방식", RX, 392, RW, 128);
            // Both radio buttons sit in r3, so choosing one clears the other and rbDwg's event
            // fires for either choice, which keeps UpdateUi current.
            rbDwg = Ui.Toggle(r3, "도면 안에 표 그리기", 10, 26, 182, 28, true);
            rbXls = Ui.Toggle(r3, "엑셀로 작성", 200, 26, 182, 28, false);
            rbDwg.CheckedChanged += delegate { UpdateUi(); };
            Label l12 = Ui.Lbl(r3, "엑셀 맨 앞 열 :", 10, 68, 0, 17, false);
            // The selected index, 0 to 2, is saved as S.XlsName.
            cbXlsName = Ui.Cmb(r3, Ui.After(l12, 8), 64, 150, new[] { "넣지 않음", "도면 파일 이름", "도면 파일 경로" }, 0, true);
            chkXlsLines = Ui.Chk(r3, "실행 중인 엑셀에 쓸 때 테두리 긋기", 10, 98, 0, true, null);

            // 닫기 runs Capture before Close, so the settings are saved when the dialog is closed
            // with this button.
            Ui.Frame(this, "도곽 목록표", 828, 528,
                Ui.Fb("도곽 지정…", delegate { OpenReg(); }, false, false),
                Ui.Fb("사용법", delegate { Help(); }, false, true),
                Ui.Fb("닫기", delegate { Capture(); Close(); }, false, true),
                Ui.Fb("선택 도곽만 작성", delegate { Execute(true); }, false, true),
                Ui.Fb("모든 도곽 작성", delegate { Execute(false); }, true, true));
        }

        void LoadUi()
        {
            list.Drawings.Clear();
            // Only the saved paths are restored. Each item starts with just its Path set.
            list.Drawings.AddRange(state.LastList.Select(p => new DwgItem { Path = p }));
            FillCols(0);
            // The value is clamped to the control's 1 to 100000 range, because setting a
            // NumericUpDown outside its limits throws.
            numMul.Value = Math.Max(1, Math.Min(100000, S.Multiplier));
            Parts.FillLayers(cbLineLayer, S.LineLayer);
            Parts.FillColors(cbLineColor, S.LineColor);
            Parts.FillLayers(cbTextLayer, S.TextLayer);
            Parts.FillColors(cbTextColor, S.TextColor);
            Parts.FillStyles(cbFont, S.Font);
            txtH.Text = Util.Fmt(S.TextH, 4);
            txtRowK.Text = Util.Fmt(S.RowK, 4);
            chkLimit.Checked = S.LimitRows;
            // The same clamp applies here, to 1 to 9999.
            numLimit.Value = Math.Max(1, Math.Min(9999, S.Limit));
            for (int i = 0; i < 4; i++) rbOrder[i].Checked = (i == S.Order);
            // The indices are clamped as well, since an out-of-range SelectedIndex also throws.
            cbBasis.SelectedIndex = Math.Max(0, Math.Min(4, S.Basis));
            txtTol.Text = Util.Fmt(S.Tol, 4);
            cbSpace.SelectedIndex = Math.Max(0, Math.Min(3, S.Space));
            (S.ToExcel ? rbXls : rbDwg).Checked = true;
            cbXlsName.SelectedIndex = Math.Max(0, Math.Min(2, S.XlsName));
            chkXlsLines.Checked = S.XlsLines;

            // As in the other dialogs, the active drawing is listed when the dialog appears with an
            // empty list.
            Shown += delegate {
                // The active drawing is only added once the dialog is shown. The immediate
                // RefreshRows below fills the rows for the paths already restored.
                if (list.Drawings.Count == 0) list.AddActive();
                list.RefreshRows();
            };
            list.RefreshRows();
        }

        void Capture()
        {
            S.Multiplier = (int)numMul.Value;
            // When nothing is selected, the fallback values match the defaults.
            S.LineLayer = cbLineLayer.SelectedItem as string ?? "0";
            S.LineColor = cbLineColor.SelectedItem as string ?? "ByLayer";
            S.TextLayer = cbTextLayer.SelectedItem as string ?? "0";
            S.TextColor = cbTextColor.SelectedItem as string ?? "ByLayer";
            S.Font = cbFont.SelectedItem as string ?? "Standard";
            // The fallbacks match the settings' defaults.
            S.TextH = Util.ParseDouble(txtH.Text, 2.5);
            S.RowK = Util.ParseDouble(txtRowK.Text, 3);
            S.LimitRows = chkLimit.Checked;
            S.Limit = (int)numLimit.Value;
            S.Order = Parts.OrderOf(rbOrder);
            S.Basis = cbBasis.SelectedIndex;
            S.Tol = Util.ParseDouble(txtTol.Text, 10);
            S.Space = cbSpace.SelectedIndex;
            S.ToExcel = rbXls.Checked;
            S.XlsName = cbXlsName.SelectedIndex;
            S.XlsLines = chkXlsLines.Checked;
            // Every Capture saves the drawing list, the state and the registry, whichever button
            // called it.
            state.LastList = list.Drawings.Select(x => x.Path).ToList();
            state.Save();
            reg.Save();
        }

        void UpdateUi()
        {
            numLimit.Enabled = chkLimit.Checked;
            // The Excel first-column choice and the border option can only be changed while Excel
            // output is chosen.
            cbXlsName.Enabled = chkXlsLines.Enabled = rbXls.Checked;
        }

        // ------------------------------------------------------ 목록표 열

        /// <summary>열 목록을 S.Cols 대로 다시 채우고 sel 번째 줄을 고른다.</summary>
        void FillCols(int sel)
        {
            // While filling is set, the check events that adding items can raise don't write into
            // S.Cols.
            filling = true;
            lvCols.BeginUpdate();
            lvCols.Items.Clear();
            foreach (DtcCol c in S.Cols)
            {
                ListViewItem it = new ListViewItem(c.Key) { Checked = c.On };
                it.SubItems.Add(c.Title);
                it.SubItems.Add(c.Width.ToString());
                it.SubItems.Add(c.Head);
                it.SubItems.Add(c.Tail);
                lvCols.Items.Add(it);
            }
            lvCols.EndUpdate();
            filling = false;
            // A negative or out-of-range sel leaves nothing selected. After the last column is
            // removed, for example, sel is Math.Min(0, -1) = -1.
            if (sel >= 0 && sel < lvCols.Items.Count) { lvCols.Items[sel].Selected = true; lvCols.Items[sel].EnsureVisible(); }
            // Calling LoadCol directly also covers the case where nothing is selected, which
            // clears and disables the edit boxes.
            LoadCol();
        }

        DtcCol SelCol()
        {
            // MultiSelect is off, so the first selected index is the only one.
            int i = lvCols.SelectedIndices.Count > 0 ? lvCols.SelectedIndices[0] : -1;
            return i >= 0 && i < S.Cols.Count ? S.Cols[i] : null;
        }

        void LoadCol()
        {
            DtcCol c = SelCol();
            filling = true;
            txtTitle.Text = c?.Title ?? "";
            // With no column selected the width box shows 15. A stored width is clamped to 1 to
            // 999 to stay inside the control's limits.
            numWidth.Value = c == null ? 15 : Math.Max(1, Math.Min(999, c.Width));
            txtHead.Text = c?.Head ?? "";
            txtTail.Text = c?.Tail ?? "";
            txtTitle.Enabled = numWidth.Enabled = txtHead.Enabled = txtTail.Enabled = c != null;
            filling = false;
        }

        void SaveCol()
        {
            DtcCol c = SelCol();
            // While LoadCol fills the boxes, SelCol already returns the newly selected column.
            // Without the guard, setting the title would copy the previous column's head and tail
            // into the new column.
            if (filling || c == null) return;
            c.Title = txtTitle.Text;
            c.Width = (int)numWidth.Value;
            c.Head = txtHead.Text;
            c.Tail = txtTail.Text;
            // Updating the visible row in place keeps the selection and focus, which a full
            // FillCols would reset.
            ListViewItem it = lvCols.SelectedItems[0];
            it.SubItems[1].Text = c.Title;
            it.SubItems[2].Text = c.Width.ToString();
            it.SubItems[3].Text = c.Head;
            it.SubItems[4].Text = c.Tail;
        }

        void AddCol()
        {
            string key = cbAdd.SelectedItem as string;
            if (key == null) return;
            // The key doubles as the first title. The same key can be added more than once.
            S.Cols.Add(new DtcCol { Key = key, Title = key, On = true, Width = 15 });
            FillCols(S.Cols.Count - 1);
        }

        void RemoveCol()
        {
            int i = lvCols.SelectedIndices.Count > 0 ? lvCols.SelectedIndices[0] : -1;
            if (i < 0) return;
            S.Cols.RemoveAt(i);
            // The selection moves to the row that takes the removed row's place, or to the new
            // last row when the last row was removed.
            FillCols(Math.Min(i, S.Cols.Count - 1));
        }

        void MoveCol(int d)
        {
            int i = lvCols.SelectedIndices.Count > 0 ? lvCols.SelectedIndices[0] : -1;
            // Moving the top row up or the bottom row down does nothing.
            if (i < 0 || i + d < 0 || i + d >= S.Cols.Count) return;
            DtcCol c = S.Cols[i];
            S.Cols.RemoveAt(i);
            // With [A,B,C,D], i=2 and d=1, removing C gives [A,B,D], and inserting C at 3 gives
            // [A,B,D,C].
            S.Cols.Insert(i + d, c);
            FillCols(i + d);
        }

        void PickLayer(ComboBox cb)
        {
            string n = Parts.PickLayerName(this);
            if (n == null) return;
            if (!cb.Items.Contains(n)) cb.Items.Add(n);
            cb.SelectedItem = n;
        }

        // ------------------------------------------------------ 도곽 지정, 사용법

        void OpenReg()
        {
            // The current values are saved before the registry dialog opens, and the registry is
            // saved again after it closes.
            Capture();
            using (DtcRegForm f = new DtcRegForm(reg, this)) Ui.Show(f);
            reg.Save();
        }

        void Help()
        {
            Ui.Info(
                "도곽 목록표 [IJLIST]\n\n" +
                "도면들 안의 도곽마다 번호·제목·기타 값을 읽어 도면 목록표를 만듭니다.\n\n" +
                "1) [도곽 지정…] 에서 도곽을 고르고 범위의 두 모서리를 클릭한 뒤, 번호·제목·기타 값을 " +
                "문자 위치(여러 곳이면 차례로 찍고 Enter), 도곽 속성값, 속성 블록값 가운데 하나로 지정합니다.\n" +
                "2) 목록표 열(켜기/끄기, 머리글, 너비, 앞뒤 글, 블록 축척·파일명·도곽 순번·공간 이름 열 추가)과 표 모양을 정합니다.\n" +
                "3) [모든 도곽 작성] 을 누릅니다. 도면 안에 그릴 때는 표의 왼쪽 위 점을 클릭합니다. " +
                "일부 도곽만 하려면 [선택 도곽만 작성] 을 누르고 도곽을 선택합니다.\n\n" +
                "엑셀로 작성할 때 실행 중인 엑셀이 없으면 문서 폴더에 엑셀 파일(.xlsx)로 저장합니다.",
                "도곽 목록표 사용법");
        }

        // ------------------------------------------------------ 실행

        void Execute(bool onlySelected)
        {
            // Settings are saved first, so they are kept even when a check below stops the run.
            Capture();
            // Both checks come after Capture, so the settings are already saved when a warning
            // stops the run.
            if (reg.Frames.Count == 0) {
                Ui.Warn("지정된 도곽이 없습니다. 먼저 [도곽 지정…] 으로 도곽을 지정해 주세요.", "PELVOVAN PLOT");
                return;
            }
            if (!S.Cols.Any(c => c.On)) {
                Ui.Warn("목록표에 넣을 열을 하나 이상 켜 주세요.", "PELVOVAN PLOT");
                return;
            }

            DtcJob job = new DtcJob { S = S, Reg = reg };
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (onlySelected) {
                HashSet<string> handles = new HashSet<string>();
                // The dialog is hidden while the user selects. The filter lets only block
                // references (INSERT) be selected.
                Ui.WhileHidden<object>(this, () => {
                    var r = doc.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n목록표에 넣을 도곽을 선택하세요: " },
                        new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") }));
                    if (r.Status == PromptStatus.OK)
                        foreach (ObjectId id in r.Value.GetObjectIds())
                            handles.Add(id.Handle.ToString());
                    return null;
                });
                // A cancelled or empty selection ends the run without a message.
                if (handles.Count == 0) return;
                job.OnlyHandles = handles;
                // The handles belong to the active drawing, so only it is read.
                DwgItem one = list.Drawings.FirstOrDefault(i => DwgSession.SamePath(i.Path, doc.Name));
                // When the active drawing isn't in the list, a temporary item is made for this run
                // only and is not added to the list.
                if (one == null) { one = new DwgItem(); one.Path = doc.Name; }
                job.Files.Add(one);
            }
            else {
                job.Files.AddRange(list.Drawings);
            }
            if (job.Files.Count == 0) {
                Ui.Warn("대상 도면이 비어 있습니다.", "PELVOVAN PLOT");
                return;
            }

            // The job's Cancelled delegate reads the flag that the progress form's cancel button
            // sets.
            bool cancel = false;
            using (ProgressForm pf = new ProgressForm("도곽 목록표")) {
                pf.CancelClicked += delegate { cancel = true; };
                job.Cancelled = () => cancel;
                job.Status = t => pf.SetText(t);
                pf.Show(this);
                // An exception from Collect is recorded as an error instead of being thrown, so
                // the progress form still closes.
                try { DtcEngine.Collect(job); }
                catch (Exception ex) { job.Errors.Add(ex.Message); Util.Log("DTC: " + ex); }
                pf.Close();
            }
            // The rows are refreshed so that the status each file received during collection is
            // shown.
            list.RefreshRows();

            var sb = new System.Text.StringBuilder();
            if (job.Rows.Count == 0) {
                sb.AppendLine("목록표에 넣을 도곽을 찾지 못했습니다.");
                foreach (string s in job.Errors.Take(10)) sb.AppendLine(" · " + s);
                Ui.Warn(sb.ToString(), "도곽 목록표");
                return;
            }
            try {
                if (S.ToExcel) {
                    // The callback returns true only when the user presses 확인 in the message box.
                    // DrawInExcel receives it as a delegate and decides when to call it.
                    sb.AppendLine(DtcEngine.DrawInExcel(job, () => MessageBox.Show(
                        "엑셀에서 표를 시작할 셀을 선택한 다음 [확인]을 누르세요.\n[취소]를 누르면 새 엑셀 파일로 저장합니다.",
                        "엑셀로 작성", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK));
                }
                else {
                    Point3d? at = Ui.WhileHidden<Point3d?>(this, () => {
                        PromptPointResult r = doc.Editor.GetPoint("\n목록표의 왼쪽 위 점을 클릭하세요: ");
                        if (r.Status != PromptStatus.OK) return null;
                        // The picked point comes back in UCS and is converted to world
                        // coordinates.
                        return r.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                    });
                    // Cancelling the point pick ends the run without a summary.
                    if (at == null) return;
                    DtcEngine.DrawInDrawing(job, at.Value);
                    sb.AppendLine("도면 안에 목록표를 그렸습니다.");
                }
            }
            catch (Exception ex) { job.Errors.Add(ex.Message); Util.Log("DTC: " + ex); }
            sb.AppendLine("목록표에 넣은 도곽 : " + job.Rows.Count + "개");
            foreach (string s in job.Errors.Take(10)) sb.AppendLine(" · " + s);
            Ui.Info(sb.ToString(), "도곽 목록표");
        }
    }
}
