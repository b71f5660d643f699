/*
 * Tests DfsForm's frame measuring against fresh copies of the sample drawing. BlockSize reads a
 * block reference inside the caller's transaction and returns its sides from its block's contents
 * times its scale factors, and Scale turns those sides into a paper scale. Read loads each copy
 * into a database with no document, and Ref fetches an insert by handle. No transaction is
 * committed, so edits made in one are dropped when it is disposed.
 */
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace BraroRen.Tests
{
    /// <summary>IJSCALE: a frame's size from what its block holds times its scale, and the paper scale.</summary>
    public class DfsTests
    {
        /// <summary>
        /// Handle 0x70 is the FRAME insert at scale 2, so its 420 x 297 block measures 840 x 594;
        /// Scale is expected to give 2 for 3 with true, and exactly 840 / 841 for 1 with false.
        /// </summary>
        [Fact]
        public void BlockSizeTimesScaleGivesThePaperScale()
        {
            Database db = Read(Host.Sample());
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                double w, h;
                Assert.True(DfsForm.BlockSize(tr, Ref(tr, db, 0x70), out w, out h));
                Assert.Equal(840, w, 6);
                Assert.Equal(594, h, 6);
                Assert.Equal(2, DfsForm.Scale(w, h, 3, true), 6);
                Assert.Equal(840 / 841.0, DfsForm.Scale(w, h, 1, false), 6);
                // The rotated insert measures its own sides, not its box in the drawing.
                Assert.True(DfsForm.BlockSize(tr, Ref(tr, db, 0x60), out w, out h));
                Assert.Equal(420, w, 6);
                Assert.Equal(297, h, 6);
                // With the same 3 and half the width, 420 instead of 840, the result is 1 instead
                // of 2.
                Assert.Equal(1, DfsForm.Scale(w, h, 3, false), 6);
            }
        }

        [Fact]
        public void AMirroredInsertStillMeasuresPositive()
        {
            Database db = Read(Host.Sample());
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference br = Ref(tr, db, 0x60);
                // Ref opens for read, so the insert must be upgraded before its scale factors can
                // be set.
                br.UpgradeOpen();
                br.ScaleFactors = new Scale3d(-2, 2, 1);
                double w, h;
                Assert.True(DfsForm.BlockSize(tr, br, out w, out h));
                Assert.Equal(840, w, 6);
                Assert.Equal(594, h, 6);
            }
        }

        /// <summary>
        /// The attached drawing's model space holds one closed 841 x 594 polyline, so at scale 100
        /// the reference measures 84100 x 59400 and Scale gives 100.
        /// </summary>
        [Fact]
        public void AnExternalReferenceMeasuresTheModelSpaceOfItsDrawing()
        {
            string p = Host.Sample();
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(p), "a1.dwg"), "AUTOCAD-STANDIN-DRAWING 1\n" +
                "BLOCK|h=30|name=*Model_Space\nLWPOLYLINE|h=50|owner=30|closed=1|pts=0,0;841,0;841,594;0,594\n");
            Database db = Read(p);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var br = new BlockReference(new Point3d(5000, 0, 0), db.AttachXref("a1.dwg", "A1X")) { ScaleFactors = new Scale3d(100) };
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                ms.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                double w, h;
                Assert.True(DfsForm.BlockSize(tr, br, out w, out h));
                Assert.Equal(84100, w, 6);
                Assert.Equal(59400, h, 6);
                Assert.Equal(100, DfsForm.Scale(w, h, 1, true), 6);
            }
        }

        static Database Read(string path)
        {
            var db = new Database(false, true);
            db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
            return db;
        }

        static BlockReference Ref(Transaction tr, Database db, long handle)
        {
            ObjectId id;
            // The handle must exist and be a block reference, or GetObject or the cast throws.
            db.TryGetObjectId(new Handle(handle), out id);
            return (BlockReference)tr.GetObject(id, OpenMode.ForRead);
        }
    }
}
