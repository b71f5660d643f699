/*
 * Collects the options for splitting one drawing that holds several frame blocks into one DWG per
 * frame, then runs the split through DivdEngine. The constructor builds the controls, fills them
 * from the passed DivdState (LoadUi) and sets which ones are enabled (UpdateUi). Capture writes
 * the controls back into S and saves the state; it runs on Close and at the start of every
 * Execute. The frame and name-phrase pickers run AutoCAD prompts inside Ui.WhileHidden delegates
 * and store the picked geometry through FramePicker.ToLocal. Execute validates the settings,
 * builds a DivdJob from either the whole list or handles picked in the active drawing, runs it
 * behind a ProgressForm that can cancel it, and reports the results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BraroRen
{
    // 도곽 분할 저장 [IJSPLIT] 대화상자.
    // 한 도면 안에 도곽이 여러 장 있을 때, 도곽 한 장당 DWG 하나로 쪼개어 저장한다.
    public class DivdForm : Form
    {
        /// <summary>
        /// Source of S and LastList: both are read by LoadUi and written back by Capture.
        /// </summary>
        DivdState state;
        DivdSettings S;
        /// <summary>
        /// Drawings to split; with "모든 도곽 저장" its whole Drawings collection becomes the job's file
        /// list.
        /// </summary>
        DwgListView list;
        TextBox txtDir;
        TextBox txtSep;
        TextBox txtFolder;
        TextBox txtPre;
        TextBox txtSuf;
        Label lblFrame;
        Label lblPhrase;
        CheckBox chkSep;
        /// <summary>
        /// The three name-basis choices are stored in S.Basis as 0, 1 and 2 in this order.
        /// </summary>
        RadioButton rb0;
        RadioButton rb1;
        RadioButton rb2;
        ComboBox cbSave;
        NumericUpDown numDig;
        Button btnPhrase;
        Button btnFolder;
        GroupBox gName;

        public DivdForm(DivdState st)
        {
            state = st;
            S = st.S;

            Text = "PELVOVAN PLOT - 도곽 분할 저장";
            Font = Ui.F;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;

            // Build must come first because LoadUi and UpdateUi write to the controls it creates;
            // UpdateUi then sets the enabled states from the loaded values.
            Build();
            LoadUi();
            UpdateUi();
        }

        void Build()
        {
            // 왼쪽: 기준 도곽과 분할 방식
            Section a = Ui.Grp(this, "기준 도곽", 12, 8, 282, 214);
            Button bFrame = Ui.Btn(a, "도곽 고르기", 10, 28, 100, 28, delegate { PickFrame(); });
            lblFrame = Ui.Lbl(a, "없음", Ui.After(bFrame, 8), 34, 150, 17, true);

            // The checkbox calls UpdateUi so that the separator box is enabled only while it is
            // checked.
            chkSep = Ui.Chk(a, "구분 문자 사용", 10, 66, 0, false, delegate { UpdateUi(); });
            txtSep = Ui.Txt(a, Ui.After(chkSep, 6), 64, 70, "", false);

            rb0 = Ui.Rad(a, "원본 파일명 + 번호", 26, 98, 0, true, delegate { UpdateUi(); });
            rb1 = Ui.Rad(a, "도곽 안 문자 위치", 26, 122, 0, false, delegate { UpdateUi(); });
            rb2 = Ui.Rad(a, "속성 블록 값", 26, 146, 0, false, delegate { UpdateUi(); });
            btnPhrase = Ui.Btn(a, "이름 문구 지정", 26, 176, 150, 26, delegate { PickPhrase(); });
            lblPhrase = Ui.Lbl(a, "없음", Ui.After(btnPhrase, 8), 180, 80, 17, true);

            // 저장 위치
            Section c = Ui.Grp(this, "저장 위치", 12, 230, 282, 132);
            // The item index is what gets stored in S.SaveMode: 0 is the chosen folder, 1 the
            // source folder, 2 a subfolder under the source.
            cbSave = Ui.Cmb(c, 10, 28, 262, new string[] {
                "지정한 폴더에 저장",
                "원본과 같은 폴더에 저장",
                "원본 폴더 아래 하위 폴더에 저장"
            }, 0, true);
            cbSave.SelectedIndexChanged += delegate { UpdateUi(); };
            Button bDir = Ui.Btn(c, "경로", 10, 62, 56, 26, delegate { PickDir(); });
            txtDir = Ui.Txt(c, 72, 63, 200, "", false);
            Label lbFld = Ui.Lbl(c, "하위 폴더 이름 :", 10, 100, 0, 17, false);
            txtFolder = Ui.Txt(c, Ui.After(lbFld, 6), 96, 100, "도면 분할", false);
            // Built by hand so that it can carry the drawn folder icon; it runs the same PickDir
            // as the path button.
            btnFolder = new TButton { Left = Ui.After(txtFolder, 6), Top = 95, Width = 32, Height = 26, Image = FolderIcon() };
            btnFolder.Click += delegate { PickDir(); };
            c.Controls.Add(btnFolder);

            // 오른쪽: 분할할 도면 + 파일 이름 조합
            Control gL = Ui.Grp(this, "분할할 도면", 306, 8, 290, 268);
            Ui.Lbl(gL, "도면을 끌어다 놓거나 우클릭으로 추가", 10, 26, 0, 17, true);
            list = new DwgListView("결과", ListMenuKind.Divd);
            list.Left = 10; list.Top = 50; list.Width = 270; list.Height = 206;
            gL.Controls.Add(list);

            gName = Ui.Grp(this, "파일 이름 조합", 306, 284, 290, 78);
            txtPre = Ui.Txt(gName, 10, 28, 70, "", false);
            Label lmid = Ui.Lbl(gName, "+ 파일명 +", Ui.After(txtPre, 4), 32, 0, 17, false);
            txtSuf = Ui.Txt(gName, Ui.After(lmid, 4), 28, 70, "", false);
            // Digit count for numbering; LoadUi clamps the stored value to 1..9 before setting it.
            numDig = Ui.Num(gName, Ui.After(txtSuf, 6), 28, 44, 1, 1, 9, 0);
            Ui.Lbl(gName, "맨 오른쪽 칸 : 번호 자릿수", 10, 56, 0, 17, true);

            // Close calls Capture first, so settings are saved even without a run; both save
            // buttons go through Execute, which also captures.
            Ui.Frame(this, "도곽 분할 저장", 608, 372, new Ui.FooterBtn[] {
                Ui.Fb("사용법", delegate { Help(); }, false, true, DialogResult.None),
                Ui.Fb("닫기", delegate { Capture(); Close(); }, false, true, DialogResult.None),
                Ui.Fb("선택 도곽만 저장", delegate { Execute(true); }, false, true, DialogResult.None),
                Ui.Fb("모든 도곽 저장", delegate { Execute(false); }, true, true, DialogResult.None)
            });
        }

        // 저장 폴더 버튼 그림(노란 폴더)을 코드로 그린다.
        static Image FolderIcon()
        {
            // The bitmap is not disposed here; it stays in use as the button's Image.
            Bitmap bmp = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(0xE8, 0xB8, 0x30)))
                {
                    // The body and the tab are filled in the same colour, and the tab overlaps the
                    // body by one row.
                    g.FillRectangle(b, 1, 4, 14, 10);
                    g.FillRectangle(b, 1, 2, 6, 3);
                }
                using (Pen p = new Pen(Color.FromArgb(0x9A, 0x6B, 0x00)))
                    g.DrawRectangle(p, 1, 4, 13, 9);
            }
            return bmp;
        }

        void LoadUi()
        {
            txtDir.Text = S.Dir;
            chkSep.Checked = S.UseSep;
            txtSep.Text = S.Sep;
            (S.Basis == 1 ? rb1 : S.Basis == 2 ? rb2 : rb0).Checked = true;
            // Clamped because a stored SaveMode outside 0..2 would make the SelectedIndex
            // assignment throw.
            cbSave.SelectedIndex = Math.Max(0, Math.Min(2, S.SaveMode));
            txtFolder.Text = S.SubFolder;
            txtPre.Text = S.Prefix;
            txtSuf.Text = S.Suffix;
            // Clamped to 1..9 so that a bad stored Digits value cannot throw when it is assigned
            // to the NumericUpDown.
            numDig.Value = Math.Max(1, Math.Min(9, S.Digits));
            lblFrame.Text = string.IsNullOrEmpty(S.Frame.BlockName) ? "없음" : S.Frame.BlockName;
            RefreshPhrase();
            // Paths remembered from the last Capture are restored as new DwgItem entries.
            list.Drawings.AddRange(state.LastList.Select(p => new DwgItem { Path = p }));
            // Only once the dialog is shown, and only when nothing was restored, is the active
            // drawing added to the list.
            Shown += delegate
            {
                if (list.Drawings.Count == 0) list.AddActive();
                list.RefreshRows();
            };
            list.RefreshRows();
        }

        void Capture()
        {
            S.Dir = txtDir.Text;
            S.UseSep = chkSep.Checked;
            S.Sep = txtSep.Text;
            // Inverse of the mapping in LoadUi: rb1 gives 1, rb2 gives 2, otherwise 0.
            S.Basis = rb1.Checked ? 1 : rb2.Checked ? 2 : 0;
            S.SaveMode = cbSave.SelectedIndex;
            S.SubFolder = txtFolder.Text;
            S.Prefix = txtPre.Text;
            S.Suffix = txtSuf.Text;
            S.Digits = (int)numDig.Value;
            state.LastList = list.Drawings.Select(i => i.Path).ToList();
            // Saving happens on every Capture, so each close and each run persist the current
            // settings and list.
            state.Save();
        }

        void UpdateUi()
        {
            // Only the source-name-plus-number basis uses the prefix/suffix/digits group; the
            // other two bases use the phrase button instead.
            bool name = rb0.Checked;
            gName.Enabled = name;
            btnPhrase.Enabled = !name;
            txtSep.Enabled = chkSep.Checked;

            // Mode 2 enables only the subfolder name; mode 0 enables the path box and icon button;
            // mode 1 enables neither.
            int sv = cbSave.SelectedIndex;
            txtFolder.Enabled = (sv == 2);
            btnFolder.Enabled = (sv == 0);
            txtDir.Enabled    = (sv == 0);
            // The phrase count depends on the selected radio, so it is recounted here.
            RefreshPhrase();
        }

        void RefreshPhrase()
        {
            // Guards against being called before Build has created the phrase label.
            if (lblPhrase == null) return;
            // With rb2 the count is 1 when an AttrBlock phrase is set; otherwise it is the number
            // of text windows in Text mode. For example, two picked windows show "2곳 지정" under rb1
            // but "없음" after switching to rb2.
            int c = rb2.Checked
                ? (S.Phrase.Mode == "AttrBlock" ? 1 : 0)
                : (S.Phrase.Mode == "Text" ? S.Phrase.Wins.Count : 0);
            lblPhrase.Text = c == 0 ? "없음" : c + "곳 지정";
        }

        // ------------------------------------------------------ 저장 폴더

        void PickDir()
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.Description = "분할한 도면을 저장할 폴더를 고르세요.";
            // The dialog opens at the folder currently typed in the path box.
            dlg.SelectedPath = txtDir.Text;
            using (dlg)
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    txtDir.Text = dlg.SelectedPath;
                    // Choosing a folder switches to mode 0, and the index change then calls
                    // UpdateUi.
                    cbSave.SelectedIndex = 0;
                }
            }
        }

        // ------------------------------------------------------ 기준 도곽

        void PickFrame()
        {
            // S.Frame is replaced only after a block and both corners are picked; any cancel
            // returns early and leaves the old frame.
            Ui.WhileHidden<object>(this, delegate
            {
                FramePicker.PickedRef r = FramePicker.PickBlock("기준 도곽을 선택하세요", null, false);
                if (r == null) return null;
                Point3d p1, p2;
                if (!FramePicker.PickWindow("도곽 범위의 첫 모서리를 클릭", "도곽 범위의 반대쪽 모서리를 클릭", out p1, out p2)) return null;
                // The two corners are passed with the picked reference to FramePicker.ToLocal, and
                // the resulting X1..Y2 are stored instead of the raw points.
                Win l = FramePicker.ToLocal(r, p1, p2);
                S.Frame = new FrameGeom
                {
                    BlockName = r.Name, Kind = "Block",
                    X1 = l.X1, Y1 = l.Y1, X2 = l.X2, Y2 = l.Y2,
                    SourceFile    = Application.DocumentManager.MdiActiveDocument.Name
                };
                // A new frame clears the name phrase, so windows or an attribute block set against
                // the old frame are dropped.
                S.Phrase = new NameSpec();
                return null;
            });
            // Refreshed whether or not the pick succeeded.
            lblFrame.Text = string.IsNullOrEmpty(S.Frame.BlockName) ? "없음" : S.Frame.BlockName;
            RefreshPhrase();
        }

        // ------------------------------------------------------ 이름 문구

        void PickPhrase()
        {
            if (string.IsNullOrEmpty(S.Frame.BlockName))
            {
                Ui.Warn("먼저 [도곽 고르기] 로 기준 도곽을 지정해 주세요.", "PELVOVAN PLOT");
                return;
            }

            // rb1 collects text windows; the else branch serves rb2, since the phrase button is
            // disabled under rb0.
            if (rb1.Checked)
            {
                Ui.WhileHidden<object>(this, delegate
                {
                    FramePicker.PickedRef r = FramePicker.PickBlock("도곽을 선택하세요", S.Frame.BlockName, false);
                    if (r == null) return null;
                    Point3d p1, p2;
                    if (!FramePicker.PickWindow("이름으로 쓸 문자 영역의 첫 모서리를 클릭", "이름으로 쓸 문자 영역의 반대쪽 모서리를 클릭", out p1, out p2)) return null;
                    // Each successful pick adds one window: in Text mode they accumulate, and
                    // coming from another mode starts a fresh list. Two picks give Wins.Count 2.
                    if (S.Phrase.Mode != "Text") S.Phrase = new NameSpec { Mode = "Text" };
                    S.Phrase.Wins.Add(FramePicker.ToLocal(r, p1, p2));
                    return null;
                });
            }
            else
            {
                // These locals are filled inside the delegate and read after it returns.
                List<KeyValuePair<string, string>> attrs = null;
                string bn = ""; double ax = 0, ay = 0;
                Ui.WhileHidden<object>(this, delegate
                {
                    FramePicker.PickedRef fr = FramePicker.PickBlock("도곽을 선택하세요", S.Frame.BlockName, false);
                    if (fr == null) return null;
                    FramePicker.PickedRef ar = FramePicker.PickBlock("속성이 들어 있는 블록을 선택하세요", null, true);
                    if (ar == null) return null;
                    attrs = FramePicker.AttrsOf(ar.Id);
                    bn = ar.Name;
                    // The attribute block's origin is transformed by ar.X and then by the inverse
                    // of fr.X, which gives its insertion point relative to the frame block.
                    Point3d ins = new Point3d(0, 0, 0).TransformBy(ar.X).TransformBy(fr.X.Inverse());
                    ax = ins.X; ay = ins.Y;
                    return null;
                });

                // attrs stays null if either block pick was cancelled, and then no tag dialog
                // opens.
                if (attrs != null)
                {
                    using (AttrTagForm dlg = new AttrTagForm(attrs))
                    {
                        // The phrase is replaced only on OK; cancelling the tag dialog keeps the
                        // previous phrase.
                        if (Ui.Show(dlg) == DialogResult.OK)
                            S.Phrase = new NameSpec { Mode = "AttrBlock", Tags = dlg.Tags, TagSep = dlg.Sep, AttrBlock = bn, AX = ax, AY = ay };
                    }
                }
            }
            RefreshPhrase();
        }

        // ------------------------------------------------------ 실행

        void Help()
        {
            Ui.Info(
                "도곽 분할 저장 [IJSPLIT]\n\n" +
                "한 도면 안에 도곽이 여러 장 있을 때, 도곽 한 장당 DWG 파일 하나로 나누어 저장합니다.\n\n" +
                "1) [도곽 고르기] 로 기준 도곽과 그 범위를 지정합니다.\n" +
                "2) 파일 이름을 만드는 방식(원본 파일명, 도곽 안 문자 위치, 속성 블록 값)과 저장 위치를 정합니다.\n" +
                "3) [모든 도곽 저장] 또는 [선택 도곽만 저장] 을 누릅니다.",
                "도곽 분할 저장 사용법");
        }

        void Execute(bool onlySelected)
        {
            // Capture runs first so that the job sees the current controls, and they are saved
            // even if a check below fails.
            Capture();
            if (string.IsNullOrEmpty(S.Frame.BlockName)) { Ui.Warn("먼저 [도곽 고르기] 로 기준 도곽을 지정해 주세요.", "PELVOVAN PLOT"); return; }
            // The name-from-source option needs no phrase; the other two cannot run without one of
            // their own kind (text windows or an attribute block), as RefreshPhrase counts it.
            if (S.Basis != 0 && S.Phrase.Mode != (S.Basis == 2 ? "AttrBlock" : "Text")) { Ui.Warn("[이름 문구 지정] 으로 파일 이름에 쓸 문구를 정해 주세요.", "PELVOVAN PLOT"); return; }
            // Only mode 0 needs an explicit folder; the other modes derive it from the source
            // file.
            if (S.SaveMode == 0 && string.IsNullOrWhiteSpace(S.Dir)) { Ui.Warn("저장할 폴더를 지정해 주세요.", "PELVOVAN PLOT"); return; }

            // 고른 도곽만 쪼개는 경우: 창을 숨기고 도곽을 고르게 한다.
            DivdJob job = new DivdJob { S = S };
            if (onlySelected)
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                var picked = new HashSet<string>();

                Ui.WhileHidden<object>(this, delegate
                {
                    PromptSelectionOptions opt = new PromptSelectionOptions();
                    opt.MessageForAdding = "\n저장할 도곽을 선택하세요: ";
                    // The filter lets only INSERT entities be selected, and their handles are kept
                    // as strings in a set, so duplicates collapse.
                    PromptSelectionResult psr = doc.Editor.GetSelection(opt, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") }));
                    if (psr.Status == PromptStatus.OK)
                        foreach (ObjectId id in psr.Value.GetObjectIds()) picked.Add(id.Handle.ToString());
                    return null;
                });
                // An empty or cancelled selection ends the run without a message.
                if (picked.Count == 0) return;

                job.OnlyHandles = picked;
                // In this mode only the active drawing is processed; its list entry is reused when
                // the paths match, otherwise a fresh item is made.
                DwgItem cur = list.Drawings.FirstOrDefault(i => DwgSession.SamePath(i.Path, doc.Name));
                if (cur == null) { cur = new DwgItem(); cur.Path = doc.Name; }
                job.Files.Add(cur);
            }
            else job.Files.AddRange(list.Drawings);

            if (job.Files.Count == 0) { Ui.Warn("대상 도면이 비어 있습니다.", "PELVOVAN PLOT"); return; }

            // The cancel flag is shared by two closures: the progress window's Cancel sets it and
            // job.Cancelled reads it.
            bool cancel = false;
            using (ProgressForm pf = new ProgressForm("도곽 분할 저장"))
            {
                pf.CancelClicked += delegate { cancel = true; };
                job.Cancelled = delegate { return cancel; };
                job.Status = delegate(string t) { pf.SetText(t); };
                pf.Show(this);
                // An exception from the run is turned into an error line, so the progress window
                // still closes and the summary is still shown.
                try { DivdEngine.Run(job); }
                catch (Exception e) { job.Errors.Add(e.Message); }
                pf.Close();
            }

            list.RefreshRows();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("도곽 분할 저장을 마쳤습니다.\n저장한 파일 : " + job.Outputs.Count + "개");
            // Only the first output's folder is shown, even if outputs went to different folders.
            if (job.Outputs.Count > 0) sb.Append("\n" + System.IO.Path.GetDirectoryName(job.Outputs[0]));
            // At most ten errors are listed; the rest are dropped from the message.
            foreach (string e in job.Errors.Take(10)) sb.Append("\n · " + e);
            Ui.Info(sb.ToString(), "도곽 분할 저장");
        }
    }
}
