/*
 * Manages the password for backup zips in the [Backup] section of config.ini. It is stored as
 * "DPAPI:" plus the base64 of machine-scoped DPAPI ciphertext. GetState and Reveal inspect the
 * stored value, SetPassword validates and stores a chosen password, and Current returns the
 * password or generates and stores a random one. Store moves any replaced password into the
 * protected history and sets the pending flag. Candidates offers the current and historical
 * passwords so that older zips can still be opened.
 */
using System.Security.Cryptography;
using System.Text;
using EvnoRio.Enum;

namespace EvnoRio;

/// <summary>
/// 備份／隔離壓縮檔密碼：以 DPAPI（本機範圍，只有這台電腦能解開）加密存放於 config.ini [Backup]。
/// 尚未設定、舊版設定或無法解密時，第一次建立備份自動產生隨機密碼；被取代的密碼留在歷史中供解壓嘗試，
/// 並標記「待背景改用新密碼」（ZipReencryptPending）。
/// </summary>
public static class ZipPassword
{
    private const string Section = "Backup";
    private const string KeyPassword = "ZipPassword";
    private const string KeyHistory = "ZipPasswordHistory";
    private const string KeyPending = "ZipReencryptPending";
    private const string Prefix = "DPAPI:";
    private const int MinLength = 8, MaxLength = 64;
    /// <summary>
    /// This alphabet leaves out I, O, l, 0 and 1. Every character is printable ASCII, so generated
    /// passwords pass Validate.
    /// </summary>
    private const string GeneratedChars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789!#$%&*+-=?@";
    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect; decryption only succeeds with the same
    /// bytes.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZoneEye.ZipPassword");
    /// <summary>
    /// Separate from IniConfigReader's lock. It keeps the read-check-store steps of Current and
    /// SetPassword from interleaving.
    /// </summary>
    private static readonly object _gate = new object();

    public static ZipPasswordState GetState()
    {
        string raw = Raw(KeyPassword);
        if (raw.Length == 0) return ZipPasswordState.NotSet;
        // A value without the prefix is a plain-text legacy setting.
        if (!raw.StartsWith(Prefix, StringComparison.Ordinal)) return ZipPasswordState.Legacy;
        // A prefixed value that cannot be decrypted, for example after the file is moved to
        // another machine, counts as Unreadable.
        return Unprotect(raw) != null ? ZipPasswordState.Configured : ZipPasswordState.Unreadable;
    }

    /// <summary>
    /// Only the exact text "1" counts. Store sets it, and nothing here clears it.
    /// </summary>
    public static bool IsReencryptPending() => Raw(KeyPending) == "1";

    /// <summary>設定新密碼（不符規則丟 ArgumentException），並寫稽核紀錄（不記錄密碼）。</summary>
    public static void SetPassword(string password, string operatorName)
    {
        // Validation runs before the lock, so a rejected password never touches the file.
        // Examples: "abc 12345" fails on the space, and "abc1234" fails on its length of 7.
        string? problem = Validate(password);
        if (problem != null) throw new ArgumentException(problem);
        lock (_gate) Store(password);
        ActionLogger.WriteInstant(null, operatorName, ActionType.ConfigChange, ActionResult.OK, KeyPassword,
            message: $"由 {ActionLogger.CurrentOperator} 變更備份壓縮密碼（不記錄密碼）");
    }

    /// <summary>目前密碼；尚未設定、舊版設定或無法解密時回 null。</summary>
    public static string? Reveal() => GetState() == ZipPasswordState.Configured ? Unprotect(Raw(KeyPassword)) : null;

    /// <summary>
    /// An audit entry only: it records who viewed the password, never the value.
    /// </summary>
    public static void LogReveal(string operatorName) =>
        ActionLogger.WriteInstant(null, operatorName, ActionType.ConfigChange, ActionResult.OK, KeyPassword,
            message: $"{ActionLogger.CurrentOperator} 查看備份壓縮密碼（不記錄密碼）");

    /// <summary>null＝可用；否則為提示訊息。規則：8～64 個英文字母、數字或一般符號，不可含空白與中文。</summary>
    public static string? Validate(string password) =>
        password != null && password.Length >= MinLength && password.Length <= MaxLength && password.All(c => c > ' ' && c < 127)
            ? null
            : $"密碼須為 {MinLength}～{MaxLength} 個英文字母、數字或一般符號，不可含空白與中文。";

    /// <summary>建立壓縮檔用的密碼；尚無可用密碼時先產生並存下隨機密碼。</summary>
    internal static string Current()
    {
        lock (_gate)
        {
            // Checking and generating under one lock keeps two concurrent backups from each
            // creating a different password.
            string? password = Reveal();
            if (password != null) return password;
            // Draws 24 characters from GeneratedChars with a cryptographic random generator.
            password = RandomNumberGenerator.GetString(GeneratedChars.AsSpan(), 24);
            // Store also moves any legacy or older readable value into history, so zips made with
            // it can still be opened.
            Store(password);
            Logger.Log("備份壓縮密碼尚未設定或無法使用，已自動產生新密碼");
            return password;
        }
    }

    /// <summary>解壓時依序嘗試：目前密碼（或舊版設定值）、歷史密碼。</summary>
    internal static IEnumerable<string> Candidates()
    {
        var list = new List<string>();
        // A legacy plain-text value is offered as it is; an undecryptable one is skipped.
        string? current = CurrentOrLegacy();
        if (current != null) list.Add(current);
        list.AddRange(History());
        // Distinct keeps the first occurrence, so the current password is always tried first.
        return list.Distinct().ToList();
    }

    private static void Store(string password)
    {
        // Reads the outgoing value before overwriting it. An unreadable value comes back null and
        // is not kept.
        string? old = CurrentOrLegacy();
        var history = History();
        // The most recently replaced password goes to the front, and setting the same password
        // again adds nothing.
        if (old != null && old != password && !history.Contains(old)) history.Insert(0, old);
        var config = Utility.ConfigReader;
        config.SetValue(Section, KeyPassword, Protect(password));
        // History is one protected blob of newline-joined passwords; no validated or generated
        // password contains a newline.
        if (history.Count > 0) config.SetValue(Section, KeyHistory, Protect(string.Join("\n", history)));
        // Set only when a different, readable previous password existed.
        if (old != null && old != password) config.SetValue(Section, KeyPending, "1");
    }

    private static string? CurrentOrLegacy()
    {
        string raw = Raw(KeyPassword);
        if (raw.Length == 0) return null;
        return raw.StartsWith(Prefix, StringComparison.Ordinal) ? Unprotect(raw) : raw;
    }

    /// <summary>
    /// Missing or undecryptable history yields an empty list.
    /// </summary>
    private static List<string> History() =>
        (Unprotect(Raw(KeyHistory)) ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();

    private static string Raw(string key) => Utility.ConfigReader.GetString(Section, key, "").Trim();

    /// <summary>
    /// LocalMachine scope lets any account on this computer decrypt the value, but not another
    /// computer.
    /// </summary>
    private static string Protect(string text) =>
        Prefix + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.LocalMachine));

    private static string? Unprotect(string raw)
    {
        // Text without the prefix is never passed to DPAPI; it yields null.
        if (!raw.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(raw.Substring(Prefix.Length)),
                Entropy, DataProtectionScope.LocalMachine));
        }
        catch (Exception)
        {
            // Bad base64 and a failed decryption both return null rather than throwing.
            return null;
        }
    }
}
