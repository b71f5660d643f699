/*
 * Two dialogs write the user's choices back for the caller. AdnNameForm edits the AdnFrameDef it
 * is given. The user first clicks a point in the drawing while the dialog is hidden, and that
 * point is stored in the frame's own coordinates. Apply then copies the text settings into the
 * same object. AdnAttrForm lists a block's attribute tags with their current values and lets the
 * user assign a selected tag to the number, file name or scale role. In both dialogs the caller
 * reads the results only after DialogResult is OK.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace BraroRen
{
    /// <summary>도면 이름 표시 설정</summary>
    public class AdnNameForm : Form
    {
        /// <summary>
        /// The caller's definition is written in place, not copied. A successful pick stores NameX
        /// and NameY at once, so they stay changed even if the dialog is then cancelled.
        /// </summary>
        private readonly AdnFrameDef d;
        /// <summary>
        /// X maps frame coordinates into the drawing, so its inverse turns a clicked point back
        /// into a position relative to the frame.
        /// </summary>
        private readonly FramePicker.PickedRef pr;
        private CheckBox cFull, cField, cExt;
        private ComboBox cLayer, cColor, cFont, cJust, cAng;
        private TextBox tH, tW;
        private Label lblPt;
        /// <summary>
        /// This becomes true only after a point prompt returns OK and is never reset. Done refuses
        /// to apply until it is set.
        /// </summary>
        private bool picked;

        public AdnNameForm(AdnFrameDef def, FramePicker.PickedRef p)
        {
            d = def;
            pr = p;
            Text = "PELVOVAN PLOT - 도면 이름 표시";
            Font = Ui.F;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;

            var g1 = Ui.Grp(this, "표시 위치", 12, 8, 336, 92);
            Ui.Btn(g1, "위치 찍기", 10, 28, 316, 30, (s, e) => PickPt());
            lblPt = Ui.Lbl(g1, "아직 위치를 찍지 않았습니다.", 10, 66, 316, 17, true);

            var g2 = Ui.Grp(this, "표시 방식", 12, 108, 336, 84);
            cFull = Ui.Chk(g2, "폴더 경로까지 함께 쓰기", 10, 28, 0, false);
            cField = Ui.Chk(g2, "필드(자동 갱신)로 넣기", 10, 54, 0, true);
            cExt = Ui.Chk(g2, "확장자까지 쓰기", Ui.After(cField, 20), 54, 0, false);

            var g3 = Ui.Grp(this, "글자 모양", 12, 200, 336, 200);
            Ui.Lbl(g3, "도면층 :", 10, 30, 78, 17, false);
            cLayer = Ui.Cmb(g3, 92, 26, 220, null, 0, true);
            Parts.FillLayers(cLayer, "0");
            Ui.Lbl(g3, "색 :", 10, 58, 78, 17, false);
            cColor = Ui.Cmb(g3, 92, 54, 220, null, 0, true);
            Parts.FillColors(cColor, "ByLayer");
            Ui.Lbl(g3, "높이 :", 10, 86, 78, 17, false);
            tH = Ui.Txt(g3, 92, 82, 80, "150", false);
            Ui.Lbl(g3, "폭 비율 :", 184, 86, 60, 17, false);
            tW = Ui.Txt(g3, 248, 82, 64, "1", false);
            Ui.Lbl(g3, "문자 스타일 :", 10, 114, 78, 17, false);
            cFont = Ui.Cmb(g3, 92, 110, 220, null, 0, true);
            Parts.FillStyles(cFont, "Standard");
            Ui.Lbl(g3, "맞춤 :", 10, 142, 78, 17, false);
            cJust = Ui.Cmb(g3, 92, 138, 120, AdnEngine.JustItems, 0, true);
            Ui.Lbl(g3, "각도 :", 10, 170, 78, 17, false);
            cAng = Ui.Cmb(g3, 92, 166, 120, AdnEngine.AngleItems, 0, true);

            // Cancel closes through its DialogResult. Apply runs Done, which sets OK itself only
            // when the input is complete.
            Ui.Frame(this, "도면 이름 표시 설정", 360, 408, new[]
            {
                Ui.Fb("취소", null, false, true, DialogResult.Cancel),
                Ui.Fb("적용", (s, e) => Done(), true, true)
            });
        }

        private void PickPt()
        {
            // ★ 창이 사라진 뒤 찍습니다 — 그리고 그 도면의 좌표계(UCS)로 읽어
            // 도곽 기준 좌표로 바꿉니다. 좌표계를 무시하면 위치가 틀어집니다.
            Ui.WhileHidden<object>(this, () =>
            {
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                // GetPoint returns the point in the current UCS, not in world coordinates.
                PromptPointResult res = ed.GetPoint("\n도면 이름을 넣을 위치를 클릭하세요: ");
                if (res.Status == PromptStatus.OK)
                {
                    // This converts to world coordinates first, so a rotated or moved UCS does not
                    // shift the stored position.
                    Point3d wcsPt = res.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                    // Example: with a frame transform that only translates by (1000, 500), a world
                    // click at (1150, 520) stores NameX = 150 and NameY = 20.
                    Point3d fpt = wcsPt.TransformBy(pr.X.Inverse());
                    d.NameX = fpt.X;
                    d.NameY = fpt.Y;
                    picked = true;
                }
                return null;
            });
            // A cancelled pick keeps the previous label text, which also keeps the last confirmed
            // position shown.
            lblPt.Text = picked
                ? "위치 지정됨 (도곽 기준 " + Util.Fmt(d.NameX, 2) + ", " + Util.Fmt(d.NameY, 2) + ")"
                : lblPt.Text;
        }

        private void Done()
        {
            if (!picked)
            {
                Ui.Warn("먼저 [위치 찍기] 로 이름을 넣을 곳을 클릭해 주세요.", "PELVOVAN PLOT");
                return;
            }
            d.NameFull = cFull.Checked;
            d.NameField = cField.Checked;
            d.NameExt = cExt.Checked;
            // Each fallback matches the default offered when the dialog opened and applies only if
            // a combo box has no selection.
            d.NameLayer = cLayer.SelectedItem as string ?? "0";
            d.NameColor = cColor.SelectedItem as string ?? "ByLayer";
            // The second arguments are the same values the text boxes start with.
            d.NameHeight = Util.ParseDouble(tH.Text, 150d);
            d.NameWidth = Util.ParseDouble(tW.Text, 1d);
            d.NameStyle = cFont.SelectedItem as string ?? "Standard";
            d.NameJust = cJust.SelectedItem as string ?? "왼쪽";
            d.NameAngle = cAng.SelectedItem as string ?? "0°";
            // DialogResult is set last, so the dialog closes as OK only after every field of d has
            // been written.
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>속성 블록 도곽 지정 — 어떤 태그가 무엇인지 직접 고릅니다.</summary>
    public class AdnAttrForm : Form
    {
        private ListView lv;
        /// <summary>
        /// An empty string means no tag is assigned. The caller reads these public fields after OK.
        /// </summary>
        public string NoTag = "";
        public string NameTag = "";
        public string ScaleTag = "";
        private Label l1, l2, l3;

        public AdnAttrForm(List<KeyValuePair<string, string>> attrs)
        {
            Text = "PELVOVAN PLOT - 속성 블록 도곽 지정";
            Font = Ui.F;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;

            Ui.Lbl(this, "목록에서 태그를 고른 뒤, 아래 버튼으로 용도를 정해 주세요.",
                12, 10, 0, 17, true);
            // MultiSelect is off, so at most one tag is selected when a role button is pressed.
            lv = new ListView
            {
                Left = 12, Top = 34, Width = 392, Height = 178,
                View = View.Details, FullRowSelect = true, GridLines = false,
                HideSelection = false, MultiSelect = false, Font = Ui.F
            };
            lv.Columns.Add("태그", 150);
            lv.Columns.Add("현재 값", 224);
            foreach (var kv in attrs)
            {
                var it = new ListViewItem(kv.Key);
                it.SubItems.Add(Util.PlainText(kv.Value));
                lv.Items.Add(it);
            }
            Controls.Add(lv);

            var g = Ui.Grp(this, "태그 용도", 12, 222, 392, 126);
            Ui.Btn(g, "번호 태그로 지정", 10, 28, 160, 26, (s, e) =>
            {
                // If nothing is selected, Sel returns an empty string, so the click clears this
                // role. Nothing stops the same tag from being given to more than one role.
                NoTag = Sel(); l1.Text = "번호 : " + NoTag;
            });
            // The label is created after the button, but the handler reads the field only when
            // clicked, by which time l1 exists.
            l1 = Ui.Lbl(g, "번호 : (필수)", 180, 32, 200, 17, false);
            Ui.Btn(g, "파일 이름 태그로 지정", 10, 58, 160, 26, (s, e) =>
            {
                NameTag = Sel(); l2.Text = "파일 이름 : " + NameTag;
            });
            l2 = Ui.Lbl(g, "파일 이름 : (선택)", 180, 62, 200, 17, false);
            Ui.Btn(g, "도곽 축척 태그로 지정", 10, 88, 160, 26, (s, e) =>
            {
                ScaleTag = Sel(); l3.Text = "도곽 축척 : " + ScaleTag;
            });
            l3 = Ui.Lbl(g, "도곽 축척 : (선택)", 180, 92, 200, 17, false);

            Ui.Frame(this, "속성 블록 도곽 지정", 416, 356, new[]
            {
                Ui.Fb("취소", null, false, true, DialogResult.Cancel),
                Ui.Fb("확인", (s, e) =>
                {
                    // Only the number tag is required. The file name and scale tags may stay
                    // empty.
                    if (string.IsNullOrEmpty(NoTag))
                    { Ui.Warn("번호를 넣을 태그를 먼저 지정해 주세요.",
                        "PELVOVAN PLOT"); return; }
                    DialogResult = DialogResult.OK;
                }, true, true)
            });
        }

        private string Sel()
        {
            return lv.SelectedItems.Count > 0 ? lv.SelectedItems[0].Text : "";
        }
    }
}
