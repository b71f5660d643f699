/*
 * This is the add-in's load entry point. AutoCAD calls Initialize when the assembly loads. It
 * hooks assembly resolution, logs runtime and licence status, installs the ribbon and prints a
 * load message. Each step has its own try, so a failure in one never stops the others.
 */
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace BraroRen
{
    public class Bootstrap : IExtensionApplication
    {
        public void Initialize()
        {
            // Registered before anything else so that later steps referencing these assemblies can
            // resolve them.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolve;
            try { Util.Log("Initialize  v" + Util.Version + "  " + Util.RuntimeInfo() + "  " + LicenseGate.StatusLine()); } catch { }
            try { RibbonUi.Install(); } catch (Exception ex) { Util.Log("ribbon: " + ex); }
            try
            {
                // MdiActiveDocument can be null when no drawing is open. The null check then skips
                // the message.
                Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                if (ed != null)
                    ed.WriteMessage("\nPELVOVAN PLOT 이(가) 로드되었습니다. (IJPLOT, IJNUM, IJSPLIT, IJINS, IJATTR, IJLIST, IJSCALE)  " + LicenseGate.StatusLine() + "\n");
            }
            catch { }
        }

        public void Terminate() { }

        /// <summary>ObjectARX 관리 어셈블리가 자동으로 잡히지 않는 경우 대비</summary>
        private static System.Reflection.Assembly OnResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string n = new System.Reflection.AssemblyName(args.Name).Name;
                if (n == null) return null;
                if (n.Equals("acdbmgd", StringComparison.OrdinalIgnoreCase) ||
                    n.Equals("acmgd", StringComparison.OrdinalIgnoreCase) ||
                    n.Equals("accoremgd", StringComparison.OrdinalIgnoreCase) ||
                    n.Equals("AdWindows", StringComparison.OrdinalIgnoreCase) ||
                    n.Equals("AcWindows", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                        if (string.Equals(asm.GetName().Name, n, StringComparison.OrdinalIgnoreCase)) return asm;
                }
            }
            catch { }
            return null;
        }
    }
}
