using System.Windows.Forms;

namespace BraroRen
{
    // Compile-only placeholder; the IJINS issue writes the dialog.
    public class MuinForm : Form
    {
        public MuinForm(MuinState st) { Text = "PELVOVAN PLOT - 다중 삽입"; }
    }

    public static partial class MuinEngine
    {
        static void RenameInSource(Autodesk.AutoCAD.DatabaseServices.Database src, MuinSettings s, int seq, string baseName) { }
    }
}
