/*
 * Asks which layout to search and offers the layout names of the active drawing in a combo box.
 * The trimmed answer is stored in S.LayoutName only when the dialog ends with OK and the text
 * isn't blank.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BraroRen
{
    public partial class CalsForm
    {
        /// <summary>[지정한 배치] 에서 찾아볼 배치 이름을 묻는다. 지금 도면의 배치들을 목록으로 준다.</summary>
        private void AskLayout()
        {
            // With no active document the list stays empty, but a name can still be typed in.
            List<string> names = new List<string>();
            var doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc != null)
                using (DwgSession s = DwgSession.FromDocument(doc, false))
                using (Transaction tr = s.Db.TransactionManager.StartTransaction())
                    names = s.Spaces(tr).Where(x => !x.IsModel).Select(x => x.Name).ToList();
            using (Form f = new Form { Text = "PELVOVAN PLOT - 배치 이름", Font = Ui.F, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterScreen })
            {
                Ui.Lbl(f, "찾아볼 배치(Layout) 이름 :", 12, 12, 0, 17, false);
                ComboBox cb = Ui.Cmb(f, 12, 36, 276, names.ToArray(), 0, false);
                // A saved name is shown even when the current drawing has no layout by that name.
                if (!string.IsNullOrWhiteSpace(S.LayoutName)) cb.Text = S.LayoutName;
                Button[] b = Ui.Frame(f, "배치 이름", 300, 72,
                    Ui.Fb("취소", null, false, true, DialogResult.Cancel),
                    Ui.Fb("확인", null, true, true, DialogResult.OK));
                // b[1] is 확인 and b[0] is 취소, in the order the buttons were passed to Ui.Frame.
                f.AcceptButton = b[1]; f.CancelButton = b[0];
                // Cancel or an empty entry leaves the previous name unchanged.
                if (Ui.Show(f) == DialogResult.OK && cb.Text.Trim().Length > 0) S.LayoutName = cb.Text.Trim();
            }
        }
    }
}
