/*
 * Registers the AutoCAD commands. IJLIC, IJVER and IJDIAG show license, version and ribbon
 * diagnostics without a license check. The tool commands first call LicenseGate.Ensure and return
 * silently when it fails. They then load their saved state and show their dialog through Ui.Show
 * inside a using block. Exceptions are logged and echoed to the command line, so they never escape
 * into AutoCAD. Most tool commands then call DwgListView.OpenPending once the dialog has closed.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace BraroRen
{
    public class Cmds
    {
        private static void Todo(string name)
        {
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                "\n" + name + " : 준비 중입니다.\n");
        }

        [CommandMethod("IJLIC")]
        public static void Lic()
        {
            // The license form gets the result of License.Check and runs without the gate, so it
            // can be opened while unlicensed.
            try { using (var f = new LicenseForm(License.Check())) Ui.Show(f); }
            catch (System.Exception e) { Util.Log("IJLIC: " + e); Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n오류: " + e.Message + "\n"); }
        }

        [CommandMethod("IJVER")]
        public static void Ver()
        {
            // One command-line line combines the version, the runtime details and the license
            // status line.
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                "\nPELVOVAN PLOT v" + Util.Version + "  /  " + Util.RuntimeInfo() + "  /  " + LicenseGate.StatusLine() + "\n");
        }

        [CommandMethod("IJDIAG")]
        public static void Diag()
        {
            try
            {
                var r = Autodesk.Windows.ComponentManager.Ribbon;
                // The null-conditional reads keep this first log line from throwing when there is
                // no ribbon; anything thrown later is caught and logged below.
                Util.Log("diag: ribbon=" + (r != null) + " tabs=" + r?.Tabs.Count + " active=" + r?.ActiveTab?.Title);
                foreach (Autodesk.Windows.RibbonTab t in r.Tabs)
                {
                    // Only the tab whose Id equals RibbonUi.TabId is inspected.
                    if (t.Id != RibbonUi.TabId) continue;
                    Util.Log("diag: tab visible=" + t.IsVisible + " enabled=" + t.IsEnabled + " panels=" + t.Panels.Count + " active=" + t.IsActive);
                    foreach (var p in t.Panels)
                        Util.Log("diag:  panel " + p.Source.Title + " items=" + p.Source.Items.Count + " vis=" + p.IsVisible);
                    // The tab is forced active, and the next log line records which tab the ribbon
                    // reports as active afterward.
                    t.IsActive = true;
                    Util.Log("diag: after activate -> " + r.ActiveTab?.Title);
                }
            }
            catch (System.Exception e) { Util.Log("diag err: " + e); }
        }

        [CommandMethod("IJNUM")]
        public static void Adn()
        {
            if (!LicenseGate.Ensure()) return;
            try
            {
                // The state and the registry are loaded fresh on every run, so each dialog starts
                // from the saved files.
                AdnState s = AdnState.Load();
                AdnRegistry reg = AdnRegistry.Load();
                using (AdnForm f = new AdnForm(s, reg)) Ui.Show(f);
            }
            catch (System.Exception e)
            {
                Util.Log("ADN: " + e);
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n오류: " + e.Message + "\n");
            }
            // OpenPending runs after the dialog closes, whether it closed normally or threw.
            DwgListView.OpenPending();
        }

        [CommandMethod("IJSPLIT")]
        public static void Divd()
        {
            if (!LicenseGate.Ensure()) return;
            try { using (DivdForm f = new DivdForm(DivdState.Load())) Ui.Show(f); }
            catch (System.Exception e) { Util.Log("DIVD: " + e); Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n오류: " + e.Message + "\n"); }
            DwgListView.OpenPending();
        }

        [CommandMethod("IJINS")]
        public static void Muin()
        {
            if (!LicenseGate.Ensure()) return;
            try { using (MuinForm f = new MuinForm(MuinState.Load())) Ui.Show(f); }
            catch (System.Exception e) { Util.Log("MUIN: " + e); Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n오류: " + e.Message + "\n"); }
            DwgListView.OpenPending();
        }

        [CommandMethod("IJATTR")]
        public static void Cals()
        {
            if (!LicenseGate.Ensure()) return;
            try { using (CalsForm f = new CalsForm(CalsState.Load())) Ui.Show(f); }
            catch (System.Exception e) { Util.Log("CALS: " + e); Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n오류: " + e.Message + "\n"); }
            DwgListView.OpenPending();
        }

        [CommandMethod("IJLIST")]
        public static void Dtc()
        {
            if (!LicenseGate.Ensure()) return;
            try
            {
                DtcState s = DtcState.Load();
                DtcRegistry reg = DtcRegistry.Load();
                using (DtcForm f = new DtcForm(s, reg)) Ui.Show(f);
            }
            catch (System.Exception e)
            {
                Util.Log("DTC: " + e);
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n오류: " + e.Message + "\n");
            }
            DwgListView.OpenPending();
        }

        [CommandMethod("IJSCALE")]
        public static void Dfs()
        {
            if (!LicenseGate.Ensure()) return;
            // Unlike the other tool commands, this one loads no state and does not call
            // OpenPending afterward.
            try { using (DfsForm f = new DfsForm()) Ui.Show(f); }
            catch (System.Exception e) { Util.Log("DFS: " + e); Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n오류: " + e.Message + "\n"); }
        }

        [CommandMethod("IJPLOT")]
        public static void Mpl()
        {
            if (!LicenseGate.Ensure()) return;
            // The document is read before the try block so the catch can write to its editor.
            var doc = Application.DocumentManager.MdiActiveDocument;
            try
            {
                MplState s = MplState.Load();
                MplRegistry reg = MplRegistry.Load();
                using (MplForm f = new MplForm(s, reg, null)) Ui.Show(f);
            }
            catch (System.Exception e)
            {
                Util.Log("MPL: " + e);
                doc.Editor.WriteMessage("\n다중 출력 오류: " + e.Message + "\n");
            }
            DwgListView.OpenPending();
        }
    }
}
