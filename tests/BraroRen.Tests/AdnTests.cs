using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace BraroRen.Tests
{
    /// <summary>IJNUM: frame numbering through AdnEngine on the sample drawing (FRAME inserts 50, 60 rotated, 70 at scale 2).</summary>
    public class AdnTests
    {
        [Fact]
        public void RunNumbersEveryDrawingOnAndSavesTheOneThatIsNotOpen()
        {
            string a = Host.Sample(), b = Host.Sample("b.dwg");
            Document doc = Host.Open(a);
            AdnFrameDef d = CellDef();
            d.ShowName = true; d.NameX = 225; d.NameY = 7.5; d.NameHeight = 5; d.NameExt = true;
            AdnJob job = Job(new AdnSettings { Prefix = "A-", Digits = 2 }, d, a, b);
            AdnEngine.Run(job);

            Assert.Empty(job.Errors);
            Assert.Equal(6, job.Written);
            // Order 0 takes rows from the top: the rotated frame's cell (y 320..420) comes first.
            Assert.Equal(new[] { "A-02", "A-01", "A-03" }, Cells(doc.Database));
            Assert.Equal(new[] { "A-05", "A-04", "A-06" }, Cells(Read(b)));
            // The file name: a field in the active drawing, plain text in the one written to its file.
            Assert.Equal("field:sample.dwg", At(doc.Database, 225, 7.5).Single());
            Assert.Equal("b.dwg", At(Read(b), 225, 7.5).Single());
        }

        [Fact]
        public void ARerunReplacesTheFileNameWithoutExtensionAndAFullPathWrittenOnWindows()
        {
            string p = Host.Sample();
            AdnFrameDef d = CellDef();
            d.ShowName = true; d.NameX = 225; d.NameY = 7.5; d.NameHeight = 5;
            AdnEngine.Run(Job(new AdnSettings(), d, p));
            AdnEngine.Run(Job(new AdnSettings(), d, p));
            Assert.Equal("sample", At(Read(p), 225, 7.5).Single());

            string q = Host.Sample();
            File.AppendAllText(q, @"TEXT|h=90|owner=30|layer=0|pos=225,5,0|align=225,7.5,0|height=5|style=20|hmode=0|vmode=2|text=C:\\도면\\sample.dwg" + "\n");
            d.NameFull = true; d.NameExt = true;
            AdnEngine.Run(Job(new AdnSettings(), d, q));
            Assert.Equal(q, At(Read(q), 225, 7.5).Single());
        }

        [Fact]
        public void TextForWritesNumbersTextWithTheCounterAndCells()
        {
            var s = new AdnSettings { Prefix = "P-", Start = "7", Digits = 3 };
            Assert.Equal("P-009", AdnEngine.TextFor(s, 2));
            s.Mode = 1; s.Text = "?/?호"; s.StartVal = 5; s.Digits = 2;
            Assert.Equal("06/06호", AdnEngine.TextFor(s, 1));
            s.Incr = false;
            Assert.Equal("?/?호", AdnEngine.TextFor(s, 1));
            s.Mode = 2; s.Excel = new List<string> { "X1", "X2" };
            Assert.Equal("X2", AdnEngine.TextFor(s, 1));
            Assert.Equal("", AdnEngine.TextFor(s, 2));
        }

        [Fact]
        public void OldCellTextIsReplacedAndCellsStopWhenTheyRunOut()
        {
            string p = Host.Sample();
            AdnEngine.Run(Job(new AdnSettings { Prefix = "N" }, CellDef(), p));
            AdnJob job = Job(new AdnSettings { Mode = 2, Excel = new List<string> { "E1", "E2" } }, CellDef(), p);
            AdnEngine.Run(job);

            Assert.Equal(2, job.Written);
            Assert.Equal(new[] { "E2", "E1", "N3" }, Cells(Read(p)));
            AdnEngine.Run(Job(new AdnSettings { Prefix = "K", Replace = false }, CellDef(), p));
            Assert.Equal(new[] { "E2", "K2" }, At(Read(p), 370, 7.5));
        }

        [Fact]
        public void AttributeFramesGetNumberNameAndScaleByTagOnlyInThePickedFrames()
        {
            string p = Host.Sample();
            File.AppendAllText(p, "ATTRIB|h=75|owner=70|layer=TEXT|pos=1950,20,0|height=10|tag=SCL|text=\n");
            var d = new AdnFrameDef { NoTag = "no", NameTag = "TITLE", ScaleTag = "SCL" };
            d.Geom = new FrameGeom { BlockName = "FRAME", Kind = "Attr" };
            AdnJob job = Job(new AdnSettings { Prefix = "S-" }, d, p);
            job.OnlyHandles = new HashSet<string> { "70" };
            AdnEngine.Run(job);

            Database db = Read(p);
            Assert.Equal(new[] { "TITLE=sample", "NO=S-1", "SCL=1 / 2" }, Attrs(db, 0x70));
            Assert.Equal(new[] { "TITLE=배치도", "NO=A-101" }, Attrs(db, 0x50));
        }

        static AdnFrameDef CellDef()
        {
            var d = new AdnFrameDef();
            d.Geom = new FrameGeom { BlockName = "FRAME", Kind = "Block", X1 = 320, Y1 = 0, X2 = 420, Y2 = 15 };
            return d;
        }

        static AdnJob Job(AdnSettings s, AdnFrameDef d, params string[] files)
        {
            var job = new AdnJob { S = s, Reg = new AdnRegistry() };
            job.Reg.Frames.Add(d);
            foreach (string f in files) job.Files.Add(new DwgItem { Path = f });
            return job;
        }

        static Database Read(string path)
        {
            var db = new Database(false, true);
            db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
            return db;
        }

        /// <summary>Model-space texts aligned at a point ("field:" before a field's value).</summary>
        static string[] At(Database db, double x, double y)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                return ms.Cast<ObjectId>().Select(i => tr.GetObject(i, OpenMode.ForRead)).OfType<DBText>()
                    .Where(t => t.AlignmentPoint.DistanceTo(new Point3d(x, y, 0)) < 1e-6)
                    .Select(t => (t.HasFields ? "field:" : "") + t.TextString).ToArray();
            }
        }

        /// <summary>The number cell texts of inserts 50, 60 and 70 (cell centre 370,7.5 through each transform).</summary>
        static string[] Cells(Database db)
        {
            return new[] { At(db, 370, 7.5), At(db, 992.5, 370), At(db, 2240, 15) }.Select(l => l.Single()).ToArray();
        }

        static string[] Attrs(Database db, long handle)
        {
            ObjectId id;
            db.TryGetObjectId(new Handle(handle), out id);
            using (Transaction tr = db.TransactionManager.StartTransaction())
                return ((BlockReference)tr.GetObject(id, OpenMode.ForRead)).AttributeCollection.Cast<ObjectId>()
                    .Select(a => (AttributeReference)tr.GetObject(a, OpenMode.ForRead)).Select(a => a.Tag + "=" + a.TextString).ToArray();
        }
    }
}
