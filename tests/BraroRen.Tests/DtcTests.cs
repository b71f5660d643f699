/*
 * Tests the frame list built by DtcEngine. Collect reads frames from the listed drawings into
 * rows, Table turns them into header and value rows, and Cell formats one value. DrawInDrawing
 * draws the table into the active drawing, and DrawInExcel writes it as a workbook. Reg supplies
 * the FRAME definition used for collecting, and Texts reads back the texts drawn into the active
 * document's current space. The last test checks how DtcState and DtcRegistry save and load their
 * lists.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BraroRen.Tests
{
    /// <summary>IJLIST: the frame list table.</summary>
    public class DtcTests
    {
        /// <summary>The sample's FRAME as DtcRegForm registers it: number from the NO attribute, title from the text above the title block.</summary>
        static DtcRegistry Reg()
        {
            var d = new DtcFrameDef { Geom = new FrameGeom { BlockName = "FRAME", Kind = "Block", X1 = 0, Y1 = 0, X2 = 420, Y2 = 297 } };
            d.No.Mode = "FrameAttr"; d.No.Tags.Add("NO");
            d.Name.Mode = "Text"; d.Name.Wins.Add(new Win { X1 = 220, Y1 = 50, X2 = 420, Y2 = 70 });
            var r = new DtcRegistry(); r.Frames.Add(d);
            return r;
        }

        static List<DBText> Texts()
        {
            Database db = AcAp.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<DBText>().ToList();
        }

        /// <summary>
        /// Multiplier 50 times each insert's block scale gives the scale column: 1/50 for the two
        /// scale-1 frames and 1/100 for the scale-2 one. A limit of 2 rows splits the three rows
        /// over two pages.
        /// </summary>
        [Fact]
        public void JobListsTheSampleFramesDrawsTwoPagesAndWritesTheXlsxWithTheFileColumn()
        {
            string dwg = Host.Sample();
            Host.Open(dwg);
            var S = new DtcSettings { Multiplier = 50, LimitRows = true, Limit = 2 };
            S.Cols.Add(new DtcCol { Key = "블록 축척", Title = "축척", On = true, Width = 10 });
            var job = new DtcJob { S = S, Reg = Reg() };
            job.Files.Add(new DwgItem { Path = dwg });
            DtcEngine.Collect(job);
            Assert.Equal("3개", job.Files[0].Col2);
            List<List<string>> t = DtcEngine.Table(job, out _);
            Assert.Equal(new[] { "도면 번호", "도면 이름", "비고", "축척" }, t[0]);
            Assert.Equal(new[] { "A-101", "배치도", "", "1/50" }, t[1]);
            Assert.Equal(new[] { "A-102", "평면도", "", "1/50" }, t[2]);
            Assert.Equal(new[] { "A-103", "단면도", "", "1/100" }, t[3]);

            // Page 1: 4 + 5 lines, 4 + 6 texts; page 2: 3 + 5 lines, 4 + 3 texts.
            Assert.Equal(34, DtcEngine.DrawInDrawing(job, new Point3d(0, -100, 0)));
            Assert.Equal(2, Texts().Count(x => x.TextString == "도면 번호"));
            // Page 2 starts right of page 1 (width 80 x 2.5) by two row heights (2 x 7.5).
            DBText a103 = Texts().Single(x => x.TextString == "A-103");
            // -111.25 is 100 below the origin, plus the 7.5 header row, plus half of a 7.5 data
            // row: the middle of page 2's first data row.
            Assert.Equal(215 + 18.75, a103.AlignmentPoint.X, 6);
            Assert.Equal(-111.25, a103.AlignmentPoint.Y, 6);

            S.ToExcel = true; S.XlsName = 1;
            string msg = DtcEngine.DrawInExcel(job, () => true);
            // The second line of the returned message is the path of the written workbook.
            string file = msg.Split('\n')[1];
            List<List<string>> x = Xlsx.Read(file);
            File.Delete(file);
            // The workbook gains a leading file column that the table in the drawing does not
            // have.
            Assert.Equal(new[] { "파일", "도면 번호", "도면 이름", "비고", "축척" }, x[0]);
            Assert.Equal(new[] { "sample.dwg", "A-103", "단면도", "", "1/100" }, x[3]);
        }

        /// <summary>
        /// Multiplier 0 counts as 1, so block scale 2 shows as 1/2. Head and Tail wrap each
        /// non-empty value, and the file name column drops the extension. An empty value, a key
        /// missing from V and the blank column all give an empty cell without the wrap.
        /// </summary>
        [Fact]
        public void CellCountsAMultiplierBelowOneAsOneWrapsValuesAndLeavesEmptyOnesBare()
        {
            var r = new DtcRow { File = "a.dwg", Scale = 2, Space = "Layout1", Seq = 4 };
            r.V["번호"] = "A-1"; r.V["제목"] = "";
            var S = new DtcSettings { Multiplier = 0 };
            DtcCol C(string key) { return new DtcCol { Key = key, Head = "<", Tail = ">" }; }
            Assert.Equal("<1/2>", DtcEngine.Cell(S, C("블록 축척"), r));
            Assert.Equal("<A-1>", DtcEngine.Cell(S, C("번호"), r));
            Assert.Equal("<a>", DtcEngine.Cell(S, C("파일명"), r));
            Assert.Equal("<4>", DtcEngine.Cell(S, C("도곽 순번"), r));
            Assert.Equal("<Layout1>", DtcEngine.Cell(S, C("공간 이름"), r));
            Assert.Equal("", DtcEngine.Cell(S, C("제목"), r));
            Assert.Equal("", DtcEngine.Cell(S, C("기타1"), r));
            Assert.Equal("", DtcEngine.Cell(S, C("빈칸"), r));
        }

        [Fact]
        public void PagesFollowTheRowLimitOnlyWhenItIsOnAndAboveZero()
        {
            Host.Open(Host.Sample());
            // One column: a page with n rows draws n + 2 lines across, 2 down and n + 1 texts.
            int Draw(int rows, bool limitOn, int limit)
            {
                var S = new DtcSettings { LimitRows = limitOn, Limit = limit };
                S.Cols = new List<DtcCol> { new DtcCol { Key = "도곽 순번", Title = "순번", On = true } };
                var job = new DtcJob { S = S, Reg = new DtcRegistry() };
                for (int i = 1; i <= rows; i++) job.Rows.Add(new DtcRow { Seq = i });
                return DtcEngine.DrawInDrawing(job, Point3d.Origin);
            }
            // With the limit off or at 0, the three rows stay on one page: 5 + 2 + 4 = 11. A limit
            // of 2 gives pages of 4 + 2 + 3 = 9 and 3 + 2 + 2 = 7. With no rows the header is
            // still drawn: 2 + 2 + 1 = 5.
            Assert.Equal(11, Draw(3, false, 2));
            Assert.Equal(11, Draw(3, true, 0));
            Assert.Equal(9 + 7, Draw(3, true, 2));
            Assert.Equal(5, Draw(0, true, 2));
        }

        [Fact]
        public void LoadTrimsTheDefaultsThatReadingPutsInFrontOfSavedColumnsAndOthers()
        {
            var st = new DtcState();
            st.S.Cols = new List<DtcCol> { new DtcCol { Key = "블록 축척", On = true } };
            // Save writes to the fixed DtcState.FilePath, which the test deletes at its end.
            st.Save();
            Assert.Equal(new[] { "블록 축척" }, DtcState.Load().S.Cols.Select(c => c.Key));
            st.S.Cols = DtcSettings.DefaultCols();
            st.S.Cols.Add(new DtcCol { Key = "파일명" });
            st.Save();
            // The six defaults followed by 파일명 come back as the same seven keys.
            Assert.Equal(new[] { "번호", "제목", "기타1", "기타2", "기타3", "빈칸", "파일명" }, DtcState.Load().S.Cols.Select(c => c.Key));
            st.S.Cols.Clear();
            st.Save();
            // A saved empty list loads as six columns.
            Assert.Equal(6, DtcState.Load().S.Cols.Count);

            var reg = new DtcRegistry();
            reg.Frames.Add(new DtcFrameDef { Others = new List<NameSpec> { new NameSpec { Mode = "FrameAttr" } } });
            reg.Frames.Add(new DtcFrameDef());
            reg.Frames[1].Others[2].Mode = "Text";
            reg.Save();
            DtcRegistry back = DtcRegistry.Load();
            // A saved list holding one Others entry loads back padded to three, and a new
            // definition's third entry keeps its Text mode.
            Assert.Equal(new[] { "FrameAttr", "", "" }, back.Frames[0].Others.Select(n => n.Mode));
            Assert.Equal(new[] { "", "", "Text" }, back.Frames[1].Others.Select(n => n.Mode));
            File.Delete(DtcState.FilePath); File.Delete(DtcRegistry.FilePath);
        }
    }
}
