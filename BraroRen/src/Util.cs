/*
 * Shared helpers: a per-user folder under AppData with a timestamped log file, XML saving and
 * loading of objects, and string utilities. The string utilities cover file names, AutoCAD text
 * codes, natural sorting, zero padding, and culture-tolerant number parsing and formatting. Log,
 * SaveXml and LoadXml catch their own exceptions, so callers never see I/O errors from them. Save
 * and load failures are written to the log instead.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;

namespace BraroRen {
    public static class Util {
        public const string Version = "1.0.0";
        private static readonly object logLock = new object();

        /// <summary>
        /// The path is rebuilt on every access and the folder is created if missing. Creation
        /// errors are ignored, so the path comes back even if the folder does not exist.
        /// </summary>
        public static string DataDir {
            get {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BraroRen");
                try { Directory.CreateDirectory(d); } catch { }
                return d;
            }
        }
        public static void Log(string s) {
            try {
                // The lock serialises appends from threads in this process. Any write failure is
                // dropped without a trace.
                lock (logLock) { File.AppendAllText(Path.Combine(DataDir, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + Environment.NewLine, Encoding.UTF8); }
            } catch { }
        }
        public static string RuntimeInfo() { return RuntimeInformation.FrameworkDescription; }

        public static void SaveXml<T>(string file, T obj) {
            try {
                // The object is written to a .tmp file first and replaces the target only
                // afterwards. A serialisation failure leaves the existing file untouched, though
                // the .tmp file may remain.
                string tmp = file + ".tmp";
                using (FileStream fs = File.Create(tmp)) { new XmlSerializer(typeof(T)).Serialize(fs, obj); }
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
            } catch (Exception ex) { Log("SaveXml " + file + ": " + ex.Message); }
        }
        public static T LoadXml<T>(string file) where T : class, new() {
            try {
                if (File.Exists(file)) {
                    using (FileStream fs = File.OpenRead(file)) { return (T)new XmlSerializer(typeof(T)).Deserialize(fs); }
                }
            } catch (Exception ex) { Log("LoadXml " + file + ": " + ex.Message); }
            // A missing, unreadable or malformed file yields a fresh default instance.
            return new T();
        }

        // Keep a value legal as a Windows file name.
        public static string SafeFileName(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            char[] inv = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder();
            // Invalid file-name characters and control characters below 32 become '_'. Surrounding
            // spaces and trailing dots are then trimmed, so "a:b. " gives "a_b".
            foreach (char c in s) sb.Append(inv.Contains(c) || c < 32 ? '_' : c);
            return sb.ToString().Trim().TrimEnd('.');
        }

        // Strip AutoCAD text codes so %%C renders as Ø and inline fractions as plain "/".
        public static string PlainText(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                // Backslash codes: \P and \~ become spaces, and \\, \{ and \} keep the second
                // character. \L, \O and \K toggles are dropped, and the remaining listed codes are
                // skipped up to the next ';'.
                if (c == '\\' && i + 1 < s.Length) {
                    char n = s[i + 1];
                    if (n == 'P' || n == 'p') { sb.Append(' '); i++; continue; }
                    if (n == '\\' || n == '{' || n == '}') { sb.Append(n); i++; continue; }
                    if (n == '~') { sb.Append(' '); i++; continue; }
                    if ("LlOoKk".IndexOf(n) >= 0) { i++; continue; }
                    if ("ACcFfHhQqTtWwpS".IndexOf(n) >= 0) {
                        // The search starts at the backslash. If no ';' follows, the code falls
                        // through and the backslash is kept as an ordinary character.
                        int e = s.IndexOf(';', i);
                        if (e > 0) {
                            if (n == 'S') {
                                // For a stacked fraction such as "\S1^2;", the text between the
                                // code and ';' is taken and output as "1/2". '#' separators also
                                // become '/'.
                                string frac = s.Substring(i + 2, e - i - 2).Replace('^', '/').Replace('#', '/');
                                sb.Append(frac);
                            }
                            i = e; continue;
                        }
                    }
                }
                // Unescaped braces only group formatting, so they are removed.
                if (c == '{' || c == '}') continue;
                if (c == '%' && i + 2 < s.Length && s[i + 1] == '%') {
                    // %% codes ignore case: %%d gives °, %%p gives ±, %%c gives Ø, and %%u or %%o
                    // is removed. Any other %% sequence is copied unchanged.
                    char d = char.ToLowerInvariant(s[i + 2]);
                    if (d == 'd') { sb.Append('°'); i += 2; continue; }
                    if (d == 'p') { sb.Append('±'); i += 2; continue; }
                    if (d == 'c') { sb.Append('Ø'); i += 2; continue; }
                    if (d == 'u' || d == 'o') { i += 2; continue; }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static string RemoveSpaces(string s) {
            // Removes every whitespace character, including tabs and newlines. null and "" come
            // back unchanged.
            return string.IsNullOrEmpty(s) ? s : new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        // Mixed alpha/number compare: "2" < "10", "A 9" < "A 10", leading zeros equal in number.
        public static int NaturalCompare(string a, string b) {
            // null sorts like "", so two nulls compare equal.
            if (a == null) a = ""; if (b == null) b = "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length) {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j])) {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Trimming leading zeros makes "007" equal "7". A longer digit run is the
                    // larger number, and runs of equal length compare digit by digit, so long runs
                    // are never parsed into an integer that could overflow.
                    string na = a.Substring(si, i - si).TrimStart('0');
                    string nb = b.Substring(sj, j - sj).TrimStart('0');
                    if (na.Length != nb.Length) return na.Length - nb.Length;
                    int c = string.CompareOrdinal(na, nb);
                    if (c != 0) return c;
                } else {
                    // Other characters compare case-insensitively by their upper-case code.
                    int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // When one string is a prefix of the other, the shorter sorts first, so "A" comes
            // before "A1".
            return (a.Length - i) - (b.Length - j);
        }

        public static string Pad(int n, int digits) {
            // Pad(7, 3) gives "007". A digits value below 1 counts as 1, and longer numbers are
            // never cut.
            return n.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, digits), '0');
        }

        public static double ParseDouble(string s, double def = 0) {
            double v;
            // Invariant culture is tried first, so "1.5" parses everywhere. Float does not allow
            // thousands separators, so invariant rejects "1,5" and the current culture then
            // accepts it in comma-decimal locales. null, blank or unparsable text returns def.
            if (double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            if (double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out v)) return v;
            return def;
        }

        public static string Fmt(double v, int max = 4) {
            // Rounds to max decimal places and prints without trailing zeros and without culture.
            // Fmt(2.50004) gives "2.5" and Fmt(3) gives "3".
            return Math.Round(v, max).ToString("0." + new string('#', max), CultureInfo.InvariantCulture);
        }
    }
}
