/*
 * Encodes, signs, decodes and checks V2 activation codes. Create packs the license fields into a
 * byte payload and signs that payload, prefixed with a fixed context, using ECDSA P-256 with
 * SHA-256. It then appends the 64-byte signature and Base32-encodes and groups the result behind
 * the prefix. Decode reverses this: it strips the prefix, hyphens and whitespace, decodes, parses,
 * resolves a public key by the embedded key id, and returns data only after the signature
 * verifies. CheckForRegistration adds product serial, machine and activation-window checks, then
 * finishes with CheckForRuntime's major-version and expiry checks.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace EvnoRio.Licensing;

/// <summary>
/// V2 授權啟動碼：URL-safe 小寫 Base32 + ECDSA P-256 簽章。
/// 這個 class library 只負責「編碼／解碼／簽章驗證」三件事，
/// 完全不碰金鑰管理與授權檔 I/O，金鑰一律由呼叫端（主程式、Generator.exe）提供。
/// </summary>
public static class LicenseV2
{
    /// <summary>啟動碼唯一代表 2.1+ 授權格式。舊版 ZF-/DDG-/ZM- 一律不能轉成 V2。</summary>
    public const string Prefix = "ZE2-";

    /// <summary>
    /// Create throws for any other format version, and Decode reports it as
    /// UnsupportedFormatVersion.
    /// </summary>
    public const byte CurrentFormatVersion = 2;
    public const int MachineHashLength = 8;
    /// <summary>
    /// Because the signature length is fixed, Decode can split it from the payload by position
    /// alone.
    /// </summary>
    public const int SignatureLength = 64; // r(32) || s(32)，IEEE P1363 固定長度
    public const int ActivationWindowDays = 30;
    /// <summary>
    /// The one-byte length field and the serial pattern both depend on this bound.
    /// </summary>
    public const int MaxProductSNLength = 32;
    /// <summary>
    /// Group inserts a hyphen after every six Base32 characters.
    /// </summary>
    private const int GroupSize = 6;

    /// <summary>formatVersion(1)+keyId(1)+majorVersion(1)+snLen(1)+machineHash(8)+startDays(2)+expDays(2)。</summary>
    private const int FixedLength = 4 + MachineHashLength + 4;
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    /// <summary>
    /// Day numbers count from here. ToDayNumber never yields 0, which leaves expDays 0 free to mean
    /// no expiry.
    /// </summary>
    private static readonly DateTime Epoch = new DateTime(2000, 1, 1);
    /// <summary>
    /// Epoch plus 65535 days, the largest day number that fits the two-byte fields.
    /// </summary>
    private static readonly DateTime MaxDate = Epoch.AddDays(ushort.MaxValue);
    /// <summary>
    /// Applied to the normalized serial, so lowercase input passes once it has been uppercased.
    /// </summary>
    private static readonly Regex ProductSNPattern = new($"^[A-Z0-9\\-]{{1,{MaxProductSNLength}}}$", RegexOptions.Compiled);
    /// <summary>
    /// Prepended to every payload by WithContext before both signing and verifying. A signature
    /// made over the bare payload does not verify here.
    /// </summary>
    private static readonly byte[] SignContext = Encoding.ASCII.GetBytes("YDing-ZoneEye-License-v2\0");

    /// <summary>
    /// Checks only the trimmed prefix, ignoring case. A true result does not mean the code will
    /// decode.
    /// </summary>
    public static bool IsV2Format(string? code)
    {
        return !string.IsNullOrWhiteSpace(code) &&
               code.Trim().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>機器碼正規化後 SHA-256 取前 8 bytes。呼叫端不用自己處理大小寫與空白。</summary>
    public static byte[] HashMachineCode(string machineCode)
    {
        // Removes every whitespace character and uppercases, so "ab cd" and "ABCD" hash the same.
        // Null is treated as an empty string.
        string normalized = new string((machineCode ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        // Keeps the first 8 of the 32 SHA-256 bytes, the length stored in the payload.
        return hash.AsSpan(0, MachineHashLength).ToArray();
    }

    /// <summary>產品序號正規化（Trim + 大寫）。序號只是綁定識別字串，不是密碼，沒有其他處理。</summary>
    public static string NormalizeProductSN(string productSN) => (productSN ?? "").Trim().ToUpperInvariant();

    public static bool IsValidProductSN(string productSN) => ProductSNPattern.IsMatch(NormalizeProductSN(productSN));

    // ---------------------------------------------------------------
    // 編碼（cloud 工具使用，或測試用）
    // ---------------------------------------------------------------

    /// <summary>payload = formatVersion(1) ‖ keyId(1) ‖ majorVersion(1) ‖ snLen(1, 值=ASCII 位元組數) ‖ productSN(ASCII) ‖ machineHash(8) ‖ startDays(2, BE) ‖ expDays(2, BE, 0=永久)。</summary>
    public static string Create(LicenseV2Data data, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(privateKey);

        // Checks only the key size before signing.
        if (privateKey.KeySize != 256)
            throw new ArgumentException("金鑰必須是 ECDSA P-256。");
        if (data.FormatVersion != CurrentFormatVersion)
            throw new ArgumentException($"格式版本必須是 {CurrentFormatVersion}。");

        string productSN = NormalizeProductSN(data.ProductSN);
        // The pattern admits ASCII only, so the byte count equals the character count and fits the
        // one-byte length field.
        if (!ProductSNPattern.IsMatch(productSN))
            throw new ArgumentException($"產品序號只能使用英數字與「-」，長度 1～{MaxProductSNLength} 字元。");
        if (data.MachineHash is null || data.MachineHash.Length != MachineHashLength)
            throw new ArgumentException("機器碼雜湊長度錯誤。");

        // Start and expiry become day numbers. expDays stays 0 for a license without expiry and
        // must otherwise be later than the start day.
        ushort startDays = ToDayNumber(data.StartDate, "起始日");
        ushort expDays = 0;
        if (data.ExpireDate.HasValue)
        {
            expDays = ToDayNumber(data.ExpireDate.Value, "到期日");
            if (expDays <= startDays)
                throw new ArgumentException("到期日必須晚於起始日。");
        }

        byte[] snBytes = Encoding.ASCII.GetBytes(productSN);
        byte[] payload = new byte[FixedLength + snBytes.Length];
        int pos = 0;

        // formatVersion + keyId + majorVersion + snLen + productSN(ASCII) + machineHash + startDays + expDays
        payload[pos++] = data.FormatVersion;
        payload[pos++] = data.KeyId;
        payload[pos++] = data.MajorVersion;
        payload[pos++] = (byte)snBytes.Length;
        snBytes.CopyTo(payload, pos);
        pos += snBytes.Length;
        data.MachineHash.CopyTo(payload, pos);
        pos += MachineHashLength;
        // Day numbers are written big-endian, high byte first, matching ReadUInt16.
        WriteUInt16(payload, pos, startDays);
        pos += 2;
        WriteUInt16(payload, pos, expDays);
        pos += 2;

        // The signed bytes are the context plus the payload. The signature is never part of what
        // is signed.
        byte[] signature = privateKey.SignData(WithContext(payload), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        if (signature.Length != SignatureLength)
            throw new CryptographicException("簽章長度不符。");

        byte[] raw = new byte[payload.Length + signature.Length];
        payload.CopyTo(raw, 0);
        signature.CopyTo(raw, payload.Length);

        // Example: a 20-byte payload plus the 64-byte signature is 84 bytes, or 672 bits. That
        // makes 135 Base32 characters, split into 22 hyphens and 23 groups.
        return Prefix + Group(Base32Encode(raw));
    }

    // ---------------------------------------------------------------
    // 解碼與驗證（主程式使用）
    // ---------------------------------------------------------------

    /// <summary>用執行程式內嵌的產品公鑰清單驗簽並解析啟動碼。</summary>
    public static LicenseV2Result Decode(string? code)
    {
        // Uses the embedded key table lookup as the resolver.
        return Decode(code, LicensePublicKeys.Find);
    }

    /// <summary>依啟動碼宣告的 keyId 查公鑰驗簽並解析。未知 keyId：改天新增金鑰可不必改 decoder。</summary>
    public static LicenseV2Result Decode(string? code, Func<byte, string?> publicKeyResolver)
    {
        // A null resolver throws; every other bad input returns a status.
        ArgumentNullException.ThrowIfNull(publicKeyResolver);

        if (string.IsNullOrWhiteSpace(code))
            return Fail(LicenseV2Status.Empty, "請輸入啟動碼。");

        string trimmed = code.Trim();
        if (!trimmed.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            return Fail(LicenseV2Status.NotV2Format, "此啟動碼為舊版格式，2.1 起需使用新版啟動碼（ZE2- 開頭），請洽悅鼎軟體。");

        // Drops hyphens and whitespace after the prefix and uppercases, so grouping and letter
        // case in the typed code do not matter.
        byte[]? raw = Base32Decode(new string(trimmed[Prefix.Length..].Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant());
        if (raw is null)
            return Fail(LicenseV2Status.BadEncoding, "啟動碼含有不正確的字元，請確認是否完整複製。");
        // 81 bytes is the smallest size that holds the header, a one-character serial and the
        // signature, so reading the header bytes below stays in range.
        if (raw.Length < FixedLength + 1 + SignatureLength)
            return Fail(LicenseV2Status.BadLength, "啟動碼長度不正確，請確認是否完整複製。");

        int pos = 0;
        byte formatVersion = raw[pos++];
        if (formatVersion != CurrentFormatVersion)
            return Fail(LicenseV2Status.UnsupportedFormatVersion, "此啟動碼的格式版本不支援，請確認程式版本或洽悅鼎軟體。");

        byte keyId = raw[pos++];
        byte majorVersion = raw[pos++];
        int productSNLength = raw[pos++];
        int payloadLength = FixedLength + productSNLength;
        // Example: serial length 4 gives payloadLength 20, and the raw data must then be exactly
        // 84 bytes.
        if (productSNLength is < 1 or > MaxProductSNLength || raw.Length != payloadLength + SignatureLength)
            return Fail(LicenseV2Status.BadLength, "啟動碼長度不正確，請確認是否完整複製。");

        string productSN = Encoding.ASCII.GetString(raw, pos, productSNLength);
        pos += productSNLength;
        byte[] machineHash = raw.AsSpan(pos, MachineHashLength).ToArray();
        pos += MachineHashLength;
        ushort startDays = ReadUInt16(raw, pos);
        pos += 2;
        ushort expDays = ReadUInt16(raw, pos);
        pos += 2;

        // The key id is read before the signature is checked. It only selects which key verifies,
        // so a forged id cannot pass verification.
        string? publicKeyPem = publicKeyResolver(keyId);
        if (string.IsNullOrWhiteSpace(publicKeyPem))
            return Fail(LicenseV2Status.UnknownKey, $"本程式無法驗證此啟動碼（金鑰編號 {keyId}），請確認程式版本或洽悅鼎軟體。");

        bool signatureValid;
        try
        {
            using ECDsa ecdsa = ECDsa.Create();
            // The resolver must return bare Base64 of a DER SubjectPublicKeyInfo. Text with PEM
            // header lines fails here and is reported as UnknownKey.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyPem), out _);
            if (ecdsa.KeySize != 256)
                return Fail(LicenseV2Status.UnknownKey, $"金鑰編號 {keyId} 的公鑰設定錯誤，請洽悅鼎軟體。");

            byte[] payload = raw.AsSpan(0, payloadLength).ToArray();
            byte[] signature = raw.AsSpan(payloadLength, SignatureLength).ToArray();
            signatureValid = ecdsa.VerifyData(WithContext(payload), signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Bad Base64 or an unusable key is reported the same way as a key id with no entry.
            return Fail(LicenseV2Status.UnknownKey, $"金鑰編號 {keyId} 的公鑰設定錯誤，請洽悅鼎軟體。");
        }

        if (!signatureValid)
            return Fail(LicenseV2Status.BadSignature, "啟動碼驗證失敗（內容不正確或已被修改），請確認是否完整複製，或洽悅鼎軟體。");

        // Day numbers become dates again, and expDays 0 maps back to a null expiry.
        var data = new LicenseV2Data
        {
            FormatVersion = formatVersion,
            KeyId = keyId,
            MajorVersion = majorVersion,
            ProductSN = productSN,
            MachineHash = machineHash,
            StartDate = Epoch.AddDays(startDays),
            ExpireDate = expDays == 0 ? null : Epoch.AddDays(expDays)
        };

        return new LicenseV2Result(LicenseV2Status.Ok, "OK", data);
    }

    /// <summary>啟動碼輸入時檢查（序號、機器碼、授權窗口、合法性、大版號）。</summary>
    public static LicenseV2Result CheckForRegistration(LicenseV2Data data, string inputProductSN, string localMachineCode, DateTime today, int productMajorVersion)
    {
        ArgumentNullException.ThrowIfNull(data);

        // Both sides are normalized before an ordinal comparison, so case and surrounding spaces
        // do not matter.
        if (!string.Equals(NormalizeProductSN(inputProductSN), NormalizeProductSN(data.ProductSN), StringComparison.Ordinal))
            return Fail(LicenseV2Status.ProductSNMismatch, "產品序號與啟動碼不符。", data);
        // The local machine code goes through the same normalization and truncated hash as the
        // code's hash. FixedTimeEquals returns false when the lengths differ.
        if (string.IsNullOrWhiteSpace(localMachineCode) || !CryptographicOperations.FixedTimeEquals(HashMachineCode(localMachineCode), data.MachineHash))
            return Fail(LicenseV2Status.MachineMismatch, "此啟動碼不是發給本機的（機器碼不符），請重新下載機器碼檔案並洽悅鼎軟體。", data);

        DateTime todayDate = today.Date;
        if (todayDate < data.StartDate)
            return Fail(LicenseV2Status.NotYetStarted, $"此啟動碼要到 {data.StartDate:yyyy-MM-dd} 才能註冊，請確認電腦日期或洽悅鼎軟體。", data);
        // The deadline is start plus 30 days and is inclusive, so day 30 after the start still
        // registers and day 31 fails.
        if (todayDate > data.ActivationDeadline)
            return Fail(LicenseV2Status.ActivationWindowExpired, $"啟動碼已過期（須在 {data.ActivationDeadline:yyyy-MM-dd} 前完成註冊），請洽悅鼎軟體重新發放。", data);

        // Registration also applies every runtime check. Each failure result carries the decoded
        // data.
        return CheckForRuntime(data, todayDate, productMajorVersion);
    }

    /// <summary>執行期檢查（大版號、合法性）。</summary>
    public static LicenseV2Result CheckForRuntime(LicenseV2Data data, DateTime today, int productMajorVersion)
    {
        ArgumentNullException.ThrowIfNull(data);

        // Major version 0 allows any product version. Otherwise older or equal product versions
        // pass, and only newer ones fail.
        if (data.MajorVersion != 0 && productMajorVersion > data.MajorVersion)
            return Fail(LicenseV2Status.MajorVersionNotAllowed, $"此授權適用 {data.MajorVersionText}，目前程式為 {productMajorVersion}.x，請洽悅鼎軟體。", data);
        // The expiry day itself is still valid; failure starts the day after.
        if (data.ExpireDate is DateTime expireDate && today.Date > expireDate)
            return Fail(LicenseV2Status.Expired, $"軟體授權已於 {data.ExpireDate:yyyy-MM-dd} 到期，請洽悅鼎軟體。", data);

        return new LicenseV2Result(LicenseV2Status.Ok, "OK", data);
    }

    private static LicenseV2Result Fail(LicenseV2Status status, string message, LicenseV2Data? data = null) => new(status, message, data);

    /// <summary>
    /// Builds context ‖ payload as a new array and leaves the payload unchanged.
    /// </summary>
    private static byte[] WithContext(byte[] payload)
    {
        byte[] signed = new byte[SignContext.Length + payload.Length];
        SignContext.CopyTo(signed, 0);
        payload.CopyTo(signed, SignContext.Length);
        return signed;
    }

    private static ushort ToDayNumber(DateTime date, string fieldName)
    {
        DateTime d = date.Date;
        // The epoch itself is rejected, so a start or expiry day number is never 0.
        if (d <= Epoch || d > MaxDate)
            throw new ArgumentException($"{fieldName}超出可用範圍（2000-01-02～{MaxDate:yyyy-MM-dd}）。");
        // Both dates are midnight values, so the day count is whole. For example, the day after
        // the epoch gives 1.
        return (ushort)(d - Epoch).TotalDays;
    }

    private static void WriteUInt16(byte[] buffer, int offset, ushort value)
    {
        buffer[offset] = (byte)(value >> 8);
        buffer[offset + 1] = (byte)value;
    }

    /// <summary>
    /// Inverse of WriteUInt16: bytes 0x01 0x02 give 258.
    /// </summary>
    private static ushort ReadUInt16(byte[] buffer, int offset) => (ushort)((buffer[offset] << 8) | buffer[offset + 1]);

    private static string Group(string s)
    {
        // Capacity covers the characters plus at most one hyphen per group.
        var sb = new StringBuilder(s.Length + s.Length / GroupSize);
        for (int i = 0; i < s.Length; i++)
        {
            if (i > 0 && i % GroupSize == 0)
                sb.Append('-');
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    private static string Base32Encode(byte[] data)
    {
        var sb = new StringBuilder((data.Length * 8 + 4) / 5);
        int val = 0, valBits = 0;
        foreach (byte b in data)
        {
            // Bits are emitted most significant first. Bits already emitted can shift off the top
            // of the int because only the low valBits are read again.
            val = (val << 8) | b;
            valBits += 8;
            while (valBits >= 5)
            {
                sb.Append(Base32Alphabet[(val >> (valBits - 5)) & 0x1F]);
                valBits -= 5;
            }
        }
        // Any remaining bits are padded with zeros into one final character.
        if (valBits > 0)
            sb.Append(Base32Alphabet[(val << (5 - valBits)) & 0x1F]);
        return sb.ToString();
    }

    /// <summary>非法字元（含容錯字母如 0/1/8，不在這 32 碼裡）一律回 null，由呼叫端歸類為「鍵入錯誤」。</summary>
    private static byte[]? Base32Decode(string s)
    {
        // Each character adds 5 bits, and a byte is emitted whenever 8 or more bits are pending.
        var bytes = new System.Collections.Generic.List<byte>(s.Length * 5 / 8);
        int val = 0, valBits = 0;
        foreach (char c in s)
        {
            int idx = Base32Alphabet.IndexOf(c);
            if (idx < 0)
                return null;
            // 留低 16 bit 即足夠判斷位數；避免極端長度造成溢位
            val = ((val << 5) | idx) & 0xFFFF;
            valBits += 5;
            if (valBits >= 8)
            {
                bytes.Add((byte)(val >> (valBits - 8)));
                valBits -= 8;
            }
        }

        // Base32 的 5 bit 組不會剛好對齊 byte：剩下的 padding 位元必須是 0，
        // 否則就是同一份資料出現第二種合法編碼（啟動碼可編輯性）→ 視為格式錯誤。
        if (valBits >= 5 || (val & ((1 << valBits) - 1)) != 0)
            return null;

        // For 135 characters, the 675 bits give 84 bytes with 3 leftover bits, and those must all
        // be zero.
        return bytes.ToArray();
    }
}
