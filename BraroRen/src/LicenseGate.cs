/*
 * Gate called at command start that turns the license state into allow or deny. A licensed state
 * passes silently. A trial passes with an occasional notice. Any other state opens the
 * registration dialog and re-checks once after it closes. If the check throws, the command is
 * refused.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Win32;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Publishing;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using Autodesk.AutoCAD.Windows;

namespace BraroRen
{
    // ================= LicenseGate =================
    // 명령 시작점에서 호출. 라이선스/평가판이 유효하면 true, 만료되면 안내 후 false.
    public static class LicenseGate
    {
        /// <summary>
        /// Process-wide flag, so the trial notice is printed on the first gated call only, until
        /// the last day.
        /// </summary>
        static bool noticed;

        public static bool Ensure()
        {
            LicStatus st;
            try { st = License.Check(); }
            catch (Exception ex) {
                Util.Log("license check: " + ex.Message);
                Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument?.Editor?.WriteMessage(
                        "\n[PELVOVAN PLOT] 라이선스 상태를 확인할 수 없습니다. IJLIC 에서 라이선스 코드를 입력하세요.\n");
                return false;
            }
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                     .DocumentManager.MdiActiveDocument?.Editor;
            if (st.State == LicState.Licensed) return true;
            // During the trial's final day (`DaysLeft` ≤ 1) the notice repeats on every call.
            if (st.State == LicState.Trial) {
                // 평가판은 자주 막으면 불편 - 첫 실행과 만료 전날에만 안내
                if (!noticed || st.DaysLeft <= 1) {
                    ed?.WriteMessage("\n[PELVOVAN PLOT] " + st.Message + "  (코드 입력: IJLIC)");
                    noticed = true;
                }
                return true;
            }
            // 라이선스 없음/만료 → 등록창
            using (var dlg = new LicenseForm(st)) {
                // `Ensure` ignores the dialog result and decides from the fresh `Check` below.
                Ui.Show(dlg);
            }
            // Re-reading the state picks up a code activated in the dialog. Closing without one
            // leaves the state expired and the command refused.
            st = License.Check();
            if (st.State == LicState.Licensed || st.State == LicState.Trial) return true;
            ed?.WriteMessage("\n[PELVOVAN PLOT] 평가판 기간이 끝났습니다. IJLIC 에서 라이선스 코드를 입력하세요.\n");
            return false;
        }

        /// <summary>
        /// Returns the current status message, or an empty string if the check throws.
        /// </summary>
        public static string StatusLine()
        {
            try { return License.Check().Message; } catch { return ""; }
        }
    }
}
