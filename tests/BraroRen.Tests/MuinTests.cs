/*
 * Tests drive MuinEngine.Run with drawings written as text records beside Host.Sample(), and then
 * read back the database of the active document. Each test opens its target with Host.Open before
 * calling Run, because Db reads whatever document is active. Run builds a job from settings and
 * paths. All, Blocks and MsInserts turn the resulting tables and inserts into strings, which the
 * asserts compare.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace BraroRen.Tests
{
    /// <summary>IJINS: MuinEngine.Run with jobs built as MuinForm builds them.</summary>
    public class MuinTests
    {
        /// <summary>
        /// Every written drawing starts with these records. Handle 30 is the model space block, so
        /// records with owner=30 land in model space. Records added by a test use other handles.
        /// </summary>
        const string Head = "AUTOCAD-STANDIN-DRAWING 1\nLAYER|h=10|name=0\nSTYLE|h=20|name=Standard|font=txt\nDIMSTYLE|h=21|name=Standard\n" +
            "BLOCK|h=30|name=*Model_Space|layout=40\nBLOCK|h=31|name=*Paper_Space|layout=41\n" +
            "LAYOUT|h=40|name=Model|block=30|tab=0|model=1\nLAYOUT|h=41|name=Layout1|block=31|tab=1|model=0\n";

        /// <summary>
        /// With no records the file holds only Head, which gives an empty drawing such as e.dwg.
        /// </summary>
        static string Dwg(string dir, string name, params string[] recs)
        {
            string p = Path.Combine(dir, name);
            File.WriteAllText(p, Head + string.Join("\n", recs) + "\n");
            return p;
        }

        /// <summary>
        /// Files are added in the order given, and that order is the grid order the tests check.
        /// </summary>
        static MuinJob Run(MuinSettings s, params string[] files)
        {
            MuinJob j = new MuinJob { S = s };
            foreach (string f in files) j.Files.Add(new DwgItem { Path = f });
            MuinEngine.Run(j);
            return j;
        }

        /// <summary>
        /// ToList runs inside the using because the lazy query opens objects through tr, which must
        /// still be live.
        /// </summary>
        static List<T> All<T>(Database db, ObjectId owner) where T : DBObject
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
                return ((System.Collections.IEnumerable)tr.GetObject(owner, OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(i => tr.GetObject(i, OpenMode.ForRead)).OfType<T>().ToList();
        }

        static Database Db { get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database; } }
        static List<string> Blocks { get { return All<BlockTableRecord>(Db, Db.BlockTableId).Select(b => b.Name).ToList(); } }
        static List<string> MsInserts
        {
            // Default double formatting prints whole coordinates without decimals, so entries look
            // like "b 3000,0".
            get { return All<BlockReference>(Db, SymbolUtilityServices.GetBlockModelSpaceId(Db)).Select(b => b.Name + " " + b.Position.X + "," + b.Position.Y).ToList(); }
        }

        [Fact]
        public void ThreeDrawingsGoOnAGridOfTwoColumnsWhileMissingAndUnreadableFilesGetErrorRows()
        {
            string target = Host.Sample(), dir = Path.GetDirectoryName(target);
            foreach (string n in new[] { "a.dwg", "b.dwg", "c.dwg" }) File.Copy(target, Path.Combine(dir, n));
            File.WriteAllText(Path.Combine(dir, "bad.dwg"), "x");
            Host.Open(target);
            // With Base 1, cells step by XGap across two columns and then drop by YGap. So a is at
            // 0,0, b at 3000,0 and c at 0,-1000. The files gone and bad fail without advancing the
            // grid.
            MuinJob j = Run(new MuinSettings { Kind = 0, Base = 1, XCount = 2, XGap = 3000, YGap = 1000, Explode = false },
                new[] { "a.dwg", "gone.dwg", "b.dwg", "c.dwg", "bad.dwg" }.Select(n => Path.Combine(dir, n)).ToArray());

            Assert.Equal(3, j.Inserted);
            // Each file's status is the text of Col2 before its first colon.
            Assert.Equal(new[] { "삽입됨", "오류", "삽입됨", "삽입됨", "오류" }, j.Files.Select(f => f.Col2.Split(':')[0]));
            Assert.Equal(2, j.Errors.Count);
            // A failed file takes no grid cell.
            foreach (string s in new[] { "a 0,0", "b 3000,0", "c 0,-1000" }) Assert.Contains(s, MsInserts);
        }

        [Fact]
        public void ExtentsSpacingWrapsRowsAndLeavesEmptyDrawingsAtTheOrigin()
        {
            string target = Host.Sample(), dir = Path.GetDirectoryName(target);
            string line = "LINE|h=50|owner=30|layer=0|p1=10,5,0|p2=110,85,0";
            string[] f = { Dwg(dir, "l1.dwg", line), Dwg(dir, "e.dwg"), Dwg(dir, "l2.dwg", line), Dwg(dir, "l3.dwg", line) };
            Host.Open(target);
            // The line spans x 10 to 110 and y 5 to 85, so its extents are 100 by 80. The empty e
            // stays at the origin and takes no cell, so l2 fills the second column.
            Run(new MuinSettings { Kind = 0, Base = 2, XCount = 2, XGap = 20, YGap = 50, Explode = false }, f);

            // Left edges at 0 and 100+20, top edges at 0; the second row is the row height (80) plus 50 lower.
            foreach (string s in new[] { "l1 -10,-85", "e 0,0", "l2 110,-85", "l3 -10,-215" }) Assert.Contains(s, MsInserts);

            // At scale 2 the scaled extents set the edges and the spacing.
            Host.Open(Host.Sample());
            // At SX 2 the extents become x 20 to 220 and y 10 to 170. The second left edge is then
            // 200 + 20 = 220, and subtracting 20 puts l2 at 200.
            Run(new MuinSettings { Kind = 0, Base = 2, XCount = 2, XGap = 20, Explode = false, SX = 2 }, f[0], f[2]);
            foreach (string s in new[] { "l1 -20,-170", "l2 200,-170" }) Assert.Contains(s, MsInserts);
        }

        [Fact]
        public void RenamingByPatternSparesExcludedAndLayoutBlocksAndTakenNamesGetSuffixes()
        {
            string target = Host.Sample(), dir = Path.GetDirectoryName(target);
            // FRAME holds a line, and model space inserts FRAME. DOOR and WIN are empty.
            string p = Dwg(dir, "p.dwg", "DIMSTYLE|h=22|name=DIM100", "BLOCK|h=32|name=DOOR", "BLOCK|h=33|name=WIN", "BLOCK|h=34|name=FRAME",
                "LINE|h=35|owner=34|layer=0|p1=0,0,0|p2=50,50,0", "INSERT|h=50|owner=30|layer=0|block=34|pos=0,0,0");
            Host.Open(target);
            // The exclude list "win, x" spares the block WIN, so matching ignores case.
            MuinSettings s = new MuinSettings { Kind = 0, Base = 0, Explode = false, RenameBlocks = true, BlockPattern = 2,
                BlockExclude = "win, x", RenameDims = true, DimPattern = 1 };
            Run(s, p);
            // On the second import the names from the first are taken, so blocks get "_2" and
            // dimension styles get "_2" after their "_1".
            Run(s, p);

            List<string> b = Blocks;
            foreach (string n in new[] { "FRAME", "p", "p_DOOR", "p_FRAME", "WIN", "p_2", "p_DOOR_2", "p_FRAME_2" }) Assert.Contains(n, b);
            Assert.DoesNotContain(b, n => n.Contains("WIN_") || n.Contains("_WIN") || n.StartsWith("p_*"));
            Assert.Equal(new[] { "Standard", "Standard_1", "DIM100_1", "Standard_1_2", "DIM100_1_2" },
                All<DimStyleTableRecord>(Db, Db.DimStyleTableId).Select(d => d.Name));
            // The drawing's own FRAME no longer falls onto the current drawing's FRAME.
            ObjectId pId = All<BlockTableRecord>(Db, Db.BlockTableId).First(x => x.Name == "p").ObjectId;
            Assert.Equal("p_FRAME", All<BlockReference>(Db, pId).Single().Name);
        }

        [Fact]
        public void BlocksAreExplodedAtTheirScaleButExternalReferencesStayAttachedUnderAFreeName()
        {
            string target = Host.Sample(), dir = Path.GetDirectoryName(target);
            string l = Dwg(dir, "l.dwg", "LINE|h=50|owner=30|layer=0|p1=10,5,0|p2=110,85,0"), f = Path.Combine(dir, "FRAME.dwg");
            File.Copy(target, f);
            Host.Open(target);
            // With non-uniform scale 2 by 3, the start point 10,5 becomes 20,15. Exploding leaves
            // no block named l.
            Run(new MuinSettings { Kind = 0, Base = 0, Explode = true, Uniform = false, SX = 2, SY = 3 }, l);
            // Kind 1 attaches the file as an external reference. FRAME is already a block name, so
            // the reference gets FRAME_2.
            MuinJob j = Run(new MuinSettings { Kind = 1, Base = 0, Explode = true }, f);

            Assert.Contains("20,15", All<Line>(Db, SymbolUtilityServices.GetBlockModelSpaceId(Db)).Select(x => x.StartPoint.X + "," + x.StartPoint.Y));
            Assert.DoesNotContain("l", Blocks);
            Assert.Equal(1, j.Inserted);
            Assert.Equal(f, All<BlockTableRecord>(Db, Db.BlockTableId).Single(r => r.Name == "FRAME_2").PathName);
            Assert.Contains("FRAME_2 0,0", MsInserts);
        }
    }
}
