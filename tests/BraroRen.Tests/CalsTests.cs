using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace BraroRen.Tests
{
    /// <summary>IJATTR: attribute values of the sample's FRAME inserts out to .xlsx and back.</summary>
    public class CalsTests
    {
        [Fact]
        public void ExportedSheetEditedAndImportedChangesOnlyEditedValuesAndSavesOnlyThatDrawing()
        {
            string a = Host.Sample(), b = Host.Sample("b.dwg"), bText = File.ReadAllText(b);
            CalsJob job = Job(a, b);
            CalsEngine.CollectRows(job);
            Assert.Equal(new[] { "3개 검색", "3개 검색" }, job.Files.Select(f => f.Col2));
            List<List<string>> t = CalsEngine.ToTable(job.Rows);
            Assert.Equal(new[] { "도면", "공간", "순번", "블록", "TITLE", "NO", "핸들" }, t[0]);

            string xl = Path.Combine(Path.GetDirectoryName(a), "속성.xlsx");
            Xlsx.Write(xl, "속성", t, null, 1);
            List<List<string>> back = Xlsx.Read(xl);
            Assert.Equal(t, back);
            back.Single(r => r[0] == a && r[6] == "60")[4] = "평면도(개정)";
            Xlsx.Write(xl, "속성", back, null, 1);

            Assert.Equal(1, CalsEngine.Import(Job(a, b), xl));
            Dictionary<string, string> title = Tag(a, "TITLE");
            Assert.Equal(new[] { "배치도", "평면도(개정)", "단면도" }, new[] { title["50"], title["60"], title["70"] });
            Assert.Equal(bText, File.ReadAllText(b));
        }

        [Fact]
        public void AnExportThatFindsNothingNamesTheDrawingsThatFailedFromTheKeptList()
        {
            string a = Host.Sample(), gone = Path.Combine(Path.GetDirectoryName(a), "gone.dwg");
            var st = new CalsState();
            st.S.FormName = "NOPE"; st.LastList.AddRange(new[] { a, gone });
            List<string> said;
            using (var f = new CalsForm(st)) said = Host.Press(f, "Go");
            Assert.Contains("\n · gone.dwg : ", said.Single());
        }

        [Fact]
        public void ImportFindsFramesBySpaceAndSequenceWhenTheHandleIsGoneAndNeedsTheDrawingColumn()
        {
            string a = Host.Sample();
            CalsJob job = Job(a);
            CalsEngine.CollectRows(job);
            List<List<string>> t = CalsEngine.ToTable(job.Rows);
            // A blank handle (its cell is left out of the file) and the handle of a text, not a frame.
            t[1][5] = "X-1"; t[1][6] = "";
            t[2][5] = "X-2"; t[2][6] = "53";
            string xl = Path.Combine(Path.GetDirectoryName(a), "a.xlsx");
            Xlsx.Write(xl, "속성", t, null, 1);
            Assert.Equal(2, CalsEngine.Import(Job(a), xl));
            Dictionary<string, string> no = Tag(a, "NO");
            Assert.Equal(new[] { "X-1", "X-2", t[3][5] }, job.Rows.Select(r => no[r.Handle]));

            t[0][0] = "파일";
            Xlsx.Write(xl, "속성", t, null, 1);
            var e = Assert.Throws<InvalidOperationException>(() => CalsEngine.Import(Job(a), xl));
            Assert.Contains("도면 열이 없음", e.Message);
        }

        [Fact]
        public void ReadTakesSharedInlineAndNumberCellsAndKeepsColumnsOfSkippedCells()
        {
            string xl = Path.Combine(Path.GetDirectoryName(Host.Sample()), "lo.xlsx");
            const string M = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
            using (ZipArchive z = ZipFile.Open(xl, ZipArchiveMode.Create))
            {
                Put(z, "xl/workbook.xml", "<workbook " + M + " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
                    + "<sheets><sheet name=\"속성\" sheetId=\"1\" r:id=\"rId2\"/></sheets></workbook>");
                Put(z, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"styles\" Target=\"styles.xml\"/><Relationship Id=\"rId2\" Type=\"worksheet\" Target=\"worksheets/data.xml\"/></Relationships>");
                Put(z, "xl/sharedStrings.xml", "<sst " + M + "><si><t>도면</t></si>"
                    + "<si><r><rPr><sz val=\"10\"/></rPr><t>평면도</t></r><r><t xml:space=\"preserve\">(개정)</t></r></si></sst>");
                Put(z, "xl/worksheets/data.xml", "<worksheet " + M + "><sheetData>"
                    + "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"C1\" t=\"inlineStr\"><is><t>핸들</t></is></c><c r=\"D1\"><v>12.5</v></c></row>"
                    + "<row r=\"3\"><c r=\"B3\" s=\"3\" t=\"s\"><v>1</v></c></row></sheetData></worksheet>");
            }
            List<List<string>> rows = Xlsx.Read(xl);
            Assert.Equal(new[] { "도면", "", "핸들", "12.5" }, rows[0]);
            Assert.Empty(rows[1]);
            Assert.Equal(new[] { "", "평면도(개정)" }, rows[2]);
        }

        static CalsJob Job(params string[] files)
        {
            CalsJob job = new CalsJob { S = new CalsSettings { FormName = "FRAME" } };
            foreach (string f in files) job.Files.Add(new DwgItem { Path = f });
            return job;
        }

        /// <summary>Handle → the tag's value, for every insert in model space of a drawing file.</summary>
        static Dictionary<string, string> Tag(string path, string tag)
        {
            var d = new Dictionary<string, string>();
            using (Database db = new Database(false, true))
            {
                db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
                using (Transaction tr = db.TransactionManager.StartTransaction())
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                    {
                        BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (br != null) d[br.Handle.ToString()] = DwgUtil.Attrs(br, tr).First(x => x.Key == tag).Value;
                    }
            }
            return d;
        }

        static void Put(ZipArchive z, string name, string xml)
        {
            using (Stream s = z.CreateEntry(name).Open())
            {
                byte[] b = Encoding.UTF8.GetBytes(xml);
                s.Write(b, 0, b.Length);
            }
        }
    }
}
