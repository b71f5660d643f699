/*
 * Runs DivdEngine over copies of the sample drawing and checks which drawing files it writes,
 * where, under what names and with what in them. Each test starts from Plain, which registers the
 * FRAME block with a 0,0-420,297 window, and adds name windows through Text. Job wraps the
 * settings and the source file, and after the run Names reads job.Outputs and Content reads the
 * written model spaces. The last test goes through DivdForm instead, pressing its private Execute
 * handler and capturing the message boxes it shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace BraroRen.Tests
{
    /// <summary>IJSPLIT: one drawing per frame through DivdEngine.Run on the sample (FRAME inserts 50, 60 rotated, 70 at scale 2).</summary>
    public class DivdTests
    {
        /// <summary>
        /// Basis 1 with two text windows joins the title and the number read under them with the
        /// separator, giving names such as 단면도_A-103. SaveMode 2 puts the files in the named
        /// subfolder of the source folder.
        /// </summary>
        [Fact]
        public void RunWritesOneDrawingPerFrameNamedByTitleWindowsIntoTheSubfolder()
        {
            string src = Host.Sample();
            DivdSettings s = Plain();
            s.Basis = 1; s.UseSep = true; s.Sep = "_"; s.SaveMode = 2; s.SubFolder = "분할";
            s.Phrase = Text(new Win { X1 = 220, Y1 = 50, X2 = 420, Y2 = 70 }, new Win { X1 = 220, Y1 = 15, X2 = 420, Y2 = 30 });
            DivdJob job = Job(s, src);
            DivdEngine.Run(job);

            Assert.Empty(job.Errors);
            Assert.Equal("3개 저장", job.Files[0].Col2);
            string dir = Path.Combine(Path.GetDirectoryName(src), "분할");
            Assert.Equal(new[] { "단면도_A-103.dwg", "배치도_A-101.dwg", "평면도_A-102.dwg" }, Names(job, dir));
            // Each file holds its frame (with its attributes), its title text and its own geometry only.
            Assert.Equal(new[] { "BlockReference 평면도/A-102", "DBText 평면도", "Circle" }, Content(Path.Combine(dir, "평면도_A-102.dwg")));
            Assert.Equal(new[] { "BlockReference 배치도/A-101", "DBText 배치도", "Circle", "Line", "Line" }, Content(Path.Combine(dir, "배치도_A-101.dwg")));
        }

        [Fact]
        public void BlankWindowTextFallsBackToTheSourceNameAndRepeatedNamesAreNumbered()
        {
            // The window over the empty number cell reads nothing; only the picked frames are written.
            string src = Host.Sample();
            DivdSettings s = Plain();
            s.Basis = 1; s.SaveMode = 1; s.Prefix = "P-"; s.Suffix = "_S"; s.Digits = 2;
            s.Phrase = Text(new Win { X1 = 320, Y1 = 0, X2 = 420, Y2 = 15 });
            DivdJob job = Job(s, src);
            // Handles 60 and 70 limit the run to two of the three frames, so the frame titled 배치도
            // is written nowhere.
            job.OnlyHandles = new HashSet<string> { "60", "70" };
            DivdEngine.Run(job);
            string dir = Path.GetDirectoryName(src);
            // With no text found, each name falls back to the source name sample, wrapped in the
            // prefix and suffix and numbered with two digits.
            Assert.Equal(new[] { "P-sample_S01.dwg", "P-sample_S02.dwg" }, Names(job, dir));
            Assert.DoesNotContain(job.Outputs.SelectMany(Content), c => c.Contains("배치도"));

            // Every frame titled 배치도: the second and third file get (2) and (3).
            string dup = Host.Sample("dup.dwg");
            // The copied drawing is stored as text, so replacing the titles makes all three frames
            // share one name.
            File.WriteAllText(dup, File.ReadAllText(dup).Replace("평면도", "배치도").Replace("단면도", "배치도"));
            s.Phrase = Text(new Win { X1 = 220, Y1 = 50, X2 = 420, Y2 = 70 });
            job = Job(s, dup);
            DivdEngine.Run(job);
            // Ordinal order puts (2) and (3) before the bare name, because '(' sorts before '.'.
            Assert.Equal(new[] { "배치도(2).dwg", "배치도(3).dwg", "배치도.dwg" }, Names(job, Path.GetDirectoryName(dup)));

            // A second drawing of the same run goes on numbering instead of overwriting the first one's files.
            string dup2 = Path.Combine(Path.GetDirectoryName(dup), "dup2.dwg");
            File.Copy(dup, dup2);
            job = Job(s, dup);
            job.Files.Add(new DwgItem { Path = dup2 });
            DivdEngine.Run(job);
            // This job's outputs hold six names: the first drawing's three again, and (4) to (6)
            // for the copy.
            Assert.Equal(new[] { "배치도(2).dwg", "배치도(3).dwg", "배치도(4).dwg", "배치도(5).dwg", "배치도(6).dwg", "배치도.dwg" }, Names(job, Path.GetDirectoryName(dup)));
        }

        /// <summary>
        /// SaveMode 0, 1 and 2 pick the chosen folder, the source folder and a subfolder of it, and
        /// a blank SubFolder falls back to 도면 분할. With no name rule, each file is the source name
        /// plus a sequence number.
        /// </summary>
        [Fact]
        public void FilesGoToTheChosenFolderTheSourceFolderOrASubfolderOfIt()
        {
            string src = Host.Sample(), home = Path.GetDirectoryName(src), chosen = Path.Combine(home, "chosen");
            var want = new[] { chosen, home, Path.Combine(home, "도면 분할") };
            for (int mode = 0; mode < 3; mode++)
            {
                DivdSettings s = Plain();
                s.SaveMode = mode; s.Dir = chosen; s.SubFolder = " ";
                DivdJob job = Job(s, src);
                DivdEngine.Run(job);
                Assert.Equal(new[] { "sample1.dwg", "sample2.dwg", "sample3.dwg" }, Names(job, want[mode]));
            }
        }

        [Fact]
        public void SavingWithTextWindowsPickedButTheAttributeBasisChosenStopsWithItsWarning()
        {
            string src = Host.Sample();
            var st = new DivdState { S = Plain() };
            st.S.Basis = 2; st.S.SaveMode = 1;
            st.S.Phrase = Text(new Win { X1 = 220, Y1 = 30, X2 = 420, Y2 = 50 });
            st.LastList.Add(src);
            List<string> said;
            // The false argument goes to the private Execute handler; Press closes the one message
            // box it shows and returns that box's text.
            using (var f = new DivdForm(st)) said = Host.Press(f, "Execute", false);
            Assert.Contains("[이름 문구 지정]", said.Single());
            // Only the source file remains in its folder, so nothing was saved after the warning.
            Assert.Equal(new[] { src }, Directory.GetFiles(Path.GetDirectoryName(src)));
        }

        static DivdSettings Plain()
        {
            return new DivdSettings { Frame = new FrameGeom { BlockName = "FRAME", Kind = "Block", X1 = 0, Y1 = 0, X2 = 420, Y2 = 297 } };
        }

        static NameSpec Text(params Win[] w) { return new NameSpec { Mode = "Text", Wins = w.ToList() }; }

        static DivdJob Job(DivdSettings s, string file)
        {
            DivdJob job = new DivdJob { S = s };
            job.Files.Add(new DwgItem { Path = file });
            return job;
        }

        /// <summary>The file names written, sorted, after checking they all went to dir.</summary>
        static string[] Names(DivdJob job, string dir)
        {
            // Both sides go through GetFullPath, so a relative folder or a different path spelling
            // does not make the same folder compare unequal.
            Assert.All(job.Outputs, o => Assert.Equal(Path.GetFullPath(dir), Path.GetDirectoryName(Path.GetFullPath(o))));
            return job.Outputs.Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        /// <summary>Model space of a drawing file: entity kinds, with texts and attribute values.</summary>
        static List<string> Content(string path)
        {
            var l = new List<string>();
            using (Database db = new Database(false, true))
            {
                db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
                using (Transaction tr = db.TransactionManager.StartTransaction())
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                    {
                        DBObject o = tr.GetObject(id, OpenMode.ForRead);
                        string k = o.GetType().Name;
                        if (o is DBText) k += " " + ((DBText)o).TextString;
                        // A frame is listed with its attribute values joined by /, such as
                        // 평면도/A-102.
                        if (o is BlockReference) k += " " + string.Join("/", DwgUtil.Attrs((BlockReference)o, tr).Select(a => a.Value));
                        l.Add(k);
                    }
            }
            return l;
        }
    }
}
