/*
 * Tests plotting. MplEngine.Analyze turns a drawing's registered frames into pages with windows,
 * names and an order; Run plots them and can merge the PDFs; Extension and MakeSettings derive the
 * output extension and the plot rotation. Reg and Job build the registration and job as the
 * dialogs would, and Pages reads back from each PDF's text what every page plotted. ColorOf and
 * Views inspect the open drawing after a run. The last tests drive the drawing list control and
 * MplForm directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using AcColor = Autodesk.AutoCAD.Colors.Color;

namespace BraroRen.Tests
{
    public class MplTests
    {
        /// <summary>The FRAME registration as MplRegForm saves it: print window 0,0-420,297, front part from the title text window.</summary>
        static MplRegistry Reg(bool userName = true)
        {
            // The front part of the name comes from the title window; userName false gives a
            // definition whose names fall back to the drawing name and a sequence.
            var d = new MplFrameDef { UserFileName = userName, Geom = new FrameGeom { BlockName = "FRAME", Kind = "Block", X1 = 0, Y1 = 0, X2 = 420, Y2 = 297 } };
            d.Front.Mode = "Text"; d.Front.Wins.Add(new Win { X1 = 220, Y1 = 50, X2 = 420, Y2 = 70 });
            var r = new MplRegistry(); r.Frames.Add(d); return r;
        }

        /// <summary>A job as MplForm.MakeJob builds it, for one drawing with the given plot style.</summary>
        static MplJob Job(string dwg, MplSettings s, string style = "monochrome.ctb")
        {
            var j = new MplJob { S = s, Reg = Reg() };
            j.Files.Add(new DwgItem { Path = dwg, Col2 = style });
            return j;
        }

        /// <summary>What each page of a stand-in PDF plots: its "Window: ..." or "View: ..." line.</summary>
        static List<string> Pages(string pdf)
        {
            // Each page's text follows a "(Layout: " marker. The next line holds the plotted area
            // as a string operand, so the leading parenthesis and the trailing ") Tj" are cut off
            // and escaped parentheses are restored.
            return File.ReadAllText(pdf).Split(new[] { "(Layout: " }, StringSplitOptions.None).Skip(1).Select(c => c.Split('\n')[1])
                .Select(l => l.Substring(1, l.LastIndexOf(") Tj") - 1).Replace("\\(", "(").Replace("\\)", ")")).ToList();
        }

        static string Dir(string dwg) { return Path.GetDirectoryName(dwg); }

        static AcColor ColorOf(ObjectId id)
        {
            // Opens its own transaction on the entity's database, so the colour is read as it
            // stands at that moment, even in the middle of a plot.
            using (Transaction tr = id.Database.TransactionManager.StartTransaction())
                return ((Entity)tr.GetObject(id, OpenMode.ForRead)).Color;
        }

        static int Views(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
                return ((ViewTable)tr.GetObject(db.ViewTableId, OpenMode.ForRead)).Cast<ObjectId>().Count();
        }

        /// <summary>
        /// The three frames plot to files named by their titles. The upright frame plots by a
        /// window, the rotated one through a temporary view named IJ_PLOT_..., and the scale-2
        /// frame at 1500,0 by an 840 x 594 window ending at 2340.
        /// </summary>
        [Fact]
        public void RunPlotsEachFrameToItsTitleFileTheRotatedOneByViewAndMergesInReverse()
        {
            string dwg = Host.Sample();
            var doc = Host.Open(dwg);
            ObjectId red;
            doc.Database.TryGetObjectId(new Handle(0x56), out red);
            var seen = new List<bool>();
            var job = Job(dwg, new MplSettings());
            // PageStart runs before each page, so seen records whether the red line's colour is
            // RGB with red 0 at that point.
            job.PageStart = (k, n) => seen.Add(ColorOf(red).IsByColor && ColorOf(red).Red == 0);
            MplEngine.Run(job);

            Assert.Empty(job.Errors);
            Assert.Equal(new[] { "배치도", "평면도", "단면도" }, job.Outputs.Select(Path.GetFileNameWithoutExtension));
            Assert.Equal(new[] { "Window: (0,0)-(420,297)" }, Pages(Path.Combine(Dir(dwg), "배치도.pdf")));
            Assert.StartsWith("View: IJ_PLOT_", Pages(Path.Combine(Dir(dwg), "평면도.pdf"))[0]);
            Assert.Equal(new[] { "Window: (1500,0)-(2340,594)" }, Pages(Path.Combine(Dir(dwg), "단면도.pdf")));
            // monochrome: the RGB line plotted black, its colour back afterwards, the plot's views gone
            Assert.True(seen.Count == 3 && seen.All(b => b));
            Assert.Equal(255, ColorOf(red).Red);
            Assert.Equal(0, Views(doc.Database));

            // Reverse puts the last frame first in all.pdf. The merge per file is named after the
            // drawing, sample.pdf, and keeps the order. With DeleteIndividual, the outputs are
            // only the two merged files.
            var all = Job(dwg, new MplSettings { PdfMerge = true, MergeName = "all.pdf", DeleteIndividual = true, Reverse = true });
            MplEngine.Run(all);
            var per = Job(dwg, new MplSettings { PdfMerge = true, MergePerFile = true, DeleteIndividual = true });
            MplEngine.Run(per);
            List<string> a = Pages(Path.Combine(Dir(dwg), "all.pdf")), p = Pages(Path.Combine(Dir(dwg), "sample.pdf"));
            Assert.Equal(3, a.Count);
            Assert.Equal("Window: (1500,0)-(2340,594)", a[0]);
            Assert.Equal("Window: (0,0)-(420,297)", a[2]);
            Assert.Equal(3, p.Count);
            Assert.Equal("Window: (0,0)-(420,297)", p[0]);
            Assert.Equal(new[] { "all.pdf", "sample.pdf" }, all.Outputs.Concat(per.Outputs).Select(Path.GetFileName));
        }

        /// <summary>
        /// The titles are renumbered A-10, A-9 and A-100, and an extra rectangle is added on layer
        /// GEOM at 0,400. Order 4 sorts the numbers naturally, 9 before 10 before 100. With the NO
        /// attribute as back part and footer _, each name becomes title_number.
        /// </summary>
        [Fact]
        public void AnalyzeOrdersByNumberNaturallyAndNamesFromTheRuleOrDrawingAndSequence()
        {
            string dwg = Host.Sample();
            File.WriteAllText(dwg, File.ReadAllText(dwg).Replace("text=A-101", "text=A-10").Replace("text=A-102", "text=A-9").Replace("text=A-103", "text=A-100")
                + "LWPOLYLINE|h=90|owner=30|layer=GEOM|closed=1|pts=0,400;420,400;420,697;0,697\n");
            using (var sess = DwgSession.Open(dwg, false, true))
            {
                var job = Job(dwg, new MplSettings { Order = 4 });
                var back = job.Reg.Frames[0].Back;
                back.Mode = "FrameAttr"; back.Tags.Add("NO");
                job.Reg.Frames[0].Front.Footer = "_";
                var pages = MplEngine.Analyze(sess, job, "");
                Assert.Equal(new[] { "평면도_A-9", "배치도_A-10", "단면도_A-100" }, pages.Select(p => p.Name));
                Assert.Equal(new[] { 1, 2, 3 }, pages.Select(p => p.Seq));
                Assert.True(pages[0].Rotated);

                // no name rule: drawing name and the sequence padded to the digits; reverse flips only the order
                job = Job(dwg, new MplSettings { Order = 0, Reverse = true });
                job.Reg = Reg(false); job.Reg.Frames[0].IncDigits = 2;
                pages = MplEngine.Analyze(sess, job, "");
                // The first page after reversing keeps its sequence 03 and is the frame at X 1500.
                Assert.Equal(new[] { "sample_03", "sample_02", "sample_01" }, pages.Select(p => p.Name));
                Assert.Equal(1500, pages[0].Win.MinPoint.X);

                // auto detect finds rectangles on every layer, whatever layer another area kind left
                job = Job(dwg, new MplSettings { Area = 5, AreaLayer = "VPORT" });
                // Single expects exactly one page: the added rectangle at Y 400.
                Assert.Equal(400, MplEngine.Analyze(sess, job, "").Single().Win.MinPoint.Y);
            }
        }

        /// <summary>
        /// Exists 0 overwrites the old 배치도.pdf with a PDF, and 1 leaves it and numbers all three
        /// outputs with (1). Exists 2 shows a save dialog for the one existing file.
        /// </summary>
        [Fact]
        public void ExistingFilesAreOverwrittenNumberedOrAskedFor()
        {
            string dwg = Host.Sample();
            string first = Path.Combine(Dir(dwg), "배치도.pdf"), chosen = Path.Combine(Dir(dwg), "chosen.pdf");
            Func<int, MplJob> run = ex =>
            {
                // The file is written before each run so that the first output always meets an
                // existing file.
                File.WriteAllText(first, "old");
                var j = Job(dwg, new MplSettings { Exists = ex });
                MplEngine.Run(j);
                return j;
            };
            Assert.StartsWith("%PDF-", File.ReadAllText(run(0).Outputs[0]));

            var numbered = run(1);
            Assert.Equal("old", File.ReadAllText(first));
            Assert.Equal(new[] { "배치도(1).pdf", "평면도(1).pdf", "단면도(1).pdf" }, numbered.Outputs.Select(Path.GetFileName));

            // asked: the save dialog is answered with another name
            var t = new Timer { Interval = 300 };
            // The timer waits for the dialog whose title starts with 이미 존재하는 파일. It types the
            // chosen path into the visible name box that holds 배치도.pdf and clicks the accept
            // button.
            t.Tick += delegate
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text.StartsWith("이미 존재하는 파일"));
                if (f == null) return;
                t.Stop();
                Control box = All(f).First(c => c is ComboBox && c.Visible && c.Enabled && c.Text == "배치도.pdf");
                box.Text = chosen;
                f.AcceptButton.PerformClick();
            };
            t.Start();
            var asked = Job(dwg, new MplSettings { Exists = 2 });
            File.WriteAllText(first, "old");
            // Removing the other two outputs leaves 배치도.pdf as the only conflict, so the dialog
            // appears once.
            File.Delete(Path.Combine(Dir(dwg), "평면도.pdf")); File.Delete(Path.Combine(Dir(dwg), "단면도.pdf"));
            MplEngine.Run(asked);
            t.Dispose();
            Assert.Equal(chosen, asked.Outputs[0]);
            Assert.Equal("old", File.ReadAllText(first));
            Assert.StartsWith("%PDF-", File.ReadAllText(chosen));
        }

        /// <summary>
        /// All controls under c, depth first, each before its children.
        /// </summary>
        static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

        /// <summary>
        /// The third path, d10.dwg, is selected, and each MoveSelected(1) moves it one place toward
        /// the top. Because it stays selected, the second call moves it again, to first place.
        /// </summary>
        [Fact]
        public void TheDrawingListMovesTheSameDrawingsAgainAfterAMove()
        {
            var list = new DwgListView("플롯 스타일", ListMenuKind.Mpl);
            list.CreateControl();
            list.AddPaths(new[] { "/d/d1.dwg", "/d/d2.dwg", "/d/d10.dwg", "/d/mine.dwg" });
            list.Items[2].Selected = true;
            list.MoveSelected(1);
            list.MoveSelected(1);
            Assert.Equal(new[] { "d10.dwg", "d1.dwg", "d2.dwg", "mine.dwg" }, list.Drawings.Select(i => i.Name));
            Assert.Equal(new[] { "d10.dwg" }, list.SelectedDrawings.Select(i => i.Name));
        }

        /// <summary>
        /// The form shows the kept style acad.stb in its style box, while the listed drawing keeps
        /// its own saved style acad.ctb.
        /// </summary>
        [Fact]
        public void TheDialogComesBackWithTheKeptStbChoiceItsStyleAndTheDrawingList()
        {
            string dwg = Host.Sample();
            var st = new MplState { LastList = { dwg }, LastStyles = { "acad.ctb" }, StyleSync = 1 };
            st.Current.HideStb = false; st.Current.Style = "acad.stb";
            using (var f = new MplForm(st, new MplRegistry(), null))
            {
                Assert.Equal("acad.stb", Host.Field<ComboBox>(f, "cbStyle").SelectedItem);
                Assert.Equal(new[] { dwg + " acad.ctb" }, Host.Field<DwgListView>(f, "list").Drawings.Select(i => i.Path + " " + i.Col2));
            }
        }

        /// <summary>
        /// A user extension gets a leading dot if it lacks one and wins over the printer, while a
        /// blank one falls back to .pdf. Otherwise the printer name decides, with .plt for a name
        /// matching none of the known kinds.
        /// </summary>
        [Fact]
        public void ExtensionComesFromTheUserOrThePrinter()
        {
            Assert.Equal(".pdf", MplEngine.Extension(new MplSettings { UseExt = true, Ext = "pdf", Printer = "x.pc3" }));
            Assert.Equal(".dwg", MplEngine.Extension(new MplSettings { UseExt = true, Ext = ".dwg" }));
            Assert.Equal(".pdf", MplEngine.Extension(new MplSettings { UseExt = true, Ext = " " }));
            Assert.Equal(".dwfx", MplEngine.Extension(new MplSettings { Printer = "DWFx ePlot.pc3" }));
            Assert.Equal(".dwf", MplEngine.Extension(new MplSettings { Printer = "DWF6 ePlot.pc3" }));
            Assert.Equal(".png", MplEngine.Extension(new MplSettings { Printer = "PublishToWeb PNG.pc3" }));
            Assert.Equal(".jpg", MplEngine.Extension(new MplSettings { Printer = "PublishToWeb JPEG.pc3" }));
            Assert.Equal(".plt", MplEngine.Extension(new MplSettings { Printer = "HP LaserJet" }));
        }

        /// <summary>
        /// rot plots a w x h window of model space on A3 landscape paper unless the case names
        /// another paper. A portrait frame turns 90 degrees by its shape, and the three Orient
        /// cases give 90, 90 and 0. Mirror adds 180 degrees, giving 180 and 270.
        /// </summary>
        [Fact]
        public void MakeSettingsTurnsThePaperForTheFrameShapeOrTheFixedOrientationAndMirrors()
        {
            using (var sess = DwgSession.Open(Host.Sample(), false, true))
            using (Transaction tr = sess.Db.TransactionManager.StartTransaction())
            {
                var model = sess.Spaces(tr).First(s => s.IsModel);
                Func<double, double, MplSettings, PlotRotation> rot = (w, h, s) =>
                {
                    s.Paper = s.Paper == "" ? "ISO_full_bleed_A3_(420.00_x_297.00_MM)" : s.Paper;
                    var pg = new PageSpec { LayoutId = model.LayoutId, W = w, H = h, Win = new Extents2d(0, 0, w, h) };
                    return MplEngine.MakeSettings(pg, s, tr).PlotRotation;
                };
                Assert.Equal(PlotRotation.Degrees000, rot(420, 297, new MplSettings()));
                Assert.Equal(PlotRotation.Degrees090, rot(297, 420, new MplSettings()));
                Assert.Equal(PlotRotation.Degrees090, rot(297, 420, new MplSettings { Paper = "ISO_full_bleed_A3_(297.00_x_420.00_MM)", Orient = 1 }));
                Assert.Equal(PlotRotation.Degrees090, rot(420, 297, new MplSettings { Orient = 2 }));
                Assert.Equal(PlotRotation.Degrees000, rot(297, 420, new MplSettings { Orient = 1 }));
                Assert.Equal(PlotRotation.Degrees180, rot(420, 297, new MplSettings { Mirror = true }));
                Assert.Equal(PlotRotation.Degrees270, rot(297, 420, new MplSettings { Mirror = true }));
            }
        }
    }
}
