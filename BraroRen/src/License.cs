/*
 * Decides whether this PC may run the plug-in and records what it finds, using either a signed
 * license code bound to the machine or a calendar-limited trial. `Check` reads every trial record
 * and every license slot, and writes the trial record back on each call. A valid stored license
 * wins over the trial. The trial state is judged from the earliest first-run time and the latest
 * last-run time across three stores. `LicenseCore` holds the pure encoding, PC-number and
 * signature-verification functions that both the check and `Activate` rely on. `LicenseForm` is
 * the dialog that shows the PC number and accepts a code.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using Microsoft.Win32;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace BraroRen
{

    // ================= 라이선스 / 평가판 / 정품인증 =================
    //
    // - PC 고유번호(MachineHash) : 하드웨어/설치 단위 8바이트 (MachineGuid 기반)
    // - PC 고유번호(PcId)        : 총판·고객이 보는 번호 (4-4-4-2 자리, 검증 글자 포함)
    // - 라이선스 코드            : 개인키로 서명한 코드.
    //                              패키지에는 공개키(BraroRen.LicensePub, P-256)만 넣음.
    // - 평가판                   : 순수 달력 + 다중 저장소.
    //     * "첫 실행 이후 3일" -> 시계를 뒤로 돌려도 복구되지 않음
    //     * 기록에는 첫 실행 시각/마지막 실행 시각을 저장하고 서로 대조
    //     * 레지스트리(HKCU) + 사용자 폴더 + 공용 폴더 3곳에 중복 저장
    public static class License
    {
        /// <summary>
        /// Trial length in calendar days, counted from the earliest recorded first run.
        /// </summary>
        public const int TrialDays = 3;

        // 기기 고유값 - 라이선스를 만드는 기준.
        public static Func<string> MachineKeyProvider = DefaultMachineKey;

        /// <summary>
        /// Prefers the Windows MachineGuid and reads the 64-bit registry view, so a 32-bit process
        /// still sees the same value. Any failure drops to the fallback below.
        /// </summary>
        static string DefaultMachineKey()
        {
            try {
                using (var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                           RegistryView.Registry64)
                       .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
                    var g = hk?.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrEmpty(g)) return g;
                }
            } catch { }
            // Fallback key built from the machine name and OS version string, so it changes if
            // either changes.
            return Environment.MachineName + "|" + Environment.OSVersion.ToString();
        }

        /// <summary>
        /// Feeds the current provider's key through `LicenseCore.MachineHash`. Replacing
        /// `MachineKeyProvider` therefore changes both the PC number and which codes validate.
        /// </summary>
        public static byte[] MachineHash()
        { return LicenseCore.MachineHash(MachineKeyProvider()); }

        // 총판·고객에게 보여주는 PC 고유번호 (14자리)
        public static string PcId()
        { return LicenseCore.PcId(MachineHash()); }

        // ---------- 평가판 기록 ----------
        //  기록 형식: v1|<첫실행 ticks>|<마지막 실행 ticks>|<MAC>
        //  MAC 은 기기 키 + 두 시각을 묶은 값 -> 값만 베껴 옮기기/숫자 고치기 방지
        //  (이 방지는 '성급하게 복사해도 금방 들통나게' 하는 용도이지 암호 수준 보호는 아님)
        static byte[] RecKey()
        {
            // Per-machine HMAC key, so a record copied from another PC fails its MAC here.
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "BRAROREN|trial|" + MachineKeyProvider()));
        }
        static string Mac(long first, long last)
        {
            // HMACs both tick values and keeps the first 22 Base64 characters of the 44-character
            // digest text. Any edit to either number invalidates the record.
            using (var h = new HMACSHA256(RecKey()))
                return Convert.ToBase64String(h.ComputeHash(
                    Encoding.UTF8.GetBytes("v1|" + first + "|" + last))).Substring(0, 22);
        }
        static string MakeRec(long first, long last)
        { return "v1|" + first + "|" + last + "|" + Mac(first, last); }
        /// <summary>
        /// Accepts only exactly four `|`-separated fields tagged v1 with two parseable longs and a
        /// matching MAC. Null or empty input yields false with both outputs 0.
        /// </summary>
        static bool ParseRec(string s, out long first, out long last)
        {
            first = last = 0;
            var p = (s ?? "").Split('|');
            if (p.Length != 4 || p[0] != "v1") return false;
            if (!long.TryParse(p[1], out first) || !long.TryParse(p[2], out last)) return false;
            return p[3] == Mac(first, last);
        }

        /// <summary>
        /// Slot names are interpreted by `ILicStore`. The prefix picks the store and the `:t`/`:l`
        /// suffix picks trial versus license data.
        /// </summary>
        static readonly string[] TrialSlots = { "reg:t", "user:t", "common:t" };
        static readonly string[] LicSlots   = { "reg:l", "user:l", "common:l" };

        /// <summary>
        /// Writes to every slot and logs per-slot failures instead of throwing, so one unwritable
        /// store does not stop the others.
        /// </summary>
        static void WriteAll(string[] slots, string value)
        {
            foreach (var s in slots) {
                try { Store.Write(s, value); }
                catch (Exception ex) { Util.Log("lic write " + s + ": " + ex.Message); }
            }
        }

        // ---------- 상태 확인 ----------
        // tampered = 기록이 있는데 변조됨(=사용기간 만료 처리)
        public static LicStatus Check()
        {
            // Reading `Now` once keeps all decisions in one call consistent. `Now` is replaceable
            // for tests.
            var now = Now();

            // 가장 늦은 마지막 실행 시각과 가장 이른 첫 실행 시각을 각각 수집
            long last = 0;
            bool anyTrial = false, tampered = false;
            // `long.MaxValue` marks "no first time seen yet". It is only used when `anyTrial`
            // becomes true.
            long minFirst = long.MaxValue;
            foreach (var slot in TrialSlots) {
                string v = null;
                try { v = Store.Read(slot); } catch { }
                if (string.IsNullOrEmpty(v)) continue;
                long f, l;
                // Taking the earliest first and the latest last means deleting or restoring one
                // store cannot shorten the elapsed time or hide a later run.
                if (ParseRec(v, out f, out l)) {
                    anyTrial = true;
                    if (f < minFirst) minFirst = f;
                    if (l > last) last = l;
                }
                else tampered = true;
            }

            // 시스템 시계가 마지막 실행보다 10분 이상 이전 = 되감기로 간주
            bool rolledBack = last > 0;
            // Example: if the last run was 12:00 and the clock now reads 11:45, then 11:45 < 11:50
            // and the check flags a rollback. A reading of 11:55 is tolerated as clock drift.
            if (rolledBack) rolledBack = now.Ticks < last - TimeSpan.FromMinutes(10).Ticks;

            // ① 정품 라이선스가 끼워져 있으면 그걸 우선한다.
            //    (평가판을 안 쓰고 바로 코드만 넣은 PC 도 이 경로를 탄다)
            var lic = ReadLicense(now, rolledBack);
            // Even when licensed, existing trial records are refreshed, so the last-run time keeps
            // advancing for later rollback checks.
            if (lic != null) { Touch(now, anyTrial, minFirst, last); return lic; }

            // ② 평가판 판정
            if (!anyTrial && !tampered) {
                // No readable records and none corrupt counts as a first run: the same fresh
                // record is stamped into all three stores.
                var rec = MakeRec(now.Ticks, now.Ticks);
                WriteAll(TrialSlots, rec);
                return new LicStatus { State = LicState.Trial, DaysLeft = TrialDays,
                    Message = "평가판 " + TrialDays + "일 남음" };
            }
            // Reaching here without a valid record means every non-empty slot failed `ParseRec`.
            if (!anyTrial) // 전부 변조됨 -> 만료
                return new LicStatus { State = LicState.Expired, Tampered = true,
                    Message = "평가판 기록을 확인할 수 없습니다. 라이선스 코드를 입력하세요." };
            if (rolledBack)
                return new LicStatus { State = LicState.Expired, Tampered = true,
                    Message = "PC 시계가 이전 시각으로 바뀌어 평가판을 사용할 수 없습니다. 라이선스 코드를 입력하세요." };

            // 정상 경과 계산 - 첫 실행 이후의 달력 시간으로 판정하므로
            //  시계를 어떻게 돌려도 다음 실행에서 다시 늘어나지 않는다.
            var used = TimeSpan.FromTicks(now.Ticks - minFirst);
            // Rewrites all slots with the earliest first time, which also repairs a store that was
            // deleted or held a corrupt record.
            Touch(now, true, minFirst, last);
            if (used >= TimeSpan.FromDays(TrialDays))
                return new LicStatus { State = LicState.Expired,
                    Message = "평가판 " + TrialDays + "일이 끝났습니다. 라이선스 코드를 입력하세요." };
            // Example: with 1.2 days used, 3 − 1.2 = 1.8 days, which rounds up and shows 2 days
            // left.
            int left = (int)Math.Ceiling((TimeSpan.FromDays(TrialDays) - used).TotalDays);
            return new LicStatus { State = LicState.Trial, DaysLeft = Math.Max(1, left),
                Message = "평가판 " + Math.Max(1, left) + "일 남음" };
        }

        /// <summary>
        /// Does nothing when no valid trial record exists, so the license path never creates a
        /// trial record. `newLast` never moves backwards.
        /// </summary>
        static void Touch(DateTime now, bool anyTrial, long first, long last)
        {
            if (!anyTrial) return;
            long newLast = Math.Max(last, now.Ticks);
            WriteAll(TrialSlots, MakeRec(first, newLast));
        }

        // ② 저장된 정품 라이선스 확인.  만료면 그 이유를 돌려준다.
        //     - 기간 만료일 당일 23:59 까지 쓰고, 다음 날부터 막힌다.
        static LicStatus ReadLicense(DateTime now, bool rolledBack)
        {
            // Slots are tried in order. The first code that validates decides the result, even if
            // a later slot holds a different code.
            foreach (var slot in LicSlots) {
                string code = null;
                try { code = Store.Read(slot); } catch { }
                if (string.IsNullOrWhiteSpace(code)) continue;

                string err; Payloadx px;
                if (!Validate(code, out err, out px)) continue;

                var st = new LicStatus { State = LicState.Licensed, Expiry = px.Expiry,
                    DaysLeft = -1,
                    Message = px.Expiry.HasValue
                        ? "정식 (사용 기간 ~ " + px.Expiry.Value.ToString("yyyy-MM-dd") + ")"
                        : "정식 사용 (영구)" };
                // A code without an expiry is perpetual and ignores clock rollback. An expiring
                // code is refused when the clock was rolled back.
                if (px.Expiry.HasValue) {
                    var until = px.Expiry.Value.AddDays(1); // 사용기간 만료일까지 정상 사용
                    if (now >= until || rolledBack) {
                        return new LicStatus { State = LicState.Expired, Expiry = px.Expiry,
                            Message = rolledBack
                                ? "PC 시계가 이전 시각으로 바뀌었습니다. 시계를 바로잡거나 새 코드를 입력하세요."
                                : "라이선스 사용 기간("
                                  + px.Expiry.Value.ToString("yyyy-MM-dd")
                                  + ")이 끝났습니다. 새 코드를 입력하세요." };
                    }
                    // Example: with the cutoff 30.5 days away, the code reports 31 days left.
                    st.DaysLeft = (int)Math.Ceiling((until - now).TotalDays);
                }
                return st;
            }
            return null;
        }

        // ---------- 코드 검증 / 등록 ----------
        class Payloadx { public DateTime? Expiry; }
        /// <summary>
        /// Checks run in order: text format, then the ECDSA signature over the payload, then the
        /// payload version, then the machine hash. The first failure sets a user-facing message.
        /// </summary>
        static bool Validate(string code, out string error, out Payloadx px)
        {
            error = null; px = null;
            byte[] payload, sig;
            if (!LicenseCore.TryParseCode(code, out payload, out sig)) {
                error = "코드 형식이 올바르지 않습니다. 받은 코드를 그대로 붙여 넣어 주세요."; return false; }
            if (!LicenseCore.Verify(payload, sig)) {
                error = "올바른 코드가 아닙니다. 코드를 다시 확인해 주세요."; return false; }
            var p = LicenseCore.ParsePayload(payload);
            if (p == null || p.Version != 1) {
                error = "이 버전에서 지원하지 않는 코드입니다."; return false; }
            // Binds the code to this PC: the payload's 8 machine bytes must equal the local
            // `MachineHash`.
            if (!p.Machine.SequenceEqual(MachineHash())) {
                error = "이 PC 용 코드가 아닙니다. 다른 PC 의 코드이거나, PC 고유번호가 달라졌습니다."; return false; }
            px = new Payloadx { Expiry = p.Expiry };
            return true;
        }

        /// <summary>
        /// Stores a code only after it validates and is not already past its expiry cutoff. Trial
        /// records are left untouched.
        /// </summary>
        public static bool Activate(string code, out string error)
        {
            string err; Payloadx px;
            if (!Validate(code, out err, out px)) { error = err; return false; }
            // Uses the same "expiry day plus one" cutoff as `ReadLicense`, so a code accepted here
            // is not immediately reported expired.
            if (px.Expiry.HasValue && Now() >= px.Expiry.Value.AddDays(1)) {
                error = "이 코드의 사용 기간(" + px.Expiry.Value.ToString("yyyy-MM-dd") + ")이 이미 지났습니다."; return false; }
            // Stores the trimmed text itself rather than decoded bytes. `Validate` re-parses it on
            // every `Check`.
            string c = (code ?? "").Trim();
            WriteAll(LicSlots, c);
            error = null;
            return true;
        }
        /// <summary>
        /// Replaceable clock. All comparisons use UTC ticks.
        /// </summary>
        public static Func<DateTime> Now = () => DateTime.UtcNow;

        /// <summary>
        /// Replaceable storage backend, used by both the trial records and the license code.
        /// </summary>
        public static ILicStore Store = new SystemStore();

        /// <summary>
        /// Maps slots onto one HKCU registry key and two files. Any slot not prefixed `reg:` or
        /// `user:` goes to the common folder.
        /// </summary>
        sealed class SystemStore : ILicStore
        {
            // reg: HKCU\Software\BraroRen   /  user: %AppData%\BraroRen  /  common: %ProgramData%\BraroRen
            const string RegPath = @"Software\BraroRen";
            static string UserFile(string name)
            { return Path.Combine(Environment.GetFolderPath(
                      Environment.SpecialFolder.ApplicationData), "BraroRen", name); }
            static string CommonFile(string name)
            { return Path.Combine(Environment.GetFolderPath(
                      Environment.SpecialFolder.CommonApplicationData), "BraroRen", name); }
            /// <summary>
            /// `:l` slots map to license.dat and every other slot to cfg.dat.
            /// </summary>
            static string Name(string slot)
            { return slot.EndsWith(":l") ? "license.dat" : "cfg.dat"; }

            public string Read(string slot)
            {
                // A missing key yields null, which callers treat as an empty slot.
                if (slot.StartsWith("reg:")) {
                    using (var hk = Registry.CurrentUser.OpenSubKey(RegPath))
                        return hk?.GetValue(slot.EndsWith(":l") ? "License" : "Cfg") as string;
                }
                // A missing file also yields null. Trimming removes stray whitespace around a
                // hand-edited value.
                string p = slot.StartsWith("user:") ? UserFile(Name(slot)) : CommonFile(Name(slot));
                if (!File.Exists(p)) return null;
                return File.ReadAllText(p, Encoding.UTF8).Trim();
            }
            public void Write(string slot, string value)
            {
                if (slot.StartsWith("reg:")) {
                    using (var hk = Registry.CurrentUser.CreateSubKey(RegPath))
                        hk.SetValue(slot.EndsWith(":l") ? "License" : "Cfg", value);
                    return;
                }
                string p = slot.StartsWith("user:") ? UserFile(Name(slot)) : CommonFile(Name(slot));
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                // Creates the folder first and writes UTF-8 without a BOM, so a later `Read`
                // returns exactly the stored text.
                File.WriteAllText(p, value, new UTF8Encoding(false));
            }
        }
    }

    // =======================================================================
    //  라이선스 핵심 (DLL 없이 동작하는 결정적 함수들)
    //  코드 = Base32( 12바이트 내용 + 64바이트 서명 ) 를 5자리씩 끊은 것
    // =======================================================================
    public static partial class LicenseCore
    {
        public static readonly DateTime Epoch =
            new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// 32 symbols, so each character carries 5 bits.
        /// </summary>
        public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // 32, 혼동문자 제외
        public const int PayloadLen = 12;
        public const int SigLen = 64;

        public partial class Payload
        {
            public byte Version = 1;
            public byte[] Machine = new byte[8];
            public byte Flags;
            public ushort ExpiryDay;
        }

        /// <summary>
        /// Emits one character per 5 bits, most significant first. Example: 8 bytes = 64 bits give
        /// 12 full characters plus 4 leftover bits.
        /// </summary>
        public static string Base32(byte[] data)
        {
            var sb = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (var b in data) {
                buffer = (buffer << 8) | b; bits += 8;
                while (bits >= 5) { bits -= 5;
                    sb.Append(Alphabet[(buffer >> bits) & 31]); }
                buffer &= (1 << bits) - 1;
            }
            // Leftover bits are left-aligned and zero-padded into one final character, so 8 bytes
            // encode to 13 characters.
            if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }
        /// <summary>
        /// Skips whitespace and `-` and accepts lower case. Any other character outside the
        /// alphabet returns null.
        /// </summary>
        public static byte[] FromBase32(string s)
        {
            if (s == null) return null;
            var bytes = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (char ch in s) {
                if (char.IsWhiteSpace(ch) || ch == '-') continue;
                int val = Alphabet.IndexOf(char.ToUpperInvariant(ch));
                if (val < 0) return null;
                buffer = (buffer << 5) | val; bits += 5;
                // Emits a byte whenever 8 bits are buffered. Fewer than 8 trailing bits are
                // dropped, which undoes the padding added by `Base32`.
                if (bits >= 8) { bytes.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                    bits -= 8; buffer &= (1 << bits) - 1; }
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// The first 8 bytes of a SHA-256 over a prefixed machine key. This is the value that codes
        /// are bound to.
        /// </summary>
        public static byte[] MachineHash(string machineKey)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "BRAROREN|PC|" + machineKey)).Take(8).ToArray();
        }

        // 구성: 13자(해시8바이트) + 검증1자(가중합 검사) → 4-4-4-2
        static char CheckChar(string s13)
        {
            // Weights are 1, 3, 5, … and an odd weight times a nonzero difference below 32 is
            // never 0 mod 32, so any single changed character changes the check character.
            int sum = 0;
            for (int i = 0; i < s13.Length; i++)
                sum += Alphabet.IndexOf(s13[i]) * (2 * i + 1);
            return Alphabet[sum % 32];
        }
        public static string PcId(byte[] hash8)
        {
            // Example: 8 hash bytes give 13 Base32 characters plus 1 check character, 14 in total,
            // laid out 4-4-4-2.
            string core = Base32(hash8) + CheckChar(Base32(hash8)); // 8→13
            return core.Substring(0, 4) + "-" + core.Substring(4, 4) + "-"
                + core.Substring(8, 4) + "-" + core.Substring(PayloadLen);
        }
        // 입력 검증(오타/글자 누락 감지) 후 해시 복원. 실패 시 null.
        public static byte[] ParsePcId(string text)
        {
            // Tolerates dashes, spaces and lower case. Length, alphabet and check character are
            // verified before decoding.
            var core = (text ?? "").Replace("-", "").Replace(" ", "").ToUpperInvariant();
            if (core.Length != 14) return null;
            foreach (var c in core) if (Alphabet.IndexOf(c) < 0) return null;
            if (CheckChar(core.Substring(0, 13)) != core[13]) return null;
            var b = FromBase32(core.Substring(0, 13));
            if (b == null || b.Length < 8) return null;
            var hash = b.Take(8).ToArray();
            // The 13th character holds only 4 data bits. Re-encoding rejects input whose padding
            // bit is set, so each PC number has exactly one accepted spelling.
            if (Base32(hash) != core.Substring(0, 13)) return null;
            return hash;
        }

        /// <summary>
        /// Fixed 12-byte layout: version, flags, 8 machine bytes, then `ExpiryDay` big-endian in
        /// bytes 10–11.
        /// </summary>
        public static byte[] BuildPayload(Payload p)
        {
            var b = new byte[PayloadLen];
            b[0] = p.Version; b[1] = p.Flags;
            Array.Copy(p.Machine, 0, b, 2, 8);
            b[10] = (byte)(p.ExpiryDay >> 8); b[11] = (byte)(p.ExpiryDay & 0xFF);
            return b;
        }
        public static Payload ParsePayload(byte[] b)
        {
            if (b == null || b.Length != PayloadLen) return null;
            var p = new Payload { Version = b[0], Flags = b[1],
                ExpiryDay = (ushort)((b[10] << 8) | b[11]) };
            Array.Copy(b, 2, p.Machine, 0, 8);
            return p;
        }

        /// <summary>
        /// A full code is 12 + 64 = 76 bytes. Shorter input fails, and any bytes beyond 76 are
        /// ignored.
        /// </summary>
        public static bool TryParseCode(string code, out byte[] payload, out byte[] sig)
        {
            payload = null; sig = null;
            var bytes = FromBase32(code);
            if (bytes == null || bytes.Length < PayloadLen + SigLen) return false;
            payload = bytes.Take(PayloadLen).ToArray();
            sig = bytes.Skip(PayloadLen).Take(SigLen).ToArray();
            return true;
        }

        // 결과 코드 텍스트: 5자리씩 끊기(가독성). 대소문자는 검증에서 정규화.
        public static string FormatCode(byte[] payload, byte[] sig)
        {
            // Example: 76 bytes = 608 bits become 122 characters, grouped as 24 blocks of 5 plus
            // one block of 2.
            string s = Base32(payload.Concat(sig).ToArray());
            var groups = new List<string>();
            for (int i = 0; i < s.Length; i += 5)
                groups.Add(s.Substring(i, Math.Min(5, s.Length - i)));
            return string.Join("-", groups);
        }

        /// <summary>
        /// Checks an ECDSA P-256/SHA-256 signature in the 64-byte r‖s form against the embedded
        /// public key. Any exception, including a malformed key or signature, counts as invalid.
        /// </summary>
        public static bool Verify(byte[] payload, byte[] sig)
        {
            try {
                var par = new System.Security.Cryptography.ECParameters {
                    Curve = System.Security.Cryptography.ECCurve.NamedCurves.nistP256,
                    Q = new System.Security.Cryptography.ECPoint {
                        X = LicensePub.Qx, Y = LicensePub.Qy } };
                using (var ec = System.Security.Cryptography.ECDsa.Create(par))
                    return ec.VerifyData(payload, sig,
                        System.Security.Cryptography.HashAlgorithmName.SHA256);
            } catch { return false; }
        }
    }

    // ================= 정품 등록 창 =================
    public class LicenseForm : Form
    {
        TextBox txtCode;
        Label lblStatus;
        Label lblMsg;

        static readonly Color Navy  = Color.FromArgb(30, 42, 90);
        static readonly Color Amber = Color.FromArgb(255, 179, 31);
        static readonly Color Blue  = Color.FromArgb(47, 91, 216);

        /// <summary>
        /// Builds the fixed-size, DPI-scaled dialog in code. `lblStatus` must exist before
        /// `ShowStatus` is called.
        /// </summary>
        public LicenseForm(LicStatus st)
        {
            this.Text = "PELVOVAN PLOT 라이선스";
            this.Font = SystemFonts.MessageBoxFont;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false; this.MinimizeBox = false; this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleDimensions = new SizeF(96f, 96f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(560, 430);
            this.BackColor = Color.White;

            var head = new Panel { Left = 0, Top = 0, Width = 560, Height = 64, BackColor = Navy };
            this.Controls.Add(head);
            head.Controls.Add(new Panel { Left = 0, Top = 60, Width = 560, Height = 4, BackColor = Amber });
            head.Controls.Add(new Label { Text = "PELVOVAN PLOT 라이선스", ForeColor = Color.White,
                Left = 20, Top = 14, Width = 400, Height = 34,
                Font = new Font(this.Font.FontFamily, 16f, FontStyle.Bold) });

            lblStatus = new Label { Left = 20, Top = 78, Width = 520, Height = 44,
                Font = new Font(this.Font, FontStyle.Bold) };
            this.Controls.Add(lblStatus);
            ShowStatus(st);

            // PC 고유번호 안내
            this.Controls.Add(new Label { Text = "① 아래 PC 고유번호를 가온테크에 알려 주세요.",
                Left = 20, Top = 130, Width = 520, Height = 20 });
            var txtPc = new TextBox { Left = 20, Top = 154, Width = 330, ReadOnly = true,
                Text = License.PcId(), Font = new Font("Consolas", 12f),
                BackColor = Color.FromArgb(243, 245, 251) };
            this.Controls.Add(txtPc);
            var btnCopy = new Button { Text = "복사", Left = 362, Top = 152, Width = 80, Height = 30 };
            // The handler runs only after construction, by which time `lblMsg` is assigned.
            // Clipboard failures are ignored.
            btnCopy.Click += delegate {
                try { Clipboard.SetText(txtPc.Text); lblMsg.ForeColor = Blue;
                    lblMsg.Text = "PC 고유번호를 복사했습니다. 카톡·메일에 붙여 넣어 보내세요."; }
                catch { }
            };
            this.Controls.Add(btnCopy);

            // 코드 입력
            this.Controls.Add(new Label { Text = "② 받은 라이선스 코드를 붙여 넣고 [코드 확인] 을 누르세요.",
                Left = 20, Top = 202, Width = 520, Height = 20 });
            txtCode = new TextBox { Left = 20, Top = 226, Width = 520, Height = 84,
                Multiline = true, Font = new Font("Consolas", 10f), ScrollBars = ScrollBars.Vertical };
            this.Controls.Add(txtCode);
            var btnPaste = new Button { Text = "붙여넣기", Left = 20, Top = 318, Width = 90, Height = 32 };
            // Trims the pasted text. `FromBase32` also ignores inner whitespace and dashes.
            btnPaste.Click += delegate { try { txtCode.Text = Clipboard.GetText().Trim(); } catch { } };
            this.Controls.Add(btnPaste);
            var btnOk = new Button { Text = "코드 확인", Left = 120, Top = 318, Width = 130, Height = 32,
                FlatStyle = FlatStyle.Flat, BackColor = Navy, ForeColor = Color.White };
            btnOk.FlatAppearance.BorderColor = Navy;
            // Calls the form's own `Activate` below, not `License.Activate` directly.
            btnOk.Click += delegate { Activate(); };
            this.Controls.Add(btnOk);
            var btnNo = new Button { Text = "닫기", Left = 440, Top = 318, Width = 100, Height = 32,
                DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnNo);
            this.CancelButton = btnNo;

            lblMsg = new Label { Left = 20, Top = 362, Width = 520, Height = 36,
                ForeColor = Color.Firebrick };
            this.Controls.Add(lblMsg);
            var lk = new LinkLabel { Text = "문의: 가온테크   https://gaontech.example",
                Left = 20, Top = 402, Width = 520, Height = 20,
                ForeColor = Color.Gray, LinkColor = Blue, ActiveLinkColor = Navy,
                VisitedLinkColor = Blue };
            lk.LinkArea = new LinkArea(
                lk.Text.IndexOf("https://gaontech.example", StringComparison.Ordinal),
                "https://gaontech.example".Length);
            // After a successful open the link is reset to unvisited. On failure the error is
            // logged and the message label shows a manual instruction.
            lk.LinkClicked += delegate {
                try { Process.Start(new ProcessStartInfo("https://gaontech.example") { UseShellExecute = true });
                    lk.LinkVisited = false;
                } catch (Exception ex) {
                    Util.Log("home link: " + ex.Message);
                    lblMsg.ForeColor = Color.Firebrick;
                    lblMsg.Text     = "홈페이지를 열지 못했습니다. 주소창에 https://gaontech.example 를 입력해 주세요.";
                }
            };
            this.Controls.Add(lk);
        }

        /// <summary>
        /// Red text only for `Expired`. The prefix marker distinguishes licensed, trial and every
        /// other state.
        /// </summary>
        void ShowStatus(LicStatus st)
        {
            lblStatus.ForeColor = st.State == LicState.Expired ? Color.Firebrick : Navy;
            lblStatus.Text = (st.State == LicState.Licensed ? "✔ "
                           : st.State == LicState.Trial ? "● " : "✖ ") + st.Message;
        }

        /// <summary>
        /// On success it re-runs `License.Check` to show the stored state, then closes with OK. On
        /// failure it keeps the dialog open and shows the `Validate` message.
        /// </summary>
        void Activate()
        {
            string error;
            if (License.Activate(txtCode.Text, out error)) {
                var st = License.Check();
                ShowStatus(st);
                System.Windows.Forms.MessageBox.Show(
                    $"라이선스가 등록되었습니다.\n{st.Message}",
                    "PELVOVAN PLOT", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                this.DialogResult = DialogResult.OK;
                this.Close();
            } else {
                lblMsg.ForeColor = Color.Firebrick; lblMsg.Text = error;
            }
        }
    }
}
