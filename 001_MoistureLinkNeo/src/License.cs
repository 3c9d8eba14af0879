/*
 * Decides at startup whether the application runs licensed, in trial, trial-expired or broken, and
 * publishes the result in the static Info. Init first passes the saved license file to Verify,
 * which checks an ECDSA SHA-256 signature over a Base64URL JSON payload, then the payload's app
 * id, machine fingerprint groups and expiry date. Without a valid license it falls back to
 * TouchTrial, which merges the trial start and last-run dates from an HMAC-signed JSON record kept
 * both in a file under the user's application data folder and in the current user's registry, then
 * rewrites both copies. The machine fingerprint is built on first access from the baseboard or
 * BIOS serial, the CPU id and the system volume serial, each hashed down to four characters.
 * Activate verifies and saves a new key, then reruns Init.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Management;                  // System.Management
using System.Security.Cryptography;

namespace MoistureLinkNeo
{
    // ───────────────────────────────────────────────────────────
    // 라이선스 상태
    // ───────────────────────────────────────────────────────────
    public sealed class LicInfo
    {
        /// <summary>
        /// Starts as Broken, so an instance that Init has not filled reports Usable as false.
        /// </summary>
        public LicStatus Status = LicStatus.Broken;
        public string Customer = "";
        public DateTime? Expiry;
        public string[] Features = Array.Empty<string>();
        public string Note = "";
        public DateTime TrialFirst = DateTime.Today;
        /// <summary>
        /// Zero still means a usable last trial day; negative means expired, and it is forced to -1
        /// when the clock check fails.
        /// </summary>
        public int TrialDaysLeft;
        public string MachineCode = "";
        /// <summary>
        /// Set only on the unlicensed path: "no_license" when the file is absent, "read_error" when
        /// reading throws, otherwise the key returned by Verify.
        /// </summary>
        public string ErrKey = "";
        /// <summary>사용 가능(정상실행 또는 사용기간 중)</summary>
        public bool Usable => Status == LicStatus.Licensed || Status == LicStatus.Trial;
        public bool IsLicensed => Status == LicStatus.Licensed;
    }

    /// <summary>기기 지문·라이선스 검증·사용기간</summary>
    public static partial class License
    {
        /// <summary>
        /// Compared case-insensitively with the payload's app field.
        /// </summary>
        public const string AppId = "SELRELIN_MoistureLink";
        public const int TrialDays = 30;

        // 공개키(SubjectPublicKeyInfo, Base64). 라이선스 서명 검증용.
        private const string PubKeyB64 =
         "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE2570HZPpda+r815gm1PZz7svVYtQE/efmLMTSH3V2sTvbCn9xtYWVveU5tFYcHLRaTduPHxqenStXhJRRruqyg==";

        // ── 기기 지문(기계코드) ──
        private static string _mcode = null;
        /// <summary>
        /// Filled together with _mcode. Both getters test _mcode, so the first access to either one
        /// builds both.
        /// </summary>
        private static string[] _mcGroups = Array.Empty<string>();

        // 볼륨 시리얼 조회 (kernel32)
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformationW(string root, StringBuilder volName, int volNameSize, out uint serial, out uint maxLen, out uint flags, StringBuilder fsName, int fsNameSize);

        /// <summary>
        /// With 32 symbols, each hash byte modulo 32 spreads evenly across them, because 256 is a
        /// multiple of 32.
        /// </summary>
        const string Alph = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ"; // 32자, 0/O/1/I 제외

        /// <summary>기기 지문은 3개 그룹(메인보드/CPU/볼륨) — 검증 시 유효 그룹 중 2개가 일치하면 인정한다.</summary>
        public static string MachineCode { get { if (_mcode == null) _mcode = BuildMachineCode(out _mcGroups); return _mcode; } }
        public static string[] MachineGroups { get { if (_mcode == null) _mcode = BuildMachineCode(out _mcGroups); return _mcGroups; } }

        public static LicInfo Info { get; private set; } = new LicInfo();

        public static string DataDir
        {
            // The folder is created on every access, so later writes never fail for a missing
            // directory.
            get { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MoistureLinkNeo"); Directory.CreateDirectory(d); return d; }
        }
        public static string LicensePath => Path.Combine(DataDir, "license.dat");
        public static string StatePath => Path.Combine(DataDir, "lic.state");
        private static string TrialNoticePath => Path.Combine(DataDir, "trial_notice.flag");
        /// <summary>
        /// A failed existence check counts as already shown, so the notice is not repeated when the
        /// folder can't be read.
        /// </summary>
        public static bool TrialNoticeShown { get { try { return File.Exists(TrialNoticePath); } catch { return true; } } }
        public static void MarkTrialNoticeShown() { try { File.WriteAllText(TrialNoticePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); } catch { } }

        // ───────────────────────── 초기화 ─────────────────────────
        /// <summary>라이선스 파일을 검증하고, 없거나 무효이면 사용기간을 갱신한다.</summary>
        public static LicInfo Init()
        {
            // Reading MachineCode here builds the fingerprint before Verify needs MachineGroups.
            var inf = new LicInfo { MachineCode = MachineCode };
            LicPayload lp = null;
            string err = "no_license";
            try { if (File.Exists(LicensePath)) lp = Verify(File.ReadAllText(LicensePath), out err); }
            catch { err = "read_error"; }
            if (lp != null)
            {
                inf.Status = LicStatus.Licensed;
                inf.Customer = lp.cust ?? "";
                inf.Note = lp.note ?? "";
                inf.Features = lp.feat ?? Array.Empty<string>();
                if (!string.IsNullOrWhiteSpace(lp.exp) && DateTime.TryParse(lp.exp, out var e)) inf.Expiry = e.Date;
            }
            else
            {
                inf.ErrKey = err;
                // TouchTrial also rewrites the state, so every unlicensed start is counted as a
                // run.
                var first = TouchTrial(out int days, out bool broken);
                inf.TrialFirst = first;
                inf.TrialDaysLeft = days;
                // Example: days 0 gives Trial, days -1 gives Expired, and a detected clock
                // rollback overrides both with Broken.
                inf.Status = broken ? LicStatus.Broken : (days >= 0 ? LicStatus.Trial : LicStatus.Expired);
            }
            Info = inf;
            return inf;
        }

        /// <summary>라이선스 키를 입력·저장. 성공 시 true</summary>
        public static bool Activate(string code, out string errKey)
        {
            var lp = Verify(code, out errKey);
            if (lp == null) return false;
            // The key is stored without whitespace, so reading it back parses the same way.
            try { File.WriteAllText(LicensePath, Normalize(code)); }
            catch (Exception) { errKey = "save_error"; return false; }
            // Init re-reads the file just written, so Info reflects what is on disk; the result is
            // false only if that reread fails verification.
            Init();
            return Info.Status == LicStatus.Licensed;
        }

        static string Normalize(string code) => new string((code ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());

        // 키 검증/만료
        static LicPayload Verify(string code, out string errKey)
        {
            errKey = "";
            // 형식 검사
            string c = Normalize(code);
            // Anything shorter than 40 characters is rejected before splitting.
            if (c.Length < 40) { errKey = "bad_format"; return null; }
            var parts = c.Split('.');
            // Two layouts are accepted: "body.sig", or three parts with a leading "MLN1" tag
            // matched case-insensitively.
            if (parts.Length != 2)
            {
                if (parts.Length != 3 || !parts[0].Equals("MLN1", StringComparison.OrdinalIgnoreCase)) { errKey = "bad_format"; return null; }
            }
            var body = parts.Length == 2 ? parts[0] : parts[1];
            var sig = parts.Length == 2 ? parts[1] : parts[2];
            byte[] payloadBytes, sigBytes;
            // B64UrlDecode throws when the length modulo 4 is 1 or on invalid characters, and both
            // cases report bad_format.
            try { payloadBytes = B64UrlDecode(body); sigBytes = B64UrlDecode(sig); } catch { errKey = "bad_format"; return null; }
            bool ok;
            try
            {
                using var e = ECDsa.Create();
                e.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PubKeyB64), out _);
                // The signature must be a DER-encoded sequence, not raw r and s concatenated.
                ok = e.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
            catch { errKey = "bad_sign"; return null; }
            if (!ok) { errKey = "bad_sign"; return null; }
            LicPayload lp;
            // JSON is parsed only after the signature passes. Property names are matched
            // case-sensitively, as System.Text.Json does by default.
            try { lp = JsonSerializer.Deserialize<LicPayload>(payloadBytes); } catch { errKey = "bad_format"; return null; }
            if (lp == null) { errKey = "bad_format"; return null; }
            if (!string.Equals(lp.app, AppId, StringComparison.OrdinalIgnoreCase)) { errKey = "bad_app"; return null; }
            // 기기 검증 — 유효한 기계코드 그룹이 라이선스의 그룹과 일치해야 함
            var groups = MachineGroups;
            var lcm = lp.mc ?? Array.Empty<string>();
            int match = 0, supported = 0;
            // Groups are compared by position (0 board, 1 CPU, 2 volume); entries beyond the
            // shorter array are ignored.
            for (int i = 0; i < Math.Min(groups.Length, lcm.Length); i++)
            {
                // Local groups that could not be read are skipped. License entries are trimmed and
                // upper-cased before comparing.
                if (string.IsNullOrEmpty(groups[i]) || groups[i] == "----") continue;
                supported++;
                if (string.Equals(groups[i], (lcm[i] ?? "").Trim().ToUpperInvariant(), StringComparison.Ordinal)) match++;
            }
            // Example: three readable groups with two matching pass; one readable group must match
            // itself; none always fails.
            int need = supported >= 2 ? 2 : supported;   // 유효 그룹이 0개면 실패
            if (supported == 0 || match < need) { errKey = "mismatch_machine"; return null; }
            if (!string.IsNullOrWhiteSpace(lp.exp))
            {
                if (!DateTime.TryParse(lp.exp, out var e2)) { errKey = "bad_format"; return null; }
                // The expiry day itself still passes; rejection starts the following day.
                if (DateTime.Today > e2.Date) { errKey = "expired"; return null; }
            }
            return lp;
        }

        // ───────────────────────── 기계코드 수집 ─────────────────────────
        private static string BuildMachineCode(out string[] groups)
        {
            // ─── 기기 지문 조회: BaseBoard→BIOS / CPU ID / 시스템 볼륨 ───
            string mb = HwBaseBoard();
            string cpu = HwCpu();
            string vol = HwVolume();
            groups = new[]
            {
                Group("MLN-MB|"  + mb,  mb),
                Group("MLN-CPU|" + cpu, cpu),
                Group("MLN-VOL|" + vol, vol),
            };
            return string.Join("-", groups);
        }
        // 그룹 해시 4자 — 값이 없으면 "----"
        private static string Group(string seed, string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "----";
            using var sha = SHA256.Create();
            // Prefixing a per-group tag makes the same raw value hash differently in each group.
            var h = sha.ComputeHash(Encoding.UTF8.GetBytes("SELRELIN/" + seed));
            var sb = new StringBuilder(4);
            // Only the first four hash bytes are used, each mapped to one alphabet symbol.
            for (int i = 0; i < 4; i++) sb.Append(Alph[h[i] % 32]);
            return sb.ToString();
        }

        // 값이 짧거나 기본값 문구를 포함하면 사용 불가로 처리
        static bool Bad(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return true;
            string u = s.Trim().ToUpperInvariant();
            if (u.Length < 3) return true;
            string[] bad = { "TO BE FILLED", "DEFAULT STRING", "SYSTEM SERIAL", "NOT APPLICABLE", "NOT SPECIFIED",
                             "NONE", "N/A", "O.E.M", "INVALID", "UNKNOWN", "1234567890", "0123456789" };
            // Substring matching, so any value containing a placeholder phrase, even inside a
            // longer serial, is rejected.
            foreach (var b in bad) if (u.Contains(b)) return true;
            return false;
        }

        private static string HwBaseBoard()
        {
            string s = Wmi("Win32_BaseBoard", "SerialNumber");
            // The BIOS serial is tried only when the baseboard serial is missing or a placeholder.
            if (Bad(s)) s = Wmi("Win32_BIOS", "SerialNumber"); // 폴백
            return Bad(s) ? "" : s.ToUpperInvariant();
        }
        private static string HwCpu()
        {
            string s = Wmi("Win32_Processor", "ProcessorId");
            // Spaces are removed so differently formatted ids produce the same group.
            return Bad(s) ? "" : s.ToUpperInvariant().Replace(" ", "");
        }
        private static string HwVolume()
        {
            try
            {
                // The root of the drive holding the system directory, such as "C:\".
                string root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
                var sb = new StringBuilder(256); var fs = new StringBuilder(256);
                if (GetVolumeInformationW(root, sb, 256, out uint vs, out _, out _, fs, 256))
                    return vs.ToString("X8");
            }
            catch { }
            return "";
        }

        // ───────────────────────── 사용기간(위변조 방어) ─────────────────────────
        // 파일과 레지스트리 두 곳에 서명하여 기록
        static readonly byte[] StateKey = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        static DateTime TouchTrial(out int daysLeft, out bool broken)
        {
            broken = false;
            DateTime today = DateTime.Today;
            DateTime first = today, lastSeen = today;
            int runs = 0;
            var a = ReadState(StatePath);
            var b = ReadStateRegistry();
            if (a != null || b != null)
            {
                // A store that is missing or fails its signature is treated as absent. MaxValue
                // and MinValue make the other store win the min/max below.
                DateTime af = a != null ? ParseD(a.first) : DateTime.MaxValue;
                DateTime bf = b != null ? ParseD(b.first) : DateTime.MaxValue;
                DateTime al = a != null ? ParseD(a.last) : DateTime.MinValue;
                DateTime bl = b != null ? ParseD(b.last) : DateTime.MinValue;
                first = af < bf ? af : bf;
                lastSeen = al > bl ? al : bl;
                runs = Math.Max((a?.runs ?? 0), (b?.runs ?? 0));
                if (first == DateTime.MaxValue) first = today;
                if (lastSeen == DateTime.MinValue) lastSeen = today;
                // Allows one day of drift before the first run and two before the last run; going
                // back further marks the trial broken.
                if (today < first.AddDays(-1)) broken = true;    // 시계 되돌림(첫 실행일 기준)
                if (today < lastSeen.AddDays(-2)) broken = true;    // 시계 되돌림(마지막 실행일 기준)
            }
            // Example: first run today gives 30-0-1 = 29; first run 29 days ago gives 0, still
            // Trial; 30 days ago gives -1, Expired.
            daysLeft = TrialDays - (int)(today - first).TotalDays - 1;   // ‘30일 사용기간’ = 첫 실행일부터 30일간
            if (broken) daysLeft = -1;
            // Both stores are rewritten with the merged first date, so one deleted or corrupted
            // copy is restored from the other on the next start.
            WriteState(StatePath, first, today, runs + 1);
            WriteStateRegistry(first, today, runs + 1);
            return first;
        }
        static DateTime ParseD(string s) { var ok = DateTime.TryParse(s, out var d); return ok ? d.Date : DateTime.MaxValue; }
        /// <summary>
        /// Sign covers v, first, last and runs; sig holds the hex HMAC.
        /// </summary>
        class StateRec { public int v { get; set; } public string first { get; set; } public string last { get; set; } public int runs { get; set; } public string sig { get; set; } }
        static StateRec ReadState(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var s = JsonSerializer.Deserialize<StateRec>(File.ReadAllText(path));
                // A record with a bad signature is returned as null, the same as a missing one.
                return s != null && SigOk(s) ? s : null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Opened under the current user's hive.
        /// </summary>
        static string RegPath => "Software\\SELRELIN\\MoistureLinkNeo";
        static StateRec ReadStateRegistry()
        {
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath);
                if (k == null) return null;
                string raw = k.GetValue("st") as string;
                if (string.IsNullOrEmpty(raw)) return null;
                var s = JsonSerializer.Deserialize<StateRec>(raw);
                return s != null && SigOk(s) ? s : null;
            }
            catch { return null; }
        }
        static void WriteState(string path, DateTime first, DateTime last, int runs)
        {
            try
            {
                // Dates are written as yyyy-MM-dd, which ParseD reads back with TryParse.
                var s = new StateRec { v = 1, first = first.ToString("yyyy-MM-dd"), last = last.ToString("yyyy-MM-dd"), runs = runs };
                s.sig = Sign(s);
                File.WriteAllText(path, JsonSerializer.Serialize(s));
            }
            catch { }
        }
        static void WriteStateRegistry(DateTime first, DateTime last, int runs)
        {
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPath);
                if (k == null) return;
                var s = new StateRec { v = 1, first = first.ToString("yyyy-MM-dd"), last = last.ToString("yyyy-MM-dd"), runs = runs };
                s.sig = Sign(s);
                k.SetValue("st", JsonSerializer.Serialize(s));
            }
            catch { }
        }
        static string Sign(StateRec r)
        {
            // The fields are joined with '|' in a fixed order; any change here invalidates every
            // stored record.
            var msg = r.v + "|" + r.first + "|" + r.last + "|" + r.runs;
            using var h = new System.Security.Cryptography.HMACSHA256(StateKey);
            return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(msg)));
        }
        /// <summary>
        /// Hex comparison ignores case; any exception counts as a mismatch.
        /// </summary>
        static bool SigOk(StateRec r) { try { return string.Equals(Sign(r), r.sig, StringComparison.OrdinalIgnoreCase); } catch { return false; } }

        // ───────────────────────── Base64URL 유틸 ─────────────────────────
        public static string B64UrlEncode(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        public static byte[] B64UrlDecode(string s)
        {
            s = (s ?? "").Replace('-', '+').Replace('_', '/').Trim();
            // Restores the padding from the length modulo 4: a remainder of 2 adds "==", 3 adds
            // "=", 0 needs none, and 1 can never be valid.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
                case 1: throw new FormatException("bad b64");
            }
            return Convert.FromBase64String(s);
        }

        // 라이선스 페이로드
        class LicPayload
        {
            public int v { get; set; }
            public string app { get; set; }
            public string cust { get; set; }
            /// <summary>
            /// Fingerprint groups in the same order as MachineGroups.
            /// </summary>
            public string[] mc { get; set; }
            /// <summary>
            /// Optional; when empty the license never expires.
            /// </summary>
            public string exp { get; set; }
            public string[] feat { get; set; }
            public string iat { get; set; }
            public string note { get; set; }
        }
    }
}
