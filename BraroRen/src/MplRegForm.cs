/*
 * Edits the registry of plot frames. The user picks a frame block and the window to print, then
 * sets how the front and back parts of each output file name are read: from text inside a picked
 * window, or from attribute values. The dialog always works on a detached copy in cur. LoadFromCur
 * puts that copy into the controls, and SaveToCur writes the controls back before any pick or
 * preview. Nothing reaches the registry until Commit replaces or appends the entry by block name
 * and saves. Each pick hides the dialog through Ui.WhileHidden and passes its result out through
 * captured locals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BraroRen
{
    // 출력 도곽 지정: 도곽 블록, 출력 영역, 파일 이름 규칙 등록.
    public class MplRegForm : Form
    {
        private readonly MplRegistry reg;
        private readonly Form owner;
        /// <summary>
        /// Working copy of the frame being edited, or null when none is selected. It is either a
        /// Clone of a registry entry or a freshly picked definition, so edits never touch
        /// reg.Frames before Commit.
        /// </summary>
        private MplFrameDef cur;
        /// <summary>
        /// True from PickNew until Commit or Cancel. While it is set, the combo is disabled and
        /// OnCombo ignores index changes, so refilling the list cannot drop the unsaved pick.
        /// </summary>
        private bool pendingNew;

        private Button bPick;
        private Button bFront1;
        private Button bFront2;
        private Button bFront3;
        private Button bBack1;
        private Button bBack2;
        private Button bBack3;
        private Button bPrev;
        private Button bOk;
        private Button bCancel;
        private Button bReset;
        private Button bClose;
        private ComboBox cb;
        private CheckBox chkUser;
        private CheckBox chkSpF;
        private CheckBox chkSpB;
        private NumericUpDown numDig;
        private TextBox txtHead;
        private TextBox txtFoot;
        private TextBox txtPrev;
        private GroupBox gName;
        private GroupBox gFront;
        private GroupBox gBack;

        /// <summary>
        /// Builds the fixed-size dialog. The bottom buttons come back from Ui.Frame in the order
        /// they are listed, which is why fr[0] to fr[3] map to reset, close, cancel and save.
        /// </summary>
        public MplRegForm(MplRegistry r, Form own)
        {
            reg = r; owner = own;
            Text = "PELVOVAN PLOT - 출력 도곽 지정";
            Font = Ui.F;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;

            var top = Ui.Grp(this, "대상 도곽", 12, 8, 400, 64);
            bPick = Ui.Btn(top, "도곽 블록 고르기", 10, 26, 0, 28,
                (s,e) => PickNew());
            // Combo entry 0 is always the "no frame" placeholder, so entry i stands for
            // reg.Frames[i-1].
            cb = Ui.Cmb(top, bPick.Right + 8, 29,
                400 - bPick.Right - 8 - 10, new[] {"선택한 도곽 없음"}, 0,
                true);
            cb.SelectedIndexChanged += (s,e) => OnCombo();

            var nm = Ui.Grp(this, "파일 이름 규칙", 12, 80, 400, 326);
            chkUser = Ui.Chk(nm, "파일 이름을 직접 구성", 10, 26, 0, false,
                (s,e) => UpdateUi());
            var lb1 = Ui.Lbl(nm, "자동 이름의 번호 자릿수 :", 28, 54, 0, 17, false);
            numDig = Ui.Num(nm, Ui.After(lb1, 6), 50, 52, 1, 1, 9, 0);

            // 앞부분/뒷부분 분할
            gName = Ui.Grp(nm, "이름 규칙 (도곽 미선택)", 10, 82, 380, 234);
            gFront = Ui.Grp(gName, "앞부분 · 도면 이름", 8, 26, 176, 198);
            // The lambdas read cur.Front or cur.Back when clicked, not when built. They therefore
            // always target the current working copy, and SetByText/SetByAttr return early while
            // cur is null.
            bFront1 = Ui.Btn(gFront, "문자 위치 찍기", 8, 26, 160, 28, (s,e)=>SetByText(cur.Front));
            bFront2 = Ui.Btn(gFront, "도곽 속성값 읽기", 8, 58, 160, 28, (s,e)=>SetByAttr(cur.Front,false));
            bFront3 = Ui.Btn(gFront, "속성 블록값 읽기", 8, 90, 160, 28, (s,e)=>SetByAttr(cur.Front,true));
            var lh = Ui.Lbl(gFront, "앞 문구 :", 8, 136, 0, 17, false);
            txtHead = Ui.Txt(gFront, Ui.After(lh, 6), 132, 160-Ui.After(lh, 6), "", false);
            var lf = Ui.Lbl(gFront, "뒤 문구 :", 8, 166, 0, 17, false);
            txtFoot = Ui.Txt(gFront, Ui.After(lf, 6), 162, 160-Ui.After(lf, 6), "", false);

            gBack = Ui.Grp(gName, "뒷부분 · 도면 번호", 192, 26, 176, 130);
            bBack1 = Ui.Btn(gBack, "문자 위치 찍기", 8, 26, 160, 28, (s,e)=>SetByText(cur.Back));
            bBack2 = Ui.Btn(gBack, "도곽 속성값 읽기", 8, 58, 160, 28, (s,e)=>SetByAttr(cur.Back,false));
            bBack3 = Ui.Btn(gBack, "속성 블록값 읽기", 8, 90, 160, 28, (s,e)=>SetByAttr(cur.Back,true));
            chkSpF = Ui.Chk(gName, "앞부분 공백 없애기", 192, 164, 0, false, null);
            chkSpB = Ui.Chk(gName, "뒷부분 공백 없애기", 192, 190, 0, false, null);

            bPrev = Ui.Btn(this, "이름 확인", 12, 414, 0, 28, (s,e)=>Preview());
            txtPrev = Ui.Txt(this, bPrev.Right + 6, 417, 412-bPrev.Right-6, "", true);

            var fr = Ui.Frame(this, "출력 도곽 지정", 424, 450, new[] {
                Ui.Fb("초기화",(s,e)=>ResetAll(),false,false,DialogResult.None),
                Ui.Fb("닫기",(s,e)=>Close(),false,true,DialogResult.None),
                Ui.Fb("지정 취소",(s,e)=>Cancel(),false,true,DialogResult.None),
                Ui.Fb("지정 저장",(s,e)=>Commit(),true,true,DialogResult.None) });
            bReset = fr[0]; bClose = fr[1]; bCancel = fr[2]; bOk = fr[3];

            // FillCombo sets index 0, which fires OnCombo and leaves cur null before UpdateUi
            // disables the editing controls.
            FillCombo();
            UpdateUi();
        }

        /// <summary>
        /// Rebuilds the list from the registry in order. Setting SelectedIndex to 0 after Clear
        /// changes the index from -1, so OnCombo runs and, unless a pick is pending, resets cur to
        /// null.
        /// </summary>
        private void FillCombo()
        {
            cb.Items.Clear();
            cb.Items.Add("선택한 도곽 없음");
            foreach (var f in reg.Frames) cb.Items.Add(f.Geom.BlockName);
            cb.SelectedIndex = 0;
        }

        private void OnCombo()
        {
            if (pendingNew) return;
            // Index 0 or -1 means no frame. Any other index loads a deep copy, so abandoning an
            // edit leaves the registry entry as it was.
            cur = (cb.SelectedIndex <= 0) ? null : Clone(reg.Frames[cb.SelectedIndex-1]);
            LoadFromCur();
            UpdateUi();
        }

        /// <summary>
        /// Copies the geometry and both name specs through their Copy methods, so the clone shares
        /// no mutable parts with the registry entry.
        /// </summary>
        private static MplFrameDef Clone(MplFrameDef d)
        {
            return new MplFrameDef {
                Geom = d.Geom.Copy(), UserFileName = d.UserFileName,
                IncDigits = d.IncDigits,
                Front = d.Front.Copy(), Back = d.Back.Copy() };
        }

        private void LoadFromCur()
        {
            // With no frame, only the title and the user-name box are reset. The other controls
            // keep their old values, but UpdateUi disables them.
            if (cur == null)
            {
                gName.Text = "이름 규칙 (도곽 미선택)";
                chkUser.Checked = false;
                return;
            }
            gName.Text = "[" + cur.Geom.BlockName + "] 이름 규칙";
            chkUser.Checked = cur.UserFileName;
            // Clamps the stored digit count to the control's 1 to 9 range. For example, 0 shows as
            // 1 and 12 shows as 9.
            numDig.Value = Math.Max(1, Math.Min(9, cur.IncDigits));
            txtHead.Text = cur.Front.Header;
            txtFoot.Text = cur.Front.Footer;
            chkSpF.Checked = cur.Front.NoSpace;
            chkSpB.Checked = cur.Back.NoSpace;
        }

        private void SaveToCur()
        {
            if (cur == null) return;
            cur.UserFileName = chkUser.Checked;
            cur.IncDigits = (int)numDig.Value;
            cur.Front.Header = txtHead.Text;
            cur.Front.Footer = txtFoot.Text;
            cur.Front.NoSpace = chkSpF.Checked;
            cur.Back.NoSpace = chkSpB.Checked;
        }

        private void UpdateUi()
        {
            bool on = cur != null;
            // The name-rule group is enabled only when the user chooses to compose the name. The
            // digit count is enabled only when that box is off.
            chkUser.Enabled = on;
            numDig.Enabled = on && !chkUser.Checked;
            gName.Enabled = on && chkUser.Checked;
            bPrev.Enabled = on;
            bOk.Enabled = bCancel.Enabled = on;
            // Once a new pick is pending, picking again is blocked until it is saved or cancelled.
            bPick.Enabled = !on || !pendingNew;
            cb.Enabled = !pendingNew;
        }

        /// <summary>
        /// Asks for a frame block, then two corners of the print area. ToLocal stores the corners
        /// in the block's own coordinates, so the same window applies to every insert of that
        /// block.
        /// </summary>
        private void PickNew()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            MplFrameDef def = null;
            Ui.WhileHidden<object>(this, () =>
            {
                FramePicker.PickedRef p = FramePicker.PickBlock(
                    "도곽(또는 기준 블록)을 선택하세요", null, false);
                if (p == null) return null;
                ed.WriteMessage("\n선택한 도곽 : " + p.Name);
                Point3d p1, p2;
                if (!FramePicker.PickWindow("출력할 영역의 첫 모서리를 클릭",
                        "출력할 영역의 반대쪽 모서리를 클릭", out p1, out p2)) return null;
                Win w = FramePicker.ToLocal(p, p1, p2);
                def = new MplFrameDef { Geom = new FrameGeom {
                    BlockName = p.Name, Kind = "Block",
                    X1 = w.X1, Y1 = w.Y1, X2 = w.X2, Y2 = w.Y2,
                    SourceFile = Application.DocumentManager.MdiActiveDocument.Name } };
                return null;
            });
            if (def == null) return;

            // If this block is already registered, its naming rules carry over to the new pick. On
            // Commit, the new window replaces the old entry's geometry because the entry is
            // matched by name.
            MplFrameDef existing = reg.Frames.FirstOrDefault(f =>
                Frames.NameEq(f.Geom.BlockName, def.Geom.BlockName));
            if (existing != null)
            {
                def.UserFileName = existing.UserFileName;
                def.IncDigits = existing.IncDigits;
                def.Front = existing.Front.Copy();
                def.Back = existing.Back.Copy();
            }
            // A block seen for the first time starts with user-composed names turned on.
            if (existing == null) def.UserFileName = true;

            cur = def;
            // Setting pendingNew before LoadFromCur keeps the combo from reacting while the
            // controls are refilled.
            pendingNew = true;
            LoadFromCur();
            UpdateUi();
        }

        private void SetByText(NameSpec n)
        {
            if (cur == null) return;
            // Saves the typed header, footer and options into cur first, because QuickPreview
            // builds its name from cur and not from the controls.
            SaveToCur();
            Win pick = null;
            // Only frames named like cur are offered, and the text window is stored in that
            // frame's local coordinates.
            Ui.WhileHidden<object>(this, () =>
            {
                FramePicker.PickedRef p = FramePicker.PickBlock(
                    "도곽을 선택하세요", cur.Geom.BlockName, false);
                if (p == null) return null;
                Point3d a, b;
                if (!FramePicker.PickWindow("문자가 있는 위치의 첫 모서리를 클릭",
                        "문자가 있는 위치의 반대쪽 모서리를 클릭", out a, out b)) return null;
                pick = FramePicker.ToLocal(p, a, b);
                return null;
            });
            if (pick == null) return;
            // Switching to text mode keeps one window and drops any attribute tags and attribute
            // block left from an earlier rule.
            n.Mode = "Text";
            n.Wins = new List<Win> { pick };
            n.Tags.Clear();
            n.AttrBlock = "";
            QuickPreview();
        }

        /// <summary>
        /// With inner false, the tags come from the frame's own attributes. With inner true, they
        /// come from a second block, and its offset from the frame is recorded in AX/AY.
        /// </summary>
        private void SetByAttr(NameSpec n, bool inner)
        {
            if (cur == null) return;
            SaveToCur();
            List<KeyValuePair<string,string>> attrs = null;
            string blockName = "";
            double ax = 0, ay = 0;
            Ui.WhileHidden<object>(this, () =>
            {
                FramePicker.PickedRef p = FramePicker.PickBlock(
                    "도곽을 선택하세요", cur.Geom.BlockName, false);
                if (p == null) return null;
                if (!inner)
                {
                    attrs = FramePicker.AttrsOf(p.Id);
                    // A frame with no attributes sets attrs to null, so the method stops after the
                    // message without changing the spec.
                    if (attrs.Count == 0)
                    {
                        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                            "\n선택한 도곽에는 속성이 없습니다.");
                        attrs = null;
                    }
                    return null;
                }
                FramePicker.PickedRef q = FramePicker.PickBlock(
                    "속성이 들어 있는 블록을 선택하세요", null, true);
                if (q == null) return null;
                attrs = FramePicker.AttrsOf(q.Id);
                blockName = q.Name;
                // The inner block's origin is mapped to world coordinates and then into the
                // frame's local coordinates. For an unrotated frame at unit scale inserted at
                // (100,0) and an attribute block at (150,20), AX and AY become 50 and 20.
                Point3d rel = Point3d.Origin.TransformBy(q.X).TransformBy(p.X.Inverse());
                ax = rel.X; ay = rel.Y;
                return null;
            });
            if (attrs == null) return;

            // The spec changes only if the tag dialog ends with OK. For a frame-attribute rule,
            // AttrBlock stays empty and AX/AY stay 0.
            using (var frm = new AttrTagForm(attrs))
            {
                if (Ui.Show(frm) != DialogResult.OK) return;
                n.Mode = inner ? "AttrBlock" : "FrameAttr";
                n.Tags = frm.Tags;
                n.TagSep = frm.Sep;
                n.Wins = new List<Win>();
                n.AttrBlock = blockName;
                n.AX = ax; n.AY = ay;
            }
            QuickPreview();
        }

        /// <summary>
        /// Evaluates the name for one frame the user picks. It scans each space until a collected
        /// frame has the picked reference id, and clears the box if none matches.
        /// </summary>
        private void Preview()
        {
            if (cur == null) { txtPrev.Text = ""; return; }
            SaveToCur();
            FramePicker.PickedRef pr = null;
            Ui.WhileHidden<object>(this, () =>
            {
                pr = FramePicker.PickBlock("이름을 확인할 도곽을 선택하세요",
                    cur.Geom.BlockName, false);
                return null;
            });
            if (pr == null) return;
            try
            {
                using (DwgSession s = DwgSession.FromDocument(
                    Application.DocumentManager.MdiActiveDocument, false))
                using (Transaction tr = s.Db.TransactionManager.StartTransaction())
                {
                    foreach (DwgSession.SpaceInfo sp in s.Spaces(tr))
                    {
                        List<FrameInst> frs = Frames.Collect(tr, sp.BtrId, sp.Name,
                            sp.IsModel, cur.Geom);
                        FrameInst it = frs.FirstOrDefault(x => x.RefId == pr.Id);
                        if (it == null) continue;
                        TextIndex idx = TextIndex.Build(tr, sp.BtrId);
                        string f = NameEval.Eval(tr, idx, sp.BtrId, it, cur.Front);
                        string b = NameEval.Eval(tr, idx, sp.BtrId, it, cur.Back);
                        // Header and footer wrap the front part only when the front rule is set.
                        // The back part is appended with no separator. For example, "A-", "PLAN",
                        // "" and "001" give "A-PLAN001".
                        string frontPart = cur.Front.IsSet
                            ? cur.Front.Header + f + cur.Front.Footer : "";
                        txtPrev.Text = frontPart + b;
                        return;
                    }
                }
                txtPrev.Text = "";
            }
            catch (System.Exception ex) { txtPrev.Text = "오류: " + ex.Message; }
        }

        /// <summary>
        /// Runs without a pick: it uses the leftmost frame (smallest insertion X) of the first
        /// space that holds any. Errors are swallowed, and if no frame is found the box keeps its
        /// previous text.
        /// </summary>
        private void QuickPreview()
        {
            try
            {
                using (DwgSession s = DwgSession.FromDocument(
                    Application.DocumentManager.MdiActiveDocument, false))
                using (Transaction tr = s.Db.TransactionManager.StartTransaction())
                {
                    foreach (DwgSession.SpaceInfo sp in s.Spaces(tr))
                    {
                        List<FrameInst> frs = Frames.Collect(tr, sp.BtrId, sp.Name,
                            sp.IsModel, cur.Geom);
                        if (frs.Count == 0) continue;
                        FrameInst it = frs.OrderBy(x => x.Ins.X).First();
                        TextIndex idx = TextIndex.Build(tr, sp.BtrId);
                        string f = NameEval.Eval(tr, idx, sp.BtrId, it, cur.Front);
                        string b = NameEval.Eval(tr, idx, sp.BtrId, it, cur.Back);
                        string frontPart = cur.Front.IsSet
                            ? cur.Front.Header + f + cur.Front.Footer : "";
                        txtPrev.Text = frontPart + b;
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces the entry with the same block name or appends a new one, then saves at once.
        /// </summary>
        private void Commit()
        {
            if (cur == null) return;
            SaveToCur();
            int i = reg.Frames.FindIndex(f =>
                Frames.NameEq(f.Geom.BlockName, cur.Geom.BlockName));
            if (i >= 0) reg.Frames[i] = cur;
            else reg.Frames.Add(cur);
            reg.Save();
            // pendingNew is cleared before the list is refilled so that OnCombo runs again.
            // Reselecting by name then loads a fresh clone of the saved entry into cur.
            pendingNew = false;
            string name = cur.Geom.BlockName;
            FillCombo();
            cb.SelectedItem = name;
            Ui.Info("[" + name + "] 도곽 지정을 저장했습니다.", "출력 도곽 지정");
        }

        /// <summary>
        /// Drops the working copy without writing anything. The registry keeps whatever was last
        /// saved.
        /// </summary>
        private void Cancel()
        {
            pendingNew = false;
            cur = null;
            FillCombo();
            LoadFromCur();
            UpdateUi();
        }

        private void ResetAll()
        {
            // After confirmation, every registered frame is removed and the empty registry is
            // saved immediately.
            if (!Ui.Ask("지정한 도곽을 모두 지울까요?", "PELVOVAN PLOT")) return;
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
