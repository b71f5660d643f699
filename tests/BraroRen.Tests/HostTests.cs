/*
 * Runs the host program as a separate process with a fresh sample and checks what it prints: the
 * load message, the ribbon tab with its eight command buttons, and the version line from IJVER,
 * whose licence part may be any of four states.
 */
using Xunit;

namespace BraroRen.Tests
{
    public class HostTests
    {
        [Fact]
        public void LoadPrintsTheLoadLineAndTheRibbonTabWithEightButtons()
        {
            string o = Host.Run(Host.Sample());
            Assert.Contains("PELVOVAN PLOT 이(가) 로드되었습니다.", o);
            Assert.Contains("Ribbon tab \"PELVOVAN PLOT\" (BRAROREN_TAB)", o);
            foreach (string c in new[] { "IJPLOT", "IJNUM", "IJSPLIT", "IJINS", "IJATTR", "IJLIST", "IJSCALE", "IJLIC" })
                Assert.Contains("<" + c + ">", o);
        }

        [Fact]
        public void IjverPrintsVersionRuntimeAndLicenceStatus()
        {
            string o = Host.Run(Host.Sample(), "IJVER");
            Assert.Matches(@"PELVOVAN PLOT v1\.0\.0  /  Mono [^/]+  /  (평가판|정식|PC 시계|평가판 기록)", o);
        }
    }
}
