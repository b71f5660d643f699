/*
 * Installs and removes an AutoCAD plugin bundle by unpacking the embedded manifest resource
 * "bundle.zip" into a plugins folder. Main parses the switches and resolves that folder through
 * PluginsRoot. In silent mode it calls DoInstall or DoUninstall directly and prints their message;
 * otherwise it opens MainForm, whose buttons call the same two methods. Detect reads the AutoCAD
 * releases from the registry and uses Has to check whether the zip carries a build for each one.
 * Install deletes the old and current bundle folders before extracting, and delete failures
 * surface as IOException messages that callers print or show.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

// PELVOVAN PLOT 설치/제거 프로그램. 설치 파일(MSI/EXE) 없이 .bundle 폴더만 배치하는
// AutoCAD 플러그인 배포 방식. bundle.zip 이 이 실행 파일에 내장된다.
// 사용법 : PELVOVAN-PLOT-Setup.exe                     (설치 대화상자)
//          PELVOVAN-PLOT-Setup.exe /silent /install    (조용한 설치)
//          PELVOVAN-PLOT-Setup.exe /silent /uninstall  (조용한 제거)
//          PELVOVAN-PLOT-Setup.exe /dest <폴더>         (폴더 지정)
static class Program
{
    /// <summary>
    /// Shown only in the dialog title, as "(v1.0.0)".
    /// </summary>
    const string Version = "1.0.0";
    /// <summary>
    /// Folder name under the plugins root. DoInstall rebuilds this folder and DoUninstall deletes
    /// it.
    /// </summary>
    const string BundleName = "BraroRen.bundle";

    /// <summary>
    /// A non-empty /dest value replaces the per-user default of
    /// %AppData%\Autodesk\ApplicationPlugins. A null or empty value falls back to the default.
    /// </summary>
    static string PluginsRoot(string over)
    {
        if (!string.IsNullOrEmpty(over)) return over;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk", "ApplicationPlugins");
    }

    [STAThread]
    static int Main(string[] args)
    {
        string over = null;
        bool silent = false, uninstall = false, install = false;
        // Switches are matched case-insensitively with either a / or - prefix, and unknown
        // arguments are ignored. A trailing /dest with no following value is dropped, so the
        // default root is used.
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i].ToLowerInvariant();
            if (a == "/silent" || a == "-silent") silent = true;
            else if (a == "/uninstall" || a == "-uninstall") uninstall = true;
            else if (a == "/install" || a == "-install") install = true;
            else if ((a == "/dest" || a == "-dest") && i + 1 < args.Length) over = args[++i];
        }
        // Silent mode needs /install or /uninstall; /silent alone still opens the dialog. If both
        // are given, uninstall wins, because of the ternary below.
        if (silent && (install || uninstall))
        {
            try
            {
                // The exit code is 0 on success and 1 on any exception, with the exception message
                // printed after "ERROR".
                Console.WriteLine(uninstall ? DoUninstall(PluginsRoot(over)) : DoInstall(PluginsRoot(over)));
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR " + ex.Message);
                return 1;
            }
        }
        // These calls must come before the first form is created, so they run only on the dialog
        // path.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(PluginsRoot(over)));
        return 0;
    }

    /// <summary>
    /// Matches by suffix after turning backslashes into slashes, ignoring case. For example,
    /// "Contents/net8_2025/BraroRen.dll" matches an entry
    /// "BraroRen.bundle/Contents/net8_2025/BraroRen.dll". Each call reopens the resource.
    /// </summary>
    public static bool Has(string res)
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("bundle.zip"))
        using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
            return zip.Entries.Any(e => e.FullName.Replace('\\', '/').EndsWith(res, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Deletes any leftover bundle folders, then removes the current bundle so no stale files
    /// survive. It then writes every zip entry under root and returns a summary that counts files
    /// only.
    /// </summary>
    public static string DoInstall(string root)
    {
        Directory.CreateDirectory(root);
        // 이름 바뀐 예전 묶음(*.Bundle)은 치운다.
        foreach (string old in OldBundles)
        {
            TryDelete(Path.Combine(root, old));
        }
        string dest = Path.Combine(root, BundleName);
        // Unlike TryDelete above, a failure here aborts the install. Any files still held open by
        // a running AutoCAD make the delete throw.
        if (Directory.Exists(dest))
        {
            try { Directory.Delete(dest, true); }
            catch (Exception ex) { throw new IOException("기존 설치 파일을 지울 수 없습니다. AutoCAD 를 완전히 종료한 뒤 다시 실행해 주세요.\n(" + ex.Message + ")"); }
        }
        int n = 0;
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("bundle.zip"))
        using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
        {
            // 엔트리 이름이 곧 플러그인 폴더 기준 경로다.
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The prefix ends in a separator so that a sibling folder sharing the name's start
            // does not pass the check. For example, root "C:\P" gives "C:\P\", which "C:\PX\a"
            // does not start with.
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                string rel = e.FullName.Replace('/', Path.DirectorySeparatorChar);
                string fp = Path.GetFullPath(Path.Combine(root, rel));
                // An entry whose full path resolves outside root, such as one starting with "../",
                // is skipped without an error.
                if (!fp.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                // Entries ending in a slash are directory markers: they only create a folder and
                // are not counted.
                if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) { Directory.CreateDirectory(fp); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(fp));
                using (FileStream f = File.Create(fp))
                using (Stream es = e.Open()) es.CopyTo(f);
                // Counts only files actually written. Skipped entries and directory entries leave
                // n unchanged.
                n++;
            }
        }
        return "설치 완료: " + dest + " (파일 " + n + "개)";
    }

    /// <summary>
    /// Deletes the current bundle folder and each older name. It stops at the first folder that
    /// cannot be deleted, so later folders may remain.
    /// </summary>
    public static string DoUninstall(string root)
    {
        bool removed = false;
        string[] targets = new string[] { Path.Combine(root, BundleName) }
            .Concat(OldBundles.Select(o => Path.Combine(root, o))).ToArray();
        foreach (string d in targets)
        {
            if (!Directory.Exists(d)) continue;
            // Set before the delete, so a folder that exists but fails to delete still throws
            // rather than reporting "not installed".
            removed = true;
            try { Directory.Delete(d, true); }
            catch (Exception ex) { throw new IOException("제거하지 못했습니다. AutoCAD 를 완전히 종료한 뒤 다시 실행해 주세요.\n(" + ex.Message + ")"); }
        }
        return removed ? "제거했습니다." : "설치되어 있지 않습니다.";
    }
    // 이름이 바뀌었던 예전 배포본(X.bundle) — Load 되지 않도록 함께 치운다.
    static readonly string[] OldBundles = new string[] { };

    /// <summary>
    /// Best-effort delete used for old bundles: a missing folder is ignored, and any error is
    /// swallowed.
    /// </summary>
    static void TryDelete(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch { }
    }

    /// <summary>
    /// Year is the display year. Supported means the zip carries a matching DLL for that release.
    /// </summary>
    public class Acad { public string Year; public bool Supported; }

    /// <summary>
    /// Maps registry release keys to a year and a build folder. A null folder marks a release that
    /// is listed but never supported.
    /// </summary>
    public static List<Acad> Detect()
    {
        // Registry key names are case-insensitive (Mono's registry hands them back in lower case).
        Dictionary<string, string[]> map = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            {"R24.1", new string[]{"2022", "net48_2022"}}, {"R24.2", new string[]{"2023", "net48_2023"}}, {"R24.3", new string[]{"2024", "net48_2024"}},
            {"R25.0", new string[]{"2025", "net8_2025"}}, {"R25.1", new string[]{"2026", "net8_2026"}},
            {"R24.0", new string[]{"2021", null}}, {"R26.0", new string[]{"2027", null}},
        };
        List<Acad> res = new List<Acad>();
        // Any registry exception ends the scan early and returns the releases gathered so far,
        // with no error shown.
        try
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD"))
            {
                if (k == null) return res;
                // Ordinal sort, so "R24.1" comes before "R25.0" and the list runs from oldest to
                // newest. Keys not in the map are skipped.
                foreach (string s in k.GetSubKeyNames().OrderBy(x => x))
                {
                    if (!map.ContainsKey(s)) continue;
                    // A release key that cannot be opened or has no subkeys is treated as broken
                    // and left out.
                    using (RegistryKey ver = k.OpenSubKey(s))
                        if (ver == null || ver.GetSubKeyNames().Length == 0) continue;   // 깨진 키는 뺀다
                    string[] v = map[s];
                    // Supported requires both a known build folder and that folder's DLL inside
                    // the embedded zip.
                    res.Add(new Acad { Year = v[0], Supported = v[1] != null && Has("Contents/" + v[1] + "/BraroRen.dll") });
                }
            }
        }
        catch { }
        return res;
    }

    class MainForm : Form
    {
        static readonly Color Navy = Color.FromArgb(30, 42, 90), Blue = Color.FromArgb(47, 91, 216), Amber = Color.FromArgb(255, 179, 31), Soft = Color.FromArgb(243, 245, 251);
        string root;
        Label lblStatus;

        /// <summary>
        /// Builds a fixed-position layout designed at 96 DPI. AutoScaleMode.Dpi scales it on
        /// screens with higher DPI.
        /// </summary>
        public MainForm(string root)
        {
            this.root = root;
            Text = "PELVOVAN PLOT 설치 (v" + Version + ")";
            Font = SystemFonts.MessageBoxFont;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(580, 470);
            BackColor = Color.White;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Panel top = new Panel { Left = 0, Top = 0, Width = 580, Height = 96, BackColor = Navy };
            Controls.Add(top);
            top.Controls.Add(new Panel { Left = 0, Top = 92, Width = 580, Height = 4, BackColor = Amber });
            top.Controls.Add(new Label { Text = "PELVOVAN PLOT", ForeColor = Color.White,
                Left = 22, Top = 12, Width = 400, Height = 44, Font = new Font(Font.FontFamily, 22f, FontStyle.Bold) });
            top.Controls.Add(new Label { Text = "도곽 기준 다중 출력 · 도면 정리 도구   |   AutoCAD 2022 ~ 2026",
                ForeColor = Color.FromArgb(201, 212, 255), Left = 24, Top = 60, Width = 540, Height = 22 });

            Controls.Add(new Label { Text = "제공 기능", Left = 22, Top = 112, Width = 200, Height = 22,
                Font = new Font(Font, FontStyle.Bold), ForeColor = Navy });
            string[] fs = { "다중 출력(IJPLOT)  —  여러 도면의 도곽을 찾아 한 번에 PDF 출력",
                            "번호 입력(IJNUM)  ·  분할 저장(IJSPLIT)  ·  다중 삽입(IJINS)",
                            "속성 편집(IJATTR)  ·  목록표(IJLIST)  ·  축척 조회(IJSCALE)" };
            for (int i = 0; i < fs.Length; i++)
                Controls.Add(new Label { Text = "•  " + fs[i], Left = 30, Top = 138 + i * 24, Width = 530, Height = 22 });

            Controls.Add(new Label { Text = "이 PC 의 AutoCAD", Left = 22, Top = 222, Width = 200, Height = 22,
                Font = new Font(Font, FontStyle.Bold), ForeColor = Navy });
            StringBuilder sb = new StringBuilder();
            // Detect runs once here, so the list reflects the PC when the dialog opens and is not
            // refreshed after install.
            List<Acad> found = Detect();
            // Append without a newline because this text is the only line. Each found release
            // instead takes its own line.
            if (found.Count == 0) sb.Append("설치된 AutoCAD 를 찾지 못했습니다. (그래도 설치는 가능합니다.)");
            foreach (Acad a in found) sb.AppendLine("AutoCAD " + a.Year + "   " + (a.Supported ? "✔ 지원 (설치 가능)" : "✖ 지원하지 않는 버전"));
            Panel box = new Panel { Left = 22, Top = 248, Width = 536, Height = 96, BackColor = Soft };
            box.Controls.Add(new Label { Text = sb.ToString(), Left = 12, Top = 8, Width = 510, Height = 82 });
            Controls.Add(box);

            lblStatus = new Label { Text = "[설치] 후 AutoCAD 를 다시 시작하면 리본에 [PELVOVAN PLOT] 탭이 나타납니다.\n처음 3일은 평가판으로 쓸 수 있고, 이후에는 라이선스 코드가 필요합니다.",
                Left = 22, Top = 352, Width = 536, Height = 40, ForeColor = Blue };
            Controls.Add(lblStatus);

            Button b1 = Btn("설치", 108, 400, true);
            b1.Click += delegate { Run(false); };
            Controls.Add(b1);
            Button b2 = Btn("제거", 232, 400, false);
            b2.Click += delegate { Run(true); };
            Controls.Add(b2);
            Button b3 = Btn("닫기", 356, 400, false);
            b3.Click += delegate { Close(); };
            Controls.Add(b3);
            // Enter triggers install.
            AcceptButton = b1;

            Controls.Add(new Label { Text = "AutoCAD 는 Autodesk, Inc. 의 상표이며, PELVOVAN PLOT 은 Autodesk 와 제휴·후원 관계가 없습니다.\n© pridelio",
                Left = 22, Top = 436, Width = 536, Height = 32, ForeColor = Color.Gray, Font = new Font(Font.FontFamily, 8f) });
        }

        // 단색 버튼
        static Button Btn(string text, int x, int y, bool primary)
        {
            // Primary buttons are navy-filled with white text. The others are white with navy text
            // and a pale border.
            return new Button
            {
                Text = text, Left = x, Top = y, Width = 110, Height = 34,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                FlatAppearance = { BorderColor = primary ? Navy : Color.FromArgb(184, 192, 218) },
                BackColor = primary ? Navy : Color.White,
                ForeColor = primary ? Color.White : Navy,
            };
        }

        /// <summary>
        /// Shared handler for the install and remove buttons. It warns first if any "acad" process
        /// is running, and any answer other than Yes cancels.
        /// </summary>
        void Run(bool uninstall)
        {
            // 실행 중인 AutoCAD가 이 폴더를 잡고 있으면 삭제에 실패하므로 먼저 확인
            if (Process.GetProcessesByName("acad").Length > 0 &&
                MessageBox.Show("AutoCAD 가 실행 중입니다.\nAutoCAD 를 완전히 종료한 뒤 진행하는 것이 안전합니다.\n\n계속할까요?", "PELVOVAN PLOT",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            try
            {
                Cursor = Cursors.WaitCursor;
                // The work runs on the UI thread, so the dialog does not respond until extraction
                // or deletion finishes.
                string msg = uninstall ? DoUninstall(root) : DoInstall(root);
                Cursor = Cursors.Default;
                if (uninstall)
                {
                    MessageBox.Show(msg, "PELVOVAN PLOT", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    lblStatus.Text = msg;
                }
                else
                {
                    lblStatus.Text = "설치가 완료되었습니다.";
                    MessageBox.Show(msg + "\n\n" +
                        "다음 순서로 확인하세요.\n" +
                        "1) AutoCAD 를 새로 시작합니다.\n" +
                        "2) 처음 한 번 \"서명되지 않은 실행 파일\" 보안 창이 뜨면 [Always Load] 를 누릅니다.\n" +
                        "3) 상단 리본의 [PELVOVAN PLOT] 탭에서 기능을 사용합니다.\n   (명령줄에 IJVER 를 입력하면 설치 확인이 됩니다.)",
                        "PELVOVAN PLOT 설치 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Restores the cursor on failure too and shows the exception text, such as the
                // "close AutoCAD" IOException from the delete steps.
                Cursor = Cursors.Default;
                MessageBox.Show(ex.Message, "PELVOVAN PLOT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
