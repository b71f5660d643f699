/*
 * Edits the registry of list-table frames. The user picks a frame block and its range, then sets
 * how each value of the row is read: the number, the title and up to three others, each from text
 * inside picked windows, from the frame's own attributes, or from an attribute block's values. As
 * in MplRegForm the dialog works on a detached copy in cur; SaveToCur writes the controls back
 * before any pick or preview, and nothing reaches the registry until Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BraroRen
{
    // 목록표 도곽 지정: 도곽 블록, 범위, 번호·제목·기타 값을 읽는 위치 등록.
    public class DtcRegForm : Form
    {
        static readonly string[] RowNames = { "번호", "제목", "기타1", "기타2", "기타3" };

        /// <summary>
        /// The registry shown in the combo; the dialog changes it only in Commit and ResetAll, and
        /// each of those calls reg.Save straight away.
        /// </summary>
        private readonly DtcRegistry reg;
        private readonly Form owner;
        /// <summary>
        /// The copy being edited, or null when no frame is chosen; every value handler returns
        /// early on null and UpdateUi disables the value controls, so no rule can be set without a
        /// frame.
        /// </summary>
        private DtcFrameDef cur;
        /// <summary>
        /// Set by PickNew and cleared by Commit, Cancel and ResetAll; while true, OnCombo ignores
        /// index changes and UpdateUi locks the combo and pick button, so a freshly picked frame is
        /// not swapped out before it is saved or cancelled.
        /// </summary>
        private bool pendingNew;

        private Button bPick, bOk, bCancel, bPrev;
        private ComboBox cb;
        private CheckBox chkNo, chkName, chkOther;
        private NumericUpDown numOther;
        private GroupBox gVal;
        /// <summary>
        /// Holds every control of row k, so UpdateUi can enable or disable a whole row in one pass.
        /// </summary>
        private readonly Control[][] rowCtrls = new Control[5][];
        private readonly Label[] lblMode = new Label[5];
        private readonly TextBox[] txtSep = new TextBox[5];
        private readonly CheckBox[] chkSp = new CheckBox[5];
        private TextBox txtPrev;

        public DtcRegForm(DtcRegistry r, Form own)
        {
            reg = r; owner = own;
            Text = "PELVOVAN PLOT - 목록표 도곽 지정";
            Font = Ui.F;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;

            var top = Ui.Grp(this, "대상 도곽", 12, 8, 660, 64);
            bPick = Ui.Btn(top, "도곽 블록 고르기", 10, 26, 0, 28, (s, e) => PickNew());
            // Entry 0 is the "no frame" placeholder, so entry i stands for reg.Frames[i-1].
            cb = Ui.Cmb(top, bPick.Right + 8, 29, 660 - bPick.Right - 18, new[] { "선택한 도곽 없음" }, 0, true);
            cb.SelectedIndexChanged += (s, e) => OnCombo();

            gVal = Ui.Grp(this, "읽을 값 (도곽 미선택)", 12, 80, 660, 244);
            chkNo = Ui.Chk(gVal, "번호 읽기", 10, 26, 0, true, (s, e) => UpdateUi());
            chkName = Ui.Chk(gVal, "제목 읽기", 120, 26, 0, true, (s, e) => UpdateUi());
            chkOther = Ui.Chk(gVal, "기타 값 읽기", 230, 26, 0, false, (s, e) => UpdateUi());
            var lc = Ui.Lbl(gVal, "개수 :", Ui.After(chkOther, 10), 28, 0, 17, false);
            numOther = Ui.Num(gVal, Ui.After(lc, 6), 25, 50, 3, 1, 3, 0);
            numOther.ValueChanged += (s, e) => UpdateUi();
            Ui.Lbl(gVal, "연결", 512, 56, 0, 17, true);
            for (int k = 0; k < 5; k++)
            {
                // i copies k so that each button lambda captures its own row index rather than the
                // shared loop variable; rows start at y 76 and sit 32 apart.
                int i = k, y = 76 + k * 32;
                var l = Ui.Lbl(gVal, RowNames[k] + " :", 10, y + 5, 50, 17, false);
                var b1 = Ui.Btn(gVal, "문자 위치 찍기", 62, y, 112, 28, (s, e) => SetByText(i));
                var b2 = Ui.Btn(gVal, "도곽 속성값", 178, y, 92, 28, (s, e) => SetByAttr(i, false));
                var b3 = Ui.Btn(gVal, "속성 블록값", 274, y, 92, 28, (s, e) => SetByAttr(i, true));
                lblMode[k] = Ui.Lbl(gVal, "", 372, y + 5, 134, 17, true);
                txtSep[k] = Ui.Txt(gVal, 510, y + 2, 34, "", false);
                chkSp[k] = Ui.Chk(gVal, "공백 없애기", 552, y + 4, 0, false, null);
                rowCtrls[k] = new Control[] { l, b1, b2, b3, lblMode[k], txtSep[k], chkSp[k] };
            }

            bPrev = Ui.Btn(this, "값 확인", 12, 332, 0, 28, (s, e) => Preview());
            txtPrev = Ui.Txt(this, bPrev.Right + 6, 335, 672 - bPrev.Right - 6, "", true);

            var fr = Ui.Frame(this, "목록표 도곽 지정", 684, 368, new[] {
                Ui.Fb("초기화", (s, e) => ResetAll(), false, false, DialogResult.None),
                Ui.Fb("닫기", (s, e) => Close(), false, true, DialogResult.None),
                Ui.Fb("지정 취소", (s, e) => Cancel(), false, true, DialogResult.None),
                Ui.Fb("지정 저장", (s, e) => Commit(), true, true, DialogResult.None) });
            bCancel = fr[2]; bOk = fr[3];

            // cur is still null here, so UpdateUi leaves all value controls, preview, save and
            // cancel disabled.
            FillCombo();
            UpdateUi();
        }

        /// <summary>번호, 제목, 기타1~3 의 읽기 규칙.</summary>
        private NameSpec Spec(int k)
        {
            // k must be 0 to 4, and k 4 reads Others[2], so Others needs at least three entries;
            // LoadFromCur and SaveToCur visit all five rows whatever OtherCount says.
            return k == 0 ? cur.No : k == 1 ? cur.Name : cur.Others[k - 2];
        }

        private void FillCombo()
        {
            cb.Items.Clear();
            cb.Items.Add("선택한 도곽 없음");
            // Items follow reg.Frames order, which keeps combo entry i tied to reg.Frames[i-1] as
            // OnCombo and Commit expect.
            foreach (var f in reg.Frames) cb.Items.Add(f.Geom.BlockName);
            cb.SelectedIndex = 0;
        }

        private void OnCombo()
        {
            if (pendingNew) return;
            // Index 0, or -1 while the list is being refilled, means no frame; otherwise the
            // registry entry is cloned so edits stay off it until Commit.
            cur = (cb.SelectedIndex <= 0) ? null : Clone(reg.Frames[cb.SelectedIndex - 1]);
            LoadFromCur();
            UpdateUi();
        }

        private static DtcFrameDef Clone(DtcFrameDef d)
        {
            // Every member goes through its Copy method, and Others is rebuilt as a new list
            // rather than shared with the source.
            return new DtcFrameDef {
                Geom = d.Geom.Copy(), UseNo = d.UseNo, UseName = d.UseName, UseOther = d.UseOther,
                No = d.No.Copy(), Name = d.Name.Copy(), Others = d.Others.Select(n => n.Copy()).ToList(),
                OtherCount = d.OtherCount };
        }

        private void LoadFromCur()
        {
            // With no frame each row's mode label becomes "지정 안 함"; the checkboxes keep their old
            // states, but UpdateUi disables them.
            if (cur == null) { gVal.Text = "읽을 값 (도곽 미선택)"; txtPrev.Text = ""; ShowModes(); return; }
            gVal.Text = "[" + cur.Geom.BlockName + "] 읽을 값";
            chkNo.Checked = cur.UseNo;
            chkName.Checked = cur.UseName;
            chkOther.Checked = cur.UseOther;
            // The stored count is clamped to 1..3, so a stored 0 shows as 1 and a stored 5 as 3;
            // SaveToCur will then write the clamped number back.
            numOther.Value = Math.Max(1, Math.Min(3, cur.OtherCount));
            for (int k = 0; k < 5; k++)
            {
                txtSep[k].Text = Spec(k).Sep ?? "";
                chkSp[k].Checked = Spec(k).NoSpace;
            }
            ShowModes();
        }

        private void SaveToCur()
        {
            if (cur == null) return;
            cur.UseNo = chkNo.Checked;
            cur.UseName = chkName.Checked;
            cur.UseOther = chkOther.Checked;
            cur.OtherCount = (int)numOther.Value;
            for (int k = 0; k < 5; k++)
            {
                // Separator and space options are saved for all five rows, including rows that are
                // disabled because their value is not read.
                Spec(k).Sep = txtSep[k].Text;
                Spec(k).NoSpace = chkSp[k].Checked;
            }
        }

        private void ShowModes()
        {
            for (int k = 0; k < 5; k++)
            {
                NameSpec n = cur == null ? null : Spec(k);
                // Any mode other than "Text" or "FrameAttr" is shown as an attribute-block rule;
                // for example Tags A and B with TagSep "-" display as "[A-B]".
                lblMode[k].Text = n == null || !n.IsSet ? "지정 안 함"
                    : n.Mode == "Text" ? "문자 " + n.Wins.Count + "곳"
                    : n.Mode == "FrameAttr" ? "속성 [" + string.Join(n.TagSep ?? "", n.Tags) + "]"
                    : n.AttrBlock + " [" + string.Join(n.TagSep ?? "", n.Tags) + "]";
            }
        }

        private void UpdateUi()
        {
            bool on = cur != null;
            chkNo.Enabled = chkName.Enabled = chkOther.Enabled = on;
            numOther.Enabled = on && chkOther.Checked;
            // A row is editable only while its value is read: 기타 rows up to the chosen count.
            bool[] rowOn = { chkNo.Checked, chkName.Checked, chkOther.Checked && numOther.Value >= 1,
                chkOther.Checked && numOther.Value >= 2, chkOther.Checked && numOther.Value >= 3 };
            for (int k = 0; k < 5; k++)
                foreach (Control c in rowCtrls[k]) c.Enabled = on && rowOn[k];
            bPrev.Enabled = on;
            bOk.Enabled = bCancel.Enabled = on;
            // The pick button is disabled only while a picked frame is still pending.
            bPick.Enabled = !on || !pendingNew;
            cb.Enabled = !pendingNew;
        }

        /// <summary>도곽 블록과 그 범위를 고른다. 범위는 블록 좌표로 둔다.</summary>
        private void PickNew()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            DtcFrameDef def = null;
            // def is assigned only after the block and both corners are picked, so cancelling at
            // any prompt leaves def null and the dialog unchanged.
            Ui.WhileHidden<object>(this, () =>
            {
                FramePicker.PickedRef p = FramePicker.PickBlock("도곽(또는 기준 블록)을 선택하세요", null, false);
                if (p == null) return null;
                ed.WriteMessage("\n선택한 도곽 : " + p.Name);
                Point3d p1, p2;
                if (!FramePicker.PickWindow("도곽 범위의 첫 모서리를 클릭",
                        "도곽 범위의 반대쪽 모서리를 클릭", out p1, out p2)) return null;
                Win w = FramePicker.ToLocal(p, p1, p2);
                def = new DtcFrameDef { Geom = new FrameGeom {
                    BlockName = p.Name, Kind = "Block",
                    X1 = w.X1, Y1 = w.Y1, X2 = w.X2, Y2 = w.Y2,
                    SourceFile = Application.DocumentManager.MdiActiveDocument.Name } };
                return null;
            });
            if (def == null) return;
            // A block registered before keeps its value rules; only the range is new.
            DtcFrameDef existing = reg.Frames.FirstOrDefault(f => Frames.NameEq(f.Geom.BlockName, def.Geom.BlockName));
            if (existing != null)
            {
                DtcFrameDef c = Clone(existing);
                // Only the geometry is replaced; the value rules come from the clone of the
                // registered entry.
                c.Geom = def.Geom;
                def = c;
            }
            cur = def;
            // The combo still shows its previous entry; pendingNew stops OnCombo from replacing
            // cur until Commit or Cancel.
            pendingNew = true;
            LoadFromCur();
            UpdateUi();
        }

        /// <summary>도곽 하나를 고르고, 문자가 있는 창을 차례로 찍는다(Enter 로 끝). 새로 찍은 창들이 전의 규칙을 대신한다.</summary>
        private void SetByText(int k)
        {
            if (cur == null) return;
            // Saving the controls first lets the QuickPreview at the end read the separator and
            // space options as currently shown.
            SaveToCur();
            var wins = new List<Win>();
            Ui.WhileHidden<object>(this, () =>
            {
                FramePicker.PickedRef p = FramePicker.PickBlock("도곽을 선택하세요", cur.Geom.BlockName, false);
                if (p == null) return null;
                Point3d a, b;
                // Each loop pass asks for one window and stores it relative to the picked frame;
                // the loop ends once PickWindow returns false.
                while (FramePicker.PickWindow(RowNames[k] + " 문자가 있는 위치의 첫 모서리를 클릭" + (wins.Count > 0 ? " <끝내려면 Enter>" : ""),
                        "문자가 있는 위치의 반대쪽 모서리를 클릭", out a, out b))
                    wins.Add(FramePicker.ToLocal(p, a, b));
                return null;
            });
            // If no window was picked, the row keeps its previous rule unchanged.
            if (wins.Count == 0) return;
            NameSpec n = Spec(k);
            n.Mode = "Text";
            n.Wins = wins;
            // Tags and AttrBlock are cleared so that the row carries only text-window data.
            n.Tags.Clear();
            n.AttrBlock = "";
            ShowModes();
            QuickPreview();
        }

        /// <summary>inner 가 false 면 도곽의 속성, true 면 도곽 안 속성 블록의 속성(도곽에서의 위치를 AX/AY 에).</summary>
        private void SetByAttr(int k, bool inner)
        {
            if (cur == null) return;
            SaveToCur();
            // attrs stays null when a pick is cancelled or the frame has no attributes, and that
            // null stops the method before the tag form opens.
            List<KeyValuePair<string, string>> attrs = null;
            string blockName = "";
            double ax = 0, ay = 0;
            Ui.WhileHidden<object>(this, () =>
            {
                FramePicker.PickedRef p = FramePicker.PickBlock("도곽을 선택하세요", cur.Geom.BlockName, false);
                if (p == null) return null;
                if (!inner)
                {
                    attrs = FramePicker.AttrsOf(p.Id);
                    // An empty attribute list is turned back into null so that the tag form is
                    // never opened with nothing to choose.
                    if (attrs.Count == 0)
                    {
                        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n선택한 도곽에는 속성이 없습니다.");
                        attrs = null;
                    }
                    return null;
                }
                FramePicker.PickedRef q = FramePicker.PickBlock("속성이 들어 있는 블록을 선택하세요", null, true);
                if (q == null) return null;
                attrs = FramePicker.AttrsOf(q.Id);
                blockName = q.Name;
                // rel is the position stored in AX/AY for an attribute-block rule.
                Point3d rel = Point3d.Origin.TransformBy(q.X).TransformBy(p.X.Inverse());
                ax = rel.X; ay = rel.Y;
                return null;
            });
            if (attrs == null) return;
            using (var frm = new AttrTagForm(attrs))
            {
                // The rule changes only when the tag form returns OK; otherwise the row keeps its
                // old rule.
                if (Ui.Show(frm) != DialogResult.OK) return;
                NameSpec n = Spec(k);
                n.Mode = inner ? "AttrBlock" : "FrameAttr";
                n.Tags = frm.Tags;
                n.TagSep = frm.Sep;
                // Windows are emptied; AttrBlock gets the inner block's name, or stays empty for a
                // frame-attribute rule because blockName was never set.
                n.Wins = new List<Win>();
                n.AttrBlock = blockName;
                n.AX = ax; n.AY = ay;
            }
            ShowModes();
            QuickPreview();
        }

        /// <summary>한 도곽에서 읽은 값들을 "번호 = A-101 / 제목 = 배치도" 꼴로.</summary>
        private string Values(Transaction tr, TextIndex idx, ObjectId btr, FrameInst it)
        {
            var parts = new List<string>();
            // Other rows are gated by the saved OtherCount; for example, a count of 2 reads rows 2
            // and 3 and skips row 4, the same rows that UpdateUi enables.
            bool[] use = { cur.UseNo, cur.UseName, cur.UseOther && cur.OtherCount > 0,
                cur.UseOther && cur.OtherCount > 1, cur.UseOther && cur.OtherCount > 2 };
            for (int k = 0; k < 5; k++)
                if (use[k] && Spec(k).IsSet) parts.Add(RowNames[k] + " = " + NameEval.Eval(tr, idx, btr, it, Spec(k)));
            return string.Join(" / ", parts);
        }

        /// <summary>고른 도곽 하나에서 값을 읽어 보인다.</summary>
        private void Preview()
        {
            if (cur == null) { txtPrev.Text = ""; return; }
            SaveToCur();
            FramePicker.PickedRef pr = null;
            Ui.WhileHidden<object>(this, () =>
            {
                pr = FramePicker.PickBlock("값을 확인할 도곽을 선택하세요", cur.Geom.BlockName, false);
                return null;
            });
            if (pr == null) return;
            // Matching on the reference id reads exactly the instance that was picked, not another
            // insert of the same block.
            ReadFirst(x => x.RefId == pr.Id);
        }

        /// <summary>고르지 않고, 처음 찾은 공간의 가장 왼쪽 도곽에서 읽는다.</summary>
        private void QuickPreview()
        {
            ReadFirst(null);
        }

        private void ReadFirst(Func<FrameInst, bool> match)
        {
            // Any exception while reading is shown in the preview box instead of escaping the
            // button handler.
            try
            {
                using (DwgSession s = DwgSession.FromDocument(Application.DocumentManager.MdiActiveDocument, false))
                using (Transaction tr = s.Db.TransactionManager.StartTransaction())
                {
                    // Spaces are tried in the order Spaces returns them, and the first space that
                    // yields a frame ends the search.
                    foreach (DwgSession.SpaceInfo sp in s.Spaces(tr))
                    {
                        List<FrameInst> frs = Frames.Collect(tr, sp.BtrId, sp.Name, sp.IsModel, cur.Geom);
                        // Without a match the frame with the smallest insertion X is used; with
                        // inserts at X 500 and 120, the one at 120 is read.
                        FrameInst it = match != null ? frs.FirstOrDefault(match) : frs.OrderBy(x => x.Ins.X).FirstOrDefault();
                        if (it == null) continue;
                        txtPrev.Text = Values(tr, TextIndex.Build(tr, sp.BtrId), sp.BtrId, it);
                        return;
                    }
                }
                // This is reached only when no space yielded a frame; a picked preview clears the
                // box, while a quick preview leaves the old text.
                if (match != null) txtPrev.Text = "";
            }
            catch (Exception ex) { txtPrev.Text = "오류: " + ex.Message; }
        }

        private void Commit()
        {
            if (cur == null) return;
            SaveToCur();
            // Entries are matched with the same Frames.NameEq test as PickNew; an existing entry
            // is replaced in place, keeping its combo position, and a new one is appended.
            int i = reg.Frames.FindIndex(f => Frames.NameEq(f.Geom.BlockName, cur.Geom.BlockName));
            if (i >= 0) reg.Frames[i] = cur;
            else reg.Frames.Add(cur);
            reg.Save();
            // pendingNew is cleared before FillCombo so that OnCombo reacts to the refill and to
            // the reselection by name below.
            pendingNew = false;
            // The name is read before FillCombo, because resetting the combo to entry 0 can run
            // OnCombo and set cur to null.
            string name = cur.Geom.BlockName;
            FillCombo();
            // Selecting by name runs OnCombo, which makes cur a fresh clone of the entry just
            // saved.
            cb.SelectedItem = name;
            Ui.Info("[" + name + "] 도곽 지정을 저장했습니다.", "목록표 도곽 지정");
        }

        private void Cancel()
        {
            // Unsaved edits in cur are dropped; the registry itself is not touched.
            pendingNew = false;
            cur = null;
            FillCombo();
            LoadFromCur();
            UpdateUi();
        }

        private void ResetAll()
        {
            if (!Ui.Ask("지정한 도곽을 모두 지울까요?", "PELVOVAN PLOT")) return;
            // The whole registry is cleared and saved at once, without waiting for Commit.
            reg.Frames.Clear();
            reg.Save();
            pendingNew = false;
            cur = null;
            FillCombo();
            LoadFromCur();
            UpdateUi();
        }
    }
}
