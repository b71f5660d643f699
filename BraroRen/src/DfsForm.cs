/*
 * Measures a drawing frame in the active AutoCAD drawing and shows the plot scale 1 : N that fits
 * it on the chosen ISO paper size and orientation. The size can come from two picked corners or
 * from a picked block or external reference. Both pick methods hide the dialog while picking,
 * store the result in captured locals, and call ShowScale once the dialog is back. ShowScale reads
 * the checked size button and the orientation, fills the result box through Scale, and echoes the
 * result to the command line. Changing orientation only relabels the size buttons. SizeMm always
 * stays in landscape order, and Scale picks which side to use.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.Geometry;

#pragma warning disable CS0168

namespace BraroRen
{
    /// <summary>
    /// 도곽 축척 조회.  도곽의 가로·세로를 재고 선택한 용지 크기에 대한 출력 배율을 계산한다.
    /// </summary>
    public class DfsForm : Form
    {
        /// <summary>
        /// Builds every control at fixed 96-DPI pixel positions. The dialog opens with landscape
        /// and A3 checked, which matches the initial LandLabel captions.
        /// </summary>
        public DfsForm()
        {
            Text = "PELVOVAN PLOT - 도곽 축척 조회";
            Font = Ui.F;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new SizeF(96, 96);
            // With a 96 DPI baseline, the hard-coded coordinates are scaled on higher-DPI screens
            // instead of overlapping.
            AutoScaleMode = AutoScaleMode.Dpi;

            Section gPaper = Ui.Grp(this, "용지 방향", 12, 8, 266, 62);

            // 용지 방향
            rbH = ToggleBtn(gPaper, "가로", 10, 28, 118, true);
            rbV = ToggleBtn(gPaper, "세로", 134, 28, 118, false);

            Section gSize = Ui.Grp(this, "용지 크기", 12, 78, 266, 124);

            // 용지 크기 — 2열로 벌려 놓아 글자가 잘리지 않게 한다.
            for (int i = 0; i < 5; i++)
            {
                // Two columns of five buttons, so index 3 (A3) sits at column 1, row 1, x 136, y 58.
                int col = i % 2, row = i / 2;
                rbSize[i] = ToggleBtn(gSize, LandLabel[i], 10 + col * 126, 28 + row * 30, 120, i == 3);
            }
            // 용지 방향에 따라 용지 크기 표기를 바꾼다
            rbH.CheckedChanged += delegate { UpdateLabels(); };
            // Switching orientation raises CheckedChanged on both buttons, so UpdateLabels runs
            // twice. It only reassigns captions, so the repeat is harmless.
            rbV.CheckedChanged += delegate { UpdateLabels(); };

            // 도곽 측정
            Section gWay = Ui.Grp(this, "측정 방법", 290, 8, 170, 100);
            Ui.Btn(gWay, "두 점으로 재기", 10, 28, 150, 30, delegate { PickTwo(); });
            Ui.Btn(gWay, "도곽 객체 고르기", 10, 62, 150, 30, delegate { PickObj(); });

            // 출력 배율
            Section gRes = Ui.Grp(this, "출력 배율", 290, 116, 170, 86);
            System.Windows.Forms.Label lblR = Ui.Lbl(gRes, "1 :", 10, 44, 22, 17);
            // The box starts 2 px after the "1 :" label, and its width is worked out so its right
            // edge sits 10 px inside the 170 px wide group.
            txtRes = Ui.Txt(gRes, Ui.After(lblR, 2), 36, 170 - Ui.After(lblR, 2) - 10, "", true);
            txtRes.Font = Ui.FT;
            Ui.Frame(this, "도곽 축척 조회", 472, 210,
                Ui.Fb("사용법", delegate { Ui.Info("도곽 축척 조회 [IJSCALE]\n\n" +
                        "선택한 도곽 크기에 맞는 용지별 출력 배율을 알려 줍니다.\n" +
                        "1) 용지 방향(가로/세로)과 용지 크기를 고릅니다.\n" +
                        "2) [두 점으로 재기] 나 [도곽 객체 고르기] 로 도곽 크기를 지정합니다.\n" +
                        "3) 출력 배율(1 : N)이 오른쪽 아래 칸에 표시됩니다.", "도곽 축척 조회 사용법"); }),
                Ui.Fb("닫기", delegate { Close(); }, false, true));
        }

        /// <summary>단일 선택 단추 — 행마다 하나만 눌려 있어야 한다.</summary>
        private RadioButton ToggleBtn(Control p, string text, int x, int y, int w, bool chk)
        {
            return Ui.Toggle(p, text, x, y, w, 26, chk);
        }

        /// <summary>
        /// Index i means the same paper in rbSize, LandLabel, PortLabel and SizeMm: 0 is A0 through
        /// 4 is A4.
        /// </summary>
        private readonly RadioButton[] rbSize = new RadioButton[5];
        private RadioButton rbH, rbV;
        private TextBox txtRes;

        // 용지 방향에 따른 표기 — 실제 용지 치수
        private static readonly string[] LandLabel = { "A0 (1,189 × 841)", "A1 (841 × 594)",
                                                       "A2 (594 × 420)", "A3 (420 × 297)", "A4 (297 × 210)" };
        /// <summary>
        /// Gives the same papers with width and height swapped. These strings are captions only,
        /// and the arithmetic always uses SizeMm.
        /// </summary>
        private static readonly string[] PortLabel = { "A0 (841 × 1,189)", "A1 (594 × 841)",
                                                       "A2 (420 × 594)", "A3 (297 × 420)", "A4 (210 × 297)" };
        // 출력 치수(가로×세로) mm
        private static readonly double[][] SizeMm =
        {
            new double[] { 1189, 841 }, new double[] { 841, 594 }, new double[] { 594, 420 },
            new double[] { 420, 297 }, new double[] { 297, 210 }
        };

        /// <summary>
        /// This is -1 when no size button is checked, and ShowScale then shows nothing.
        /// </summary>
        private int SizeIndex
        {
            // FindIndex returns the first checked button, or -1 when none is checked.
            get { return Array.FindIndex(rbSize, r => r.Checked); }
        }

        private void UpdateLabels()
        {
            // Relies on both label arrays having at least as many entries as rbSize, which is
            // five.
            string[] t = rbH.Checked ? LandLabel : PortLabel;
            for (int i = 0; i < rbSize.Length; i++)
            {
                rbSize[i].Text = t[i];
            }
        }

        /// <summary>도곽 크기와 용지에 맞는 출력 배율.</summary>
        public static double Scale(double w, double h, int sizeIdx, bool landscape)
        {
            // Landscape divides the frame's short side by the paper's short side, and portrait
            // divides its long side by the paper's long side. Which of w or h is larger does not
            // matter. Example: w 594500, h 420500 on A0 gives 420500 / 841 = 500 landscape and
            // 594500 / 1189 = 500 portrait. sizeIdx must be 0 to 4.
            double lo = Math.Min(w, h), hi = Math.Max(w, h);
            // 가로는 짧은 변 / 용지 세로, 세로는 긴 변 / 용지 가로
            return landscape ? lo / SizeMm[sizeIdx][1] : hi / SizeMm[sizeIdx][0];
        }

        private void ShowScale(double w, double h)
        {
            int i = SizeIndex;
            // Without a checked size nothing is computed and the old result stays in the box.
            if (i < 0) return;
            double s = Scale(w, h, i, rbH.Checked);
            txtRes.Text = Util.Fmt(s, 4);
            // The command-line echo is best effort. Any failure, such as no active document, is
            // swallowed after the result box has already been filled. The echo reuses txtRes.Text
            // so both show the same figure.
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document d =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                d.Editor.WriteMessage("\n도곽 크기 " + Util.Fmt(w, 3) + " x " + Util.Fmt(h, 3) + "  →  "
                    + (rbH.Checked ? LandLabel : PortLabel)[i] + " " + (rbH.Checked ? "가로" : "세로")
                    + " 출력 배율 1 : " + txtRes.Text + "\n");
            }
            catch { }
        }

        /// <summary>
        /// 블록·외부 참조 안 객체들의 범위에 참조의 X·Y 축척을 곱한 도곽의 가로·세로.
        /// </summary>
        public static bool BlockSize(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.BlockReference br, out double w, out double h)
        {
            // On every failure path the outputs stay 0, 0.
            w = h = 0;
            try
            {
                // 내부 BLOCK이면 그 안 객체, 외부 참조이면 외부 도면의 모형 공간을 잰다.
                Autodesk.AutoCAD.DatabaseServices.BlockTableRecord src =
                    (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(br.BlockTableRecord,
                        Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);

                // The sentinels are replaced by the first entity that yields extents. If none
                // does, any stays false.
                double x1 = double.MaxValue, y1 = double.MaxValue, x2 = double.MinValue, y2 = double.MinValue;
                bool any = false;
                // Accumulates into the shared bounds in the definition's own coordinates.
                // Non-entities are skipped, and so is each entity whose GeometricExtents throws,
                // so one bad object does not void the whole measurement.
                Action<Autodesk.AutoCAD.DatabaseServices.Transaction,
                       Autodesk.AutoCAD.DatabaseServices.BlockTableRecord> acc =
                    delegate (Autodesk.AutoCAD.DatabaseServices.Transaction t,
                              Autodesk.AutoCAD.DatabaseServices.BlockTableRecord b)
                {
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in b)
                    {
                        try
                        {
                            Autodesk.AutoCAD.DatabaseServices.Entity e =
                                t.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                    as Autodesk.AutoCAD.DatabaseServices.Entity;
                            if (e == null) continue;
                            Autodesk.AutoCAD.DatabaseServices.Extents3d ex = e.GeometricExtents;
                            x1 = Math.Min(x1, ex.MinPoint.X);
                            y1 = Math.Min(y1, ex.MinPoint.Y);
                            x2 = Math.Max(x2, ex.MaxPoint.X);
                            y2 = Math.Max(y2, ex.MaxPoint.Y);
                            any = true;
                        }
                        catch { }
                    }
                };
                if (src.IsFromExternalReference)
                {
                    // 참조에 묶인 도면에서 직접 열어 읽는다.
                    Autodesk.AutoCAD.DatabaseServices.Database xdb = src.GetXrefDatabase(false);
                    if (xdb != null)
                        using (Autodesk.AutoCAD.DatabaseServices.Transaction xt = xdb.TransactionManager.StartTransaction())
                        {
                            acc(xt, (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)xt.GetObject(
                                Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(xdb),
                                Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead));
                            // The transaction only reads, so committing just closes it cleanly.
                            xt.Commit();
                        }
                }
                else acc(tr, src);

                if (!any) return false;
                // The lengths of the block transform's X and Y axes are the absolute scale
                // factors. Mirroring still gives a positive size, and rotation is ignored.
                // Example: a definition 841 wide at X scale 100 gives 84100.
                Autodesk.AutoCAD.Geometry.CoordinateSystem3d cs = br.BlockTransform.CoordinateSystem3d;
                w = (x2 - x1) * cs.Xaxis.Length;
                h = (y2 - y1) * cs.Yaxis.Length;
                // A degenerate result, such as a single straight line with zero height, counts as
                // failure so the caller can fall back.
                return w > 0 && h > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Width and height are absolute coordinate differences, so the order of the two corners
        /// does not matter.
        /// </summary>
        private void PickTwo()
        {
            // 화면에서 재는 동안 창을 숨겼다가 돌아온다
            double w = 0, h = 0; bool ok = false;
            // w, h and ok are captured by the delegate, and ShowScale runs only after the dialog is
            // shown again.
            Ui.WhileHidden<object>(this, delegate
            {
                Point3d a, b;
                if (FramePicker.PickWindow("도곽의 첫 모서리를 클릭", "도곽의 반대쪽 모서리를 클릭", out a, out b))
                {
                    w = Math.Abs(a.X - b.X); h = Math.Abs(a.Y - b.Y);
                    ok = true;
                }
                return null;
            });
            // If the pick is cancelled, ok stays false and the previous result is left untouched.
            if (ok) ShowScale(w, h);
        }

        private void PickObj()
        {
            double w = 0, h = 0; bool ok = false;
            Ui.WhileHidden<object>(this, delegate
            {
                Autodesk.AutoCAD.ApplicationServices.Document d =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                FramePicker.PickedRef pr = FramePicker.PickBlock("도곽(블록 또는 외부참조)을 선택하세요", null, false);
                // A null result means nothing was picked, and ok stays false.
                if (pr == null) return null;
                // The document is locked around the read transaction because the access starts
                // from the dialog's event handler.
                using (d.LockDocument())
                using (Autodesk.AutoCAD.DatabaseServices.Transaction t = d.Database.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.BlockReference br =
                        (Autodesk.AutoCAD.DatabaseServices.BlockReference)t.GetObject(pr.Id,
                            Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    // Fallback: the reference's own axis-aligned extents. For a rotated frame
                    // these are larger than the frame's real sides.
                    if (!BlockSize(t, br, out w, out h))
                    {
                        Autodesk.AutoCAD.DatabaseServices.Extents3d ex = br.GeometricExtents;
                        w = ex.MaxPoint.X - ex.MinPoint.X;
                        h = ex.MaxPoint.Y - ex.MinPoint.Y;
                    }
                    // The transaction is never committed. It only read objects, so disposing it
                    // loses nothing.
                    ok = true;
                }
                return null;
            });
            if (ok) ShowScale(w, h);
        }
    }
}
