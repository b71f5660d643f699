/*
 * Helpers shared by several dialogs. They build a row of four order buttons and read back the
 * chosen order, and they make a small pick button with a drawn crosshair. They fill combo boxes
 * with the active drawing's layer or text style names, or with a fixed color list, and turn the
 * chosen names back into drawing values. The two pick helpers prompt for an entity through
 * Ui.WhileHidden and return its layer or text style name, or null. Lookups fall back to layer 0,
 * the current text style or ByLayer when a name is not found.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AcColor = Autodesk.AutoCAD.Colors.Color;
using AcColorMethod = Autodesk.AutoCAD.Colors.ColorMethod;

namespace BraroRen
{
    /// <summary>여러 대화상자가 함께 쓰는 부품: 순서 단추, 기준점 목록, 도면층·색·문자 스타일 고르기.</summary>
    public static class Parts
    {
        /// <summary>FrameInst.KeyPoint 의 기준 0~4 와 같은 순서.</summary>
        public static readonly string[] BasisItems = { "왼쪽 아래 모서리", "왼쪽 위 모서리", "오른쪽 아래 모서리", "오른쪽 위 모서리", "삽입점" };

        /// <summary>색 목록: ByLayer, ByBlock, 그다음 AutoCAD 색 번호 1~7 순서.</summary>
        static readonly string[] ColorItems = { "ByLayer", "ByBlock", "빨강", "노랑", "초록", "하늘", "파랑", "자홍", "흰색" };

        /// <summary>
        /// The tooltips are indexed by the same order number k that is passed to MplForm.OrderIcon.
        /// </summary>
        static readonly string[] OrderTips = { "가로로 읽고 위에서 아래로", "세로로 읽고 왼쪽에서 오른쪽으로 (아래부터)", "세로로 읽고 왼쪽에서 오른쪽으로 (위부터)", "가로로 읽고 아래에서 위로" };

        /// <summary>Frames.Sort 의 순서 0~3 을 그림 단추 네 개로 만든다.</summary>
        public static void OrderRadios(Control p, int x, int y, RadioButton[] arr, int sel, int gap = 6)
        {
            // One ToolTip instance serves all four buttons.
            ToolTip tip = new ToolTip();
            for (int k = 0; k < 4; k++)
            {
                // Button appearance turns each radio into a toggle button. Radios sharing parent p
                // stay mutually exclusive, so at most one of them is checked.
                RadioButton r = new RadioButton
                {
                    Appearance = Appearance.Button, FlatStyle = FlatStyle.Flat, Image = MplForm.OrderIcon(k),
                    Left = x + k * (46 + gap), Top = y - 2, Width = 46, Height = 26, Checked = k == sel, BackColor = Color.White
                };
                r.FlatAppearance.BorderColor = Ui.Edge;
                r.FlatAppearance.CheckedBackColor = Color.FromArgb(255, 232, 184);
                tip.SetToolTip(r, OrderTips[k]);
                p.Controls.Add(r);
                // arr needs at least four slots. OrderOf later reads the chosen order back from
                // it.
                arr[k] = r;
            }
        }

        public static int OrderOf(RadioButton[] arr)
        {
            // FindIndex returns -1 when no button is checked, and Math.Max turns that into order
            // 0.
            return Math.Max(0, Array.FindIndex(arr, r => r != null && r.Checked));
        }

        /// <summary>도면에서 골라 오는 작은 단추(십자 표시).</summary>
        public static Button IconPick(Control p, int x, int y, EventHandler click)
        {
            // The bitmap is not disposed here because the button goes on using it as its image.
            Bitmap bmp = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Pen pen = new Pen(Ui.Navy, 1.4f))
            {
                g.Clear(Color.Transparent);
                g.DrawRectangle(pen, 3, 3, 9, 9);
                // The lines at 7.5 pass through the square's centre (3 + 9/2 = 7.5) and span the
                // full 16-pixel bitmap.
                g.DrawLine(pen, 7.5f, 0, 7.5f, 15);
                g.DrawLine(pen, 0, 7.5f, 15, 7.5f);
            }
            TButton b = new TButton { Left = x, Top = y, Width = 30, Height = 26, Image = bmp };
            b.Click += click;
            p.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// The property is read fresh on each use, so it follows whichever drawing is active. It is
        /// null when no drawing is open.
        /// </summary>
        static Document Doc { get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } }

        /// <summary>
        /// A selector picks the table id, so one routine lists both layers and text styles. The
        /// result is an empty list when no drawing is active.
        /// </summary>
        static List<string> Names(Func<Database, ObjectId> table)
        {
            List<string> l = new List<string>();
            if (Doc == null) return l;
            using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (SymbolTable)tr.GetObject(table(Doc.Database), OpenMode.ForRead))
                    l.Add(((SymbolTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name);
                tr.Commit();
            }
            return l;
        }

        /// <summary>목록을 채우고 sel 을 고른다. 목록에 없는 값이면 덧붙여 고른다.</summary>
        static void Fill(ComboBox cb, IEnumerable<string> items, string sel)
        {
            cb.Items.Clear();
            foreach (string s in items) cb.Items.Add(s);
            // A saved name missing from the table, such as a layer removed since, is appended so
            // that it can still be selected.
            if (!string.IsNullOrEmpty(sel) && !cb.Items.Contains(sel)) cb.Items.Add(sel);
            cb.SelectedItem = sel;
            // Falls back to the first item when sel is null or empty, because nothing could be
            // selected then.
            if (cb.SelectedIndex < 0 && cb.Items.Count > 0) cb.SelectedIndex = 0;
        }

        public static void FillLayers(ComboBox cb, string sel) { Fill(cb, Names(d => d.LayerTableId), sel); }
        public static void FillStyles(ComboBox cb, string sel) { Fill(cb, Names(d => d.TextStyleTableId), sel); }
        public static void FillColors(ComboBox cb, string sel) { Fill(cb, ColorItems, sel); }

        /// <summary>색 이름 → AutoCAD 색. 숫자만 적으면 그 색 번호, 모르는 이름은 ByLayer.</summary>
        public static AcColor ColorOf(string name)
        {
            // The position in ColorItems decides the color. Index 0 (ByLayer) drops to the final
            // return, index 1 is ByBlock, and indexes 2 to 8 become color numbers 1 to 7, so the
            // third item gives color 1.
            int i = Array.IndexOf(ColorItems, name);
            short aci;
            if (i == 1) return AcColor.FromColorIndex(AcColorMethod.ByBlock, 0);
            if (i >= 2) return AcColor.FromColorIndex(AcColorMethod.ByAci, (short)(i - 1));
            // Other text that parses to a number from 1 to 255 is used as a color number. For
            // example, "30" gives color 30, while "0" or "256" fall through to ByLayer.
            if (short.TryParse((name ?? "").Trim(), out aci) && aci >= 1 && aci <= 255) return AcColor.FromColorIndex(AcColorMethod.ByAci, aci);
            return AcColor.FromColorIndex(AcColorMethod.ByLayer, 256);
        }

        public static string LayerOrZero(Database db, Transaction tr, string name)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // Layer 0 exists in every drawing, so it serves as the fallback for an empty or
            // unknown name.
            return !string.IsNullOrEmpty(name) && lt.Has(name) ? name : "0";
        }

        public static ObjectId StyleId(Database db, Transaction tr, string name)
        {
            TextStyleTable st = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            // db.Textstyle is the drawing's current text style, used when the name is empty or
            // unknown.
            return !string.IsNullOrEmpty(name) && st.Has(name) ? st[name] : db.Textstyle;
        }

        /// <summary>도면에서 객체를 하나 골라 그 도면층 이름을 가져온다. 취소하면 null.</summary>
        public static string PickLayerName(Form owner)
        {
            return Ui.WhileHidden(owner, () =>
            {
                PromptEntityResult r = Doc.Editor.GetEntity("\n도면층을 가져올 객체를 선택하세요: ");
                if (r.Status != PromptStatus.OK) return null;
                using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
                    return ((Entity)tr.GetObject(r.ObjectId, OpenMode.ForRead)).Layer;
            });
        }

        /// <summary>도면에서 문자를 하나 골라 그 문자 스타일 이름을 가져온다. 취소하거나 문자가 아니면 null.</summary>
        public static string PickStyleName(Form owner)
        {
            return Ui.WhileHidden(owner, () =>
            {
                PromptEntityResult r = Doc.Editor.GetEntity("\n문자 스타일을 가져올 문자를 선택하세요: ");
                if (r.Status != PromptStatus.OK) return null;
                using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    Entity e = (Entity)tr.GetObject(r.ObjectId, OpenMode.ForRead);
                    // Only single-line and multiline text supply a style. Any other entity leaves
                    // sid null, so the pick reports the problem and returns null.
                    ObjectId sid = e is DBText ? ((DBText)e).TextStyleId : e is MText ? ((MText)e).TextStyleId : ObjectId.Null;
                    if (sid.IsNull) { Doc.Editor.WriteMessage("\n문자 객체가 아닙니다."); return null; }
                    return ((TextStyleTableRecord)tr.GetObject(sid, OpenMode.ForRead)).Name;
                }
            });
        }
    }
}
