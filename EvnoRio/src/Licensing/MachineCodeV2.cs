/*
 * Builds a three-part device code from the motherboard UUID, the Windows MachineGuid and the
 * smallest eligible physical MAC address. It can also parse such codes back to report which parts
 * are present. GetMachineCode reads the three sources through WMI, the 64-bit registry view and
 * network APIs, then hands the raw strings to Compose. Compose normalizes each value and turns it
 * into an 8-character hash segment. Readers and normalizers return null instead of throwing, and a
 * null becomes the all-zero segment, so reading always ends with a well-formed code. IsV2Format,
 * CountPresent and MissingItemNames share Normalize and CodePattern, so codes typed with different
 * case or spacing are accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace EvnoRio.Licensing
{
    /// <summary>
    /// 設備碼 v2 產生端（建置端/讀取端）。
    ///
    /// 設備碼格式：MC2-&lt;B&gt;-&lt;I&gt;-&lt;M&gt;
    ///   B = 主機板 UUID 的雜湊（Win32_ComputerSystemProduct.UUID）
    ///   I = Windows 安裝 ID 的雜湊（HKLM\...\Cryptography\MachineGuid）
    ///   M = 主實體網卡 MAC 的雜湊（符合條件的 MAC 中排序最小者）
    /// 每段 = 規範化內容之 UTF-8 的 SHA-256 前 4 位元組（8 個大寫 16 進位字元）；
    /// 雜湊恰為 00000000 時改用 00000001。
    /// 任一來源「取不到」或「判定為無效/佔位值」= 該段為全 0 佔位（00000000）。
    /// 取得整組設備碼本身不會丟例外（最壞狀況是三段全 0 佔位，仍是合法格式）。
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class MachineCodeV2
    {
        public const string Prefix = "MC2-";
        public const int ItemCount = 3;
        /// <summary>
        /// Segment value meaning the source was unavailable. ItemHash never produces it for a real
        /// value, so CountPresent and MissingItemNames can rely on it.
        /// </summary>
        private const string MissingItem = "00000000";
        /// <summary>
        /// The order matches the segment order in Compose, so regex group i corresponds to
        /// ItemNames[i - 1].
        /// </summary>
        public static readonly string[] ItemNames = { "主機板 UUID", "Windows 安裝 ID", "網卡 MAC" };

        /// <summary>
        /// Only uppercase hex is accepted, so callers first pass their input through Normalize.
        /// </summary>
        private static readonly Regex CodePattern = new Regex(
            "^MC2-([0-9A-F]{8})-([0-9A-F]{8})-([0-9A-F]{8})$",
            RegexOptions.CultureInvariant);

        // 主機板 UUID 的已知佔位值（全 0 與全同字元由 NormalizeUuid 另行過濾）。
        private static readonly HashSet<string> PlaceholderUuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "03000200-0400-0500-0006-000700080009",
            "00020003-0004-0005-0006-000700080009"
        };

        // 網卡 PNP 前綴排除（虛擬／USB／藍牙等介面）
        private static readonly string[] ExcludedPnpPrefixes = { @"ROOT\", @"SWD\", @"USB\", @"BTH\", "{" };

        /// <summary>
        /// Bounds how long each of the two WMI enumerations may wait.
        /// </summary>
        private static readonly TimeSpan WmiTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// 讀取本機三項特徵並取設備碼（建置端 picker 用）。
        /// </summary>
        public static string GetMachineCode()
        {
            // Each reader swallows its own failures, so one unreadable source only zeros its own
            // segment.
            return Compose(ReadBoardUuid(), ReadInstallId(), ReadPrimaryMac());
        }

        /// <summary>
        /// 由三個項目「原始值」各自正規化、雜湊後組設備碼（可測試主入口，不觸碰硬體）。
        /// 傳入 null 或規範化後無效的值 → 該段為全 0 佔位。
        /// </summary>
        public static string Compose(string boardUuid, string installId, string mac)
        {
            // For example, Compose(null, validGuid, "00-1A-2B-3C-4D-5E") gives "MC2-00000000-"
            // followed by the hashes of the normalized GUID and MAC.
            return Prefix
                + ItemHash(NormalizeUuid(boardUuid)) + "-"
                + ItemHash(NormalizeInstallId(installId)) + "-"
                + ItemHash(NormalizeMac(mac));
        }

        /// <summary>是否為 v2 格式（大小寫/空白寬容）。</summary>
        public static bool IsV2Format(string code)
        {
            // Anything that is not exactly the prefix plus three 8-digit hex segments fails,
            // including null, which Normalize turns into "".
            return CodePattern.IsMatch(Normalize(code));
        }

        /// <summary>
        /// 回傳設備碼中非全 0 的段數（0–3）；
        /// 傳入非 v2 格式回傳 -1。
        /// </summary>
        public static int CountPresent(string code)
        {
            // For example, "mc2-1a2b3c4d-00000000-0f0f0f0f" is uppercased, matches the pattern and
            // counts 2 present segments.
            var m = CodePattern.Match(Normalize(code));
            if (!m.Success) return -1;
            int present = 0;
            for (int i = 1; i <= ItemCount; i++)
                if (m.Groups[i].Value != MissingItem) present++;
            return present;
        }

        /// <summary>
        /// 回傳設備碼中哪幾個項目拿不到（對應 ItemNames 的索引 0–2），供建置端提示。
        /// 傳入非 v2 格式回傳空清單。
        /// </summary>
        public static IReadOnlyList<string> MissingItemNames(string code)
        {
            // Both an invalid code and a code with all three segments present return an empty
            // list.
            var m = CodePattern.Match(Normalize(code));
            var missing = new List<string>();
            if (!m.Success) return missing;
            for (int i = 1; i <= ItemCount; i++)
                if (m.Groups[i].Value == MissingItem) missing.Add(ItemNames[i - 1]);
            return missing;
        }

        private static string Normalize(string code)
        {
            // Removes every whitespace character, including spaces inside the code, then
            // uppercases with the invariant culture, so "MC2- 1a2b…" still matches.
            return new string((code ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        }

        private static string ItemHash(string normalized)
        {
            // Null or empty means the source is unavailable, so the placeholder is returned
            // without hashing.
            if (string.IsNullOrEmpty(normalized)) return MissingItem;
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
            // Convert.ToHexString emits uppercase hex, so the first 4 bytes become 8 characters
            // that fit CodePattern.
            var hex = Convert.ToHexString(bytes.AsSpan(0, 4));
            // A real value whose truncated hash happens to be zero is shifted to 00000001 so it is
            // never mistaken for a missing source.
            return hex == MissingItem ? "00000001" : hex;
        }

        // ---- 規範化／驗證（各自獨立可測；回 null = 該來源視為拿不到）----

        internal static string NormalizeUuid(string value)
        {
            // Guid.TryParse accepts braced, parenthesized and undashed forms. Re-formatting with
            // "D" and uppercasing gives one canonical string, so differently written copies of the
            // same UUID hash identically.
            if (!Guid.TryParse((value ?? "").Trim(), out var g) || g == Guid.Empty) return null;
            string upper = g.ToString("D").ToUpperInvariant();
            // 全 0 UUID 由 GUID.TryParse==Empty 攔下；此處補「全同字元」過濾
            if (upper.Replace("-", "").Distinct().Count() <= 1) return null;
            // The check runs after canonicalization, so a placeholder matches no matter how WMI
            // formatted the value.
            if (PlaceholderUuids.Contains(upper)) return null;
            return upper;
        }

        internal static string NormalizeInstallId(string value)
        {
            // Uses the same rules as NormalizeUuid, but has no placeholder list.
            if (!Guid.TryParse((value ?? "").Trim(), out var g) || g == Guid.Empty) return null;
            string upper = g.ToString("D").ToUpperInvariant();
            if (upper.Replace("-", "").Distinct().Count() <= 1) return null;
            return upper;
        }

        internal static string NormalizeMac(string value)
        {
            // Only hex digits are kept, so "00-1a-2b-3c-4d-5e" and "001A.2B3C.4D5E" both become
            // 001A2B3C4D5E.
            string hex = new string((value ?? "").Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            if (hex.Length != 12) return null;                 // 12 位，其餘拿不到
            if (hex == "000000000000" || hex == "FFFFFFFFFFFF") return null;
            // Tests the least significant bit of the first octet: a first byte of 03 is rejected,
            // while 02 is kept.
            if ((Convert.ToByte(hex.Substring(0, 2), 16) & 0x01) != 0) return null; // multicast/broadcast
            return hex;
        }

        // ---- 實體讀取（拿不到回 null）----

        private static string ReadBoardUuid()
        {
            try
            {
                var scope = new ManagementScope(@"root\CIMV2");
                var query = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
                using var searcher = new ManagementObjectSearcher(scope, query, new System.Management.EnumerationOptions { Timeout = WmiTimeout });
                // The first object whose UUID survives NormalizeUuid wins, and each object is
                // disposed as the loop leaves it.
                foreach (ManagementBaseObject mo in searcher.Get())
                    using (mo)
                    {
                        var uuid = NormalizeUuid(mo["UUID"]?.ToString());
                        if (uuid != null) return uuid;
                    }
            }
            catch { }
            // Reached when the query yields no usable UUID or when a WMI error was swallowed.
            return null;
        }

        private static string ReadInstallId()
        {
            try
            {
                // Reads the 64-bit registry view regardless of whether the process itself is
                // 32-bit or 64-bit.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // A missing key or value leaves null, which NormalizeInstallId passes on as a
                // missing segment.
                return NormalizeInstallId(key?.GetValue("MachineGuid")?.ToString());
            }
            catch { return null; }
        }

        private static string ReadPrimaryMac()
        {
            // 後援①：WMI Win32_NetworkAdapter（PhysicalAdapter = TRUE + PNP 排除）
            try
            {
                var macs = new List<string>();
                var scope = new ManagementScope(@"root\CIMV2");
                var query = new ObjectQuery("SELECT MACAddress, PNPDeviceID FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE");
                using var searcher = new ManagementObjectSearcher(scope, query, new System.Management.EnumerationOptions { Timeout = WmiTimeout });
                foreach (ManagementBaseObject mo in searcher.Get())
                    using (mo)
                    {
                        var pnp = mo["PNPDeviceID"]?.ToString() ?? "";
                        // Adapters whose PNP ID starts with an excluded prefix are skipped. An
                        // adapter with no PNP ID becomes "" and is kept.
                        if (ExcludedPnpPrefixes.Any(p => pnp.StartsWith(p, StringComparison.OrdinalIgnoreCase))) continue;
                        string mac = NormalizeMac(mo["MACAddress"]?.ToString());
                        if (mac != null) macs.Add(mac);
                    }
                // The ordinal minimum makes the choice independent of enumeration order:
                // 001A2B3C4D5E beats 0A1B2C3D4E5F. This return also ends the method when WMI works
                // but finds nothing, so the second path runs only after an exception.
                return macs.Count > 0 ? macs.Min(StringComparer.Ordinal) : null;
            }
            catch { }

            // 後援②（WMI 例外時）：NetworkInterface 依 NetworkInterfaceType 特徵（乙太網/高速乙太/雙絞線/
            // 光纖/3 Mb/Wi-Fi）
            try
            {
                var types = new[]
                {
                    System.Net.NetworkInformation.NetworkInterfaceType.Ethernet,
                    System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet,
                    System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT,
                    System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetFx,
                    System.Net.NetworkInformation.NetworkInterfaceType.Ethernet3Megabit,
                    System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211
                };
                // PhysicalAddress.ToString gives hex without separators, which NormalizeMac
                // accepts directly. Unlike the WMI path, no PNP filtering applies here.
                var macs = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => types.Contains(n.NetworkInterfaceType))
                    .Select(n => NormalizeMac(n.GetPhysicalAddress().ToString()))
                    .Where(m => m != null).ToList();
                // The same ordinal minimum keeps the choice stable across calls.
                return macs.Count > 0 ? macs.Min(StringComparer.Ordinal) : null;
            }
            catch { return null; }
        }
    }
}
