using System.Windows.Forms;

namespace BraroRen
{
    // Compile-only placeholder; the IJLIST issue writes the dialog.
    public class DtcForm : Form
    {
        public DtcForm(DtcState st, DtcRegistry reg) { Text = "PELVOVAN PLOT - 도곽 목록표"; }
    }
}
