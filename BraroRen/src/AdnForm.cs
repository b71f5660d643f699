/*
 * Two dialogs that let a user number title frames in AutoCAD drawings. AdnForm copies stored
 * settings from AdnState into its controls and writes edits back into the settings object S as the
 * user types, so the preview always reflects current input. On a run it saves everything, builds
 * an AdnJob from either the drawing list or INSERT handles picked in the active document, and
 * passes the job to AdnEngine.Run under a progress window. AdnRegForm edits the AdnRegistry of
 * frame definitions: a block with a picked box converted to local coordinates, or an attribute
 * block with chosen tags. Each picking step hides the dialog through Ui.WhileHidden while the user
 * works in the editor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using WinFormsMessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using WinFormsMessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using WinFormsFormBorderStyle = System.Windows.Forms.FormBorderStyle;
using WinFormsFormStartPosition = System.Windows.Forms.FormStartPosition;
using WinFormsAutoScaleMode = System.Windows.Forms.AutoScaleMode;
using WinFormsContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WinFormsView = System.Windows.Forms.View;
using WinFormsToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using WinFormsForm = System.Windows.Forms.Form;

namespace BraroRen
{
    /// <summary>도곽 번호 입력 화면입니다.</summary>
    public class AdnForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// state supplies the saved drawing list and the settings; S is taken from state.S once
        /// here, and Capture and CapturePreview write into it before state.Save is called.
        /// </summary>
        AdnState state;
        AdnSettings S;
        AdnRegistry reg;

        DwgListView list;
        System.Windows.Forms.Label lblCount;
        System.Windows.Forms.TextBox txtSel;
        /// <summary>
        /// Four direction radio buttons; Parts.OrderOf turns the checked one into S.Order, and
        /// LoadUi checks the one whose index equals S.Order.
        /// </summary>
        readonly System.Windows.Forms.RadioButton[] rbOrder = new System.Windows.Forms.RadioButton[4];
        System.Windows.Forms.ComboBox cbBasis;
        System.Windows.Forms.ComboBox cbSpace;
        System.Windows.Forms.ComboBox cbMode;
        System.Windows.Forms.ComboBox cbAngle, cbJust, cbLayer, cbColor, cbFont;
        System.Windows.Forms.TextBox txtTol, txtPrefix, txtStart, txtText, txtH, txtW;
        System.Windows.Forms.Label lblNo, lblPreview, lblXl;
        System.Windows.Forms.CheckBox chkIncr, chkReplace;
        System.Windows.Forms.NumericUpDown numStart, numDigits;
        System.Windows.Forms.Button btnExcel;
        System.Windows.Forms.Label lblStartV, lblDigits, lblPreviewCaption;
        bool loadingUi;

        /// <summary>
        /// Build must run before LoadUi because LoadUi fills the controls Build creates; UpdateUi
        /// runs last, after the flag is cleared, so visibility and the preview match the loaded
        /// mode.
        /// </summary>
        public AdnForm(AdnState st, AdnRegistry rg)
        {
            this.state = st;
            this.S = st.S;
            this.reg = rg;
            this.Text = "PELVOVAN PLOT - 도곽 번호 입력";
            this.Font = Ui.F;
            this.FormBorderStyle = WinFormsFormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = WinFormsFormStartPosition.CenterScreen;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
            this.AutoScaleMode = WinFormsAutoScaleMode.Dpi;

            // Both LoadUi and control events run with this flag set, so UpdatePreview does nothing
            // until every control holds its stored value. Without it, setting cbMode during LoadUi
            // would run CapturePreview and copy the still-empty prefix, text and number boxes into S
            // before LoadUi reads them back.
            loadingUi = true;
            Build();
            LoadUi();
            loadingUi = false;
            UpdateUi();
        }

        void Build()
        {
            // Layout constants: L and SW are the left column's x and width, RX and RW the right
            // column's; 12 + 386 = 398 leaves a 12 px gap before 410.
            int L = 12, SW = 386, RX = 410, RW = 392;

            Section s1 = Ui.Grp(this, "입력할 내용", L, 8, SW, 206);
            // Mode index 0 is a prefix plus start number, 1 is free text with optional sequence
            // numbers, 2 is cells read from Excel; UpdateUi switches the controls on each change.
            cbMode = Ui.Cmb(s1, 10, 26, 366, AdnEngine.ModeItems, 0, true);
            cbMode.SelectedIndexChanged += delegate { UpdateUi(); };
            lblNo = Ui.Lbl(s1, "번호 :", 10, 62, 64, 17, false);
            txtPrefix = Ui.Txt(s1, 78, 58, 186, "", false);
            txtStart = Ui.Txt(s1, 272, 58, 94, "1", false);
            // txtText sits where txtPrefix and txtStart sit; UpdateUi shows only one of the two
            // sets, depending on mode.
            txtText = Ui.Txt(s1, 78, 58, 288, "", false);
            txtText.Visible = false;
            btnExcel = Ui.Btn(s1, "엑셀 셀 읽기", 10, 56, 0, 26, delegate { PullExcel(); });
            // Placed just right of the Excel button; PullExcel writes the number of cells read
            // here.
            lblXl = Ui.Lbl(s1, "", Ui.After(btnExcel, 10), 61, 0, 17, true);
            chkIncr = Ui.Chk(s1, "문구 속 ? 를 순번으로 바꾸기", 10, 92, 0, true,
                delegate { UpdateUi(); });
            lblStartV = Ui.Lbl(s1, "시작 번호 :", 28, 122, 0, 17, false);
            numStart = Ui.Num(s1, Ui.After(lblStartV, 6), 118, 70, 1, 0, 999999, 0);
            lblDigits = Ui.Lbl(s1, "자릿수 :", Ui.After(numStart, 16), 122, 0, 17, false);
            numDigits = Ui.Num(s1, Ui.After(lblDigits, 6), 118, 52, 1, 1, 9, 0);
            lblPreviewCaption = Ui.Lbl(s1, "입력 예시 :", 10, 152, 0, 17, false);
            lblPreview = Ui.Lbl(s1, "", Ui.After(lblPreviewCaption, 6), 152, 280, 17, true);
            chkReplace = Ui.Chk(s1, "이미 적힌 번호는 덮어쓰기", 10, 176, 0, true, null);
            // Every content edit refreshes the preview, and through CapturePreview also updates S
            // at once, not only on close.
            txtPrefix.TextChanged += delegate { UpdatePreview(); };
            txtStart.TextChanged += delegate { UpdatePreview(); };
            txtText.TextChanged += delegate { UpdatePreview(); };
            numStart.ValueChanged += delegate { UpdatePreview(); };
            numDigits.ValueChanged += delegate { UpdatePreview(); };

            Section s2 = Ui.Grp(this, "글자 모양", L, 222, SW, 170);
            Ui.Lbl(s2, "높이 :", 10, 30, 78, 17, false);
            txtH = Ui.Txt(s2, 92, 26, 62, "5", false);
            Ui.Lbl(s2, "폭 비율 :", 166, 30, 60, 17, false);
            txtW = Ui.Txt(s2, 230, 26, 62, "1", false);
            Ui.Lbl(s2, "각도 :", 10, 58, 78, 17, false);
            cbAngle = Ui.Cmb(s2, 92, 54, 70, AdnEngine.AngleItems, 0, true);
            Ui.Lbl(s2, "맞춤 :", 166, 58, 60, 17, false);
            cbJust = Ui.Cmb(s2, 230, 54, 80, AdnEngine.JustItems, 1, true);
            Ui.Lbl(s2, "도면층 :", 10, 86, 78, 17, false);
            cbLayer = Ui.Cmb(s2, 92, 82, 212, null, 0, true);
            // A null name means the pick was cancelled; a name not yet in the combo is added first
            // so that SelectedItem can select it.
            Parts.IconPick(s2, 310, 81, delegate {
                string n = Parts.PickLayerName(this);
                if (n != null) {
                    if (!cbLayer.Items.Contains(n)) cbLayer.Items.Add(n);
                    cbLayer.SelectedItem = n;
                }
            });
            Ui.Lbl(s2, "색 :", 10, 114, 78, 17, false);
            cbColor = Ui.Cmb(s2, 92, 110, 212, null, 0, true);
            Ui.Lbl(s2, "문자 스타일 :", 10, 142, 78, 17, false);
            cbFont = Ui.Cmb(s2, 92, 138, 212, null, 0, true);
            Parts.IconPick(s2, 310, 137, delegate {
                string n = Parts.PickStyleName(this);
                if (n != null) {
                    if (!cbFont.Items.Contains(n)) cbFont.Items.Add(n);
                    cbFont.SelectedItem = n;
                }
            });

            Section s3 = Ui.Grp(this, "적용 범위", L, 400, SW, 54);
            cbSpace = Ui.Cmb(s3, 10, 24, 366, AdnEngine.SpaceItems, 0, true);

            Section r1 = Ui.Grp(this, "대상 도면", RX, 8, RW, 342);
            Ui.Lbl(r1, "도면 파일이나 폴더를 끌어다 놓거나, 우클릭 메뉴로 추가합니다.", 10, 26, 0, 17, true);
            list = new DwgListView("작업 결과", ListMenuKind.Simple);
            list.Left = 10; list.Top = 50; list.Width = 372; list.Height = 224;
            r1.Controls.Add(list);
            list.ListChanged += delegate { lblCount.Text = list.CountText; };
            list.SelectedIndexChanged += delegate {
                // Shows the path of the first selected drawing, or clears the box when nothing is
                // selected.
                txtSel.Text = list.SelectedDrawings.FirstOrDefault()?.Path ?? "";
            };
            lblCount = Ui.Lbl(r1, "", 10, 282, 372, 17, true);
            System.Windows.Forms.Label l1 = Ui.Lbl(r1, "경로 :", 10, 312, 0, 17, false);
            // Width runs from just after the label to 12 px short of the section's right edge.
            txtSel = Ui.Txt(r1, Ui.After(l1, 6), 308, RW - Ui.After(l1, 6) - 12, "", true);

            Section s4 = Ui.Grp(this, "번호 매기는 순서", RX, 358, RW, 96);
            System.Windows.Forms.Label l2 = Ui.Lbl(s4, "방향 :", 10, 32, 0, 17, false);
            Parts.OrderRadios(s4, Ui.After(l2, 8), 30, rbOrder, 0, 10);
            System.Windows.Forms.Label l3 = Ui.Lbl(s4, "기준점 :", 10, 64, 0, 17, false);
            cbBasis = Ui.Cmb(s4, Ui.After(l3, 8), 60, 150, Parts.BasisItems, 0, true);
            System.Windows.Forms.Label l4 = Ui.Lbl(s4, "허용 오차 :", Ui.After(cbBasis, 14), 64, 0, 17, false);
            txtTol = Ui.Txt(s4, Ui.After(l4, 8), 60, 60, "10", false);

            // Close calls Capture first so settings, drawing list and registry are saved; the two
            // run buttons differ only in whether Execute limits the job to picked frames.
            Ui.Frame(this, "도곽 번호 입력", 814, 462,
                Ui.Fb("도곽 지정…", delegate { OpenReg(); }, false, false),
                Ui.Fb("사용법", delegate { Help(); }, false, true),
                Ui.Fb("닫기", delegate { Capture(); Close(); }, false, true),
                Ui.Fb("선택 도곽만 입력", delegate { Execute(true); }, false, true),
                Ui.Fb("모든 도곽에 입력", delegate { Execute(false); }, true, true));
        }

        /// <summary>
        /// Combo indexes are clamped to their item ranges (Basis 0–4, Space 0–3, Mode 0–2), so a
        /// stored Mode of 5 selects 2; numStart and numDigits are clamped to their control ranges,
        /// because a NumericUpDown throws when Value is outside Minimum..Maximum.
        /// </summary>
        void LoadUi()
        {
            list.Drawings.Clear();
            list.Drawings.AddRange(state.LastList.Select(p => new DwgItem { Path = p }));
            Parts.FillLayers(cbLayer, S.Layer);
            Parts.FillColors(cbColor, S.Color);
            Parts.FillStyles(cbFont, S.Font);
            for (int i = 0; i < 4; i++) rbOrder[i].Checked = (i == S.Order);
            cbBasis.SelectedIndex = Math.Max(0, Math.Min(4, S.Basis));
            txtTol.Text = Util.Fmt(S.Tol, 4);
            cbSpace.SelectedIndex = Math.Max(0, Math.Min(3, S.Space));
            cbMode.SelectedIndex = Math.Max(0, Math.Min(2, S.Mode));
            txtPrefix.Text = S.Prefix;
            txtStart.Text = S.Start;
            txtText.Text = S.Text;
            chkIncr.Checked = S.Incr;
            numStart.Value = Math.Max(0, Math.Min(999999, S.StartVal));
            numDigits.Value = Math.Max(1, Math.Min(9, S.Digits));
            chkReplace.Checked = S.Replace;
            txtH.Text = Util.Fmt(S.Height, 4);
            txtW.Text = Util.Fmt(S.Width, 4);
            // Angle and justification are restored by their text; if no item ends up selected, the
            // next two lines fall back to index 0 and 1, the same defaults Build passes.
            cbAngle.SelectedItem = S.Angle;
            cbJust.SelectedItem = S.Just;
            if (cbAngle.SelectedIndex < 0) cbAngle.SelectedIndex = 0;
            if (cbJust.SelectedIndex < 0) cbJust.SelectedIndex = 1;

            // LoadUi clears the list first, so the active drawing is added when the form appears
            // only if nothing was added in between.
            Shown += delegate {
                if (list.Drawings.Count == 0) list.AddActive();
                list.RefreshRows();
            };
            // Rows are refreshed now for the restored list and again when the form is shown, after
            // the active drawing may have been added.
            list.RefreshRows();
        }

        /// <summary>
        /// Copies every control back into S; unreadable numbers fall back to the defaults given to
        /// ParseDouble (tolerance 10, height 5, width 1) and empty combos to fixed names. It then
        /// saves state and registry, so both closing and every run persist the current input.
        /// </summary>
        void Capture()
        {
            S.Order = Parts.OrderOf(rbOrder);
            S.Basis = cbBasis.SelectedIndex;
            S.Tol = Util.ParseDouble(txtTol.Text, 10);
            S.Space = cbSpace.SelectedIndex;
            S.Mode = cbMode.SelectedIndex;
            S.Prefix = txtPrefix.Text;
            S.Start = txtStart.Text;
            S.Text = txtText.Text;
            S.Incr = chkIncr.Checked;
            S.StartVal = (int)numStart.Value;
            S.Digits = (int)numDigits.Value;
            S.Replace = chkReplace.Checked;
            S.Height = Util.ParseDouble(txtH.Text, 5);
            S.Width = Util.ParseDouble(txtW.Text, 1);
            S.Angle = cbAngle.SelectedItem as string ?? "0°";
            S.Just = cbJust.SelectedItem as string ?? "중심";
            S.Layer = cbLayer.SelectedItem as string ?? "0";
            S.Color = cbColor.SelectedItem as string ?? "ByLayer";
            S.Font = cbFont.SelectedItem as string ?? "Standard";
            // Only paths are stored; any other DwgItem data is rebuilt from the path on the next
            // load.
            state.LastList = list.Drawings.Select(x => x.Path).ToList();
            state.Save();
            reg.Save();
        }

        /// <summary>
        /// Mode 0 shows the prefix and start boxes, mode 1 shows the text box with the sequence
        /// options enabled, and mode 2 shows only the Excel button and cell count.
        /// </summary>
        void UpdateUi()
        {
            int m = cbMode.SelectedIndex;
            bool single = m == 0, incr = m == 1, excel = m == 2;

            lblNo.Text = incr ? "문구 :" : "번호 :";
            lblNo.Visible = !excel;
            txtPrefix.Visible = single;
            txtStart.Visible = single;
            txtText.Visible = incr;
            btnExcel.Visible = excel;
            lblXl.Visible = excel;

            chkIncr.Enabled = incr; lblStartV.Enabled = incr; numStart.Enabled = incr;
            // Digits apply in modes 0 and 1, while the ?-replacement and start value apply only in
            // mode 1.
            lblDigits.Enabled = !excel; numDigits.Enabled = !excel;

            chkIncr.Visible = !excel; lblStartV.Visible = !excel; numStart.Visible = !excel;
            lblDigits.Visible = !excel; numDigits.Visible = !excel;

            UpdatePreview();
        }

        void UpdatePreview()
        {
            if (loadingUi) return;
            CapturePreview();
            // In Excel mode the preview is the first cell followed by an ellipsis, or empty if
            // nothing was read; otherwise it is AdnEngine.TextFor for index 0, the first frame's
            // text.
            lblPreview.Text = cbMode.SelectedIndex == 2
                ? (S.Excel.Count > 0 ? S.Excel[0] + " ..." : "")
                : AdnEngine.TextFor(S, 0);
        }

        /// <summary>
        /// Copies only the content fields that the preview depends on; order, appearance and range
        /// are copied only by Capture.
        /// </summary>
        void CapturePreview()
        {
            S.Mode = cbMode.SelectedIndex;
            S.Prefix = txtPrefix.Text;
            S.Start = txtStart.Text;
            S.Text = txtText.Text;
            S.Incr = chkIncr.Checked;
            S.StartVal = (int)numStart.Value;
            S.Digits = (int)numDigits.Value;
        }

        /// <summary>
        /// The message box waits until the user has selected cells in Excel, and only then is the
        /// selection read.
        /// </summary>
        void PullExcel()
        {
            WinFormsMessageBox.Show(
                "엑셀 창에서 번호(또는 문구)가 적힌 셀 범위를 드래그로 선택한 다음 [확인]을 누르세요.\n선택한 셀은 행 방향으로 차례대로 도곽에 하나씩 들어갑니다.",
                "엑셀 셀 읽기", WinFormsMessageBoxButtons.OK, WinFormsMessageBoxIcon.Information);
            List<string> v = ExcelBridge.ReadSelection();
            // Null means the read failed; S.Excel keeps its earlier cells. An empty list is
            // accepted here and stopped later by Execute.
            if (v == null) {
                Ui.Warn("실행 중인 엑셀에서 선택한 셀을 읽지 못했습니다.\n엑셀을 열어 셀을 선택한 뒤 다시 시도해 주세요.", "PELVOVAN PLOT");
                return;
            }
            S.Excel = v;
            lblXl.Text = "읽은 셀 " + v.Count + "개";
            UpdatePreview();
        }

        void OpenReg()
        {
            // The registry is saved after the dialog closes however it was closed, which also
            // persists rows deleted in it, since that dialog does not save deletions itself.
            using (AdnRegForm f = new AdnRegForm(reg, this))
                Ui.Show(f);
            reg.Save();
        }

        void Help()
        {
            Ui.Info(
                "도곽 번호 입력 [IJNUM]\n\n" +
                "도면 안의 도곽마다 번호(또는 문구)를 순서대로 자동으로 적어 넣습니다.\n" +
                "도곽은 블록이나 외부참조여야 하며, 번호 말고도 파일 이름과 도곽 축척을 함께 적을 수 있습니다.\n\n" +
                "1) [도곽 지정…] 에서 도곽을 고르고, 번호를 적을 칸의 두 모서리를 클릭합니다. " +
                "(속성 블록이면 속성 태그를 고릅니다.)\n" +
                "2) 입력할 내용, 글자 모양, 번호 매기는 순서를 정합니다.\n" +
                "3) [모든 도곽에 입력] 을 누릅니다. 일부 도곽만 하려면 [선택 도곽만 입력] 을 누르고 도곽을 선택합니다.",
                "도곽 번호 입력 사용법");
        }

        /// <summary>
        /// Steps run in order: save input, require at least one frame definition, require Excel
        /// cells in mode 2, collect the target drawings, confirm writes to unopened files, run with
        /// progress, then report.
        /// </summary>
        void Execute(bool onlySelected)
        {
            Capture();
            if (reg.Frames.Count == 0) {
                Ui.Warn("지정된 도곽이 없습니다. 먼저 [도곽 지정…] 으로 도곽을 지정해 주세요.", "PELVOVAN PLOT");
                return;
            }
            if (S.Mode == 2 && S.Excel.Count == 0) {
                Ui.Warn("엑셀에서 읽어 온 내용이 없습니다. 먼저 [엑셀 셀 읽기] 를 눌러 주세요.", "PELVOVAN PLOT");
                return;
            }

            AdnJob job = new AdnJob();
            job.S = S;
            job.Reg = reg;

            if (onlySelected) {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                    .MdiActiveDocument;
                HashSet<string> handles = new HashSet<string>();
                // The form is hidden while the user selects; the filter accepts only INSERT
                // entities, and their handles are kept as strings in job.OnlyHandles.
                Ui.WhileHidden<object>(this, () => {
                    var r = doc.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n번호를 넣을 도곽을 선택하세요: " },
                        new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") }));
                    if (r.Status == PromptStatus.OK)
                        foreach (ObjectId id in r.Value.GetObjectIds())
                            handles.Add(id.Handle.ToString());
                    return null;
                });
                // A cancelled or empty selection ends the command without a message.
                if (handles.Count == 0) return;
                job.OnlyHandles = handles;
                // Only the active document is processed; an existing list entry with the same path
                // is reused, and otherwise a temporary item is used that is not added to the list.
                DwgItem one = list.Drawings.FirstOrDefault(i => DwgSession.SamePath(i.Path, doc.Name));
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
            // The warning appears only if at least one target is not open in the editor; declining
            // stops before any change.
            if (job.Files.Any(f => DwgSession.FindOpen(f.Path) == null) &&
                !Ui.Ask("열려 있지 않은 도면은 파일에 바로 저장되어 되돌릴 수 없습니다.\n중요한 도면이라면 먼저 백업해 두세요.\n계속 진행할까요?",
                "PELVOVAN PLOT"))
                return;

            bool cancel = false;
            // The progress window's cancel button sets a local flag that the engine reads through
            // job.Cancelled. An exception from Run is logged and added to job.Errors instead of
            // propagating, so the window still closes and the summary is shown.
            using (ProgressForm pf = new ProgressForm("도곽 번호 입력")) {
                pf.CancelClicked += delegate { cancel = true; };
                job.Cancelled = () => cancel;
                job.Status = t => pf.SetText(t);
                pf.Show(this);
                try { AdnEngine.Run(job); }
                catch (Exception ex) { job.Errors.Add(ex.Message); Util.Log("ADN: " + ex); }
                pf.Close();
            }
            list.RefreshRows();

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("도곽 번호 입력을 마쳤습니다.\n번호를 넣은 도곽 : " + job.Written + "개");
            // At most ten error messages are listed; the rest are left out of the summary.
            foreach (string s in job.Errors.Take(10)) sb.AppendLine(" · " + s);
            Ui.Info(sb.ToString(), "도곽 번호 입력");
        }
    }

    /// <summary>도곽 지정 화면입니다.</summary>
    public class AdnRegForm : System.Windows.Forms.Form
    {
        readonly AdnRegistry reg;
        readonly WinFormsForm owner;
        System.Windows.Forms.ListView lv;

        /// <summary>
        /// Row deletions change reg.Frames directly without saving; RegBlock and RegAttr save
        /// through Put, and the caller saves after the dialog closes.
        /// </summary>
        public AdnRegForm(AdnRegistry r, WinFormsForm o)
        {
            this.reg = r;
            this.owner = o;
            this.Text = "PELVOVAN PLOT - 도곽 지정";
            this.Font = Ui.F;
            this.FormBorderStyle = WinFormsFormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = WinFormsFormStartPosition.CenterScreen;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
            this.AutoScaleMode = WinFormsAutoScaleMode.Dpi;

            Ui.Btn(this, "외부참조·블록으로 지정", 12, 8, 190, 32, delegate { RegBlock(); });
            Ui.Btn(this, "속성 블록으로 지정", 210, 8, 178, 32, delegate { RegAttr(); });
            Section s2 = Ui.Grp(this, "지정한 도곽", 12, 50, 376, 250);
            Ui.Lbl(s2, "지우려면 목록에서 마우스 우클릭", 10, 26, 0, 17, true);
            lv = new System.Windows.Forms.ListView { Left = 10, Top = 50, Width = 356, Height = 188,
                View = WinFormsView.Details, FullRowSelect = true, GridLines = false, HideSelection = false, Font = Ui.F };
            lv.Columns.Add("도곽 블록", 150);
            lv.Columns.Add("종류", 90);
            lv.Columns.Add("원본 파일", 110);
            WinFormsContextMenuStrip cm = new WinFormsContextMenuStrip { Font = Ui.F };
            WinFormsToolStripMenuItem del = new WinFormsToolStripMenuItem("목록에서 지우기");
            // Indices are removed highest first so earlier removals do not shift later ones: with
            // rows 1 and 3 selected, 3 goes before 1. This relies on Fill listing rows in
            // reg.Frames order.
            del.Click += delegate {
                foreach (int idx in lv.SelectedIndices.Cast<int>().OrderByDescending(x => x).ToList())
                    reg.Frames.RemoveAt(idx);
                Fill();
            };
            cm.Items.Add(del);
            lv.ContextMenuStrip = cm;
            s2.Controls.Add(lv);

            Ui.Frame(this, "도곽 지정", 400, 308, Ui.Fb("마침", delegate { Close(); }, true, true));
            Fill();
        }

        /// <summary>
        /// Rebuilds all rows in reg.Frames order so that row index equals frame index; a null
        /// source file shows an empty name.
        /// </summary>
        void Fill()
        {
            lv.Items.Clear();
            foreach (AdnFrameDef f in reg.Frames) {
                System.Windows.Forms.ListViewItem it = new System.Windows.Forms.ListViewItem(f.Geom.BlockName);
                it.SubItems.Add(f.Geom.KindText);
                it.SubItems.Add(Path.GetFileName(f.Geom.SourceFile ?? ""));
                lv.Items.Add(it);
            }
        }

        /// <summary>
        /// Inside the hidden dialog the user picks a block reference and two corners, which
        /// FramePicker.ToLocal converts relative to that reference. Any cancel returns before
        /// genDef is set, so nothing is registered; declining the name option still registers the
        /// frame, with ShowName left false.
        /// </summary>
        void RegBlock()
        {
            AdnFrameDef genDef = null;
            Ui.WhileHidden<object>(this, () => {
                FramePicker.PickedRef r = FramePicker.PickBlock("도곽을 선택하세요", null, false);
                if (r == null) return null;
                Point3d p1, p2;
                if (!FramePicker.PickWindow("번호를 넣을 칸의 첫 번째 모서리 클릭", "번호를 넣을 칸의 반대쪽 모서리 클릭", out p1, out p2))
                    return null;
                Win w = FramePicker.ToLocal(r, p1, p2);
                FrameGeom g = new FrameGeom();
                g.BlockName = r.Name;
                g.Kind = "Block";
                g.X1 = w.X1; g.Y1 = w.Y1; g.X2 = w.X2; g.Y2 = w.Y2;
                g.SourceFile = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                    .MdiActiveDocument.Name;
                AdnFrameDef d = new AdnFrameDef();
                d.Geom = g;
                if (WinFormsMessageBox.Show("도곽에 도면 이름도 함께 표시할까요?",
                    "도곽 지정", WinFormsMessageBoxButtons.OKCancel, WinFormsMessageBoxIcon.Question) == WinFormsDialogResult.OK)
                    using (AdnNameForm f = new AdnNameForm(d, r))
                        if (Ui.Show(f) == WinFormsDialogResult.OK)
                            d.ShowName = true;
                genDef = d;
                return null;
            });
            if (genDef == null) return;
            Put(genDef);
        }

        /// <summary>
        /// Attribute frames store no box, only the tags chosen in AdnAttrForm for number, name and
        /// scale; cancelling that dialog leaves attrDef null and nothing is registered.
        /// </summary>
        void RegAttr()
        {
            AdnFrameDef attrDef = null;
            Ui.WhileHidden<object>(this, () => {
                FramePicker.PickedRef r = FramePicker.PickBlock("속성 블록 도곽을 선택하세요", null, true);
                if (r == null) return null;
                List<KeyValuePair<string, string>> tags = FramePicker.AttrsOf(r.Id);
                using (AdnAttrForm f = new AdnAttrForm(tags)) {
                    if (Ui.Show(f) != WinFormsDialogResult.OK) return null;
                    FrameGeom g = new FrameGeom();
                    g.BlockName = r.Name;
                    g.Kind = "Attr";
                    g.SourceFile = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                        .MdiActiveDocument.Name;
                    AdnFrameDef d = new AdnFrameDef();
                    d.Geom = g;
                    d.NoTag = f.NoTag;
                    d.NameTag = f.NameTag;
                    d.ScaleTag = f.ScaleTag;
                    attrDef = d;
                }
                return null;
            });
            if (attrDef == null) return;
            Put(attrDef);
        }

        /// <summary>
        /// Keeps at most one definition per block name as judged by Frames.NameEq: a match is
        /// replaced in place, keeping its position, and otherwise the definition is appended; the
        /// registry is saved at once.
        /// </summary>
        void Put(AdnFrameDef def)
        {
            int i = reg.Frames.FindIndex(x => Frames.NameEq(x.Geom.BlockName, def.Geom.BlockName));
            if (i >= 0) reg.Frames[i] = def; else reg.Frames.Add(def);
            reg.Save();
            Fill();
        }
    }
}
