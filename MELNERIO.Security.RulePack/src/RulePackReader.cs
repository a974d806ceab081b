/*
 * Turns the bytes of a pack file into a RulePack, or throws a RulePackException. Read sizes every
 * section from the fixed prefix and verifies the P-256 signature over all bytes before the last
 * 64. It then parses the plaintext header, whose Version selects the derived key. The rule list is
 * decrypted with AES-GCM, using the prefix plus the header as associated data. Master and derived
 * keys and the plaintext buffer are zeroed after use.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace MELNERIO.Security.RulePack;

/// <summary>
/// 讀規則包：<see cref="RulePackWriter.Write"/> 的反向。依序檢查大小、魔術字、格式、簽章金鑰編號、簽章、
/// 加密金鑰編號，解密後以 <see cref="RulePackValidator"/> 檢查檔頭與內容；不過關丟 <see cref="RulePackException"/>。
/// </summary>
public sealed class RulePackReader
{
    private readonly IReadOnlyDictionary<byte, byte[]> _publicKeys;
    private readonly RulePackKeyRing _keys;

    /// <summary>簽章公鑰（編號 → SubjectPublicKeyInfo DER）與加密主金鑰。</summary>
    public RulePackReader(IReadOnlyDictionary<byte, byte[]> signaturePublicKeys, RulePackKeyRing keys)
    {
        _publicKeys = signaturePublicKeys ?? throw new ArgumentNullException(nameof(signaturePublicKeys));
        _keys = keys ?? throw new ArgumentNullException(nameof(keys));
    }

    /// <summary>產品用的讀取器。此版本沒有內嵌發行者的金鑰，所以任何規則包都以「金鑰編號不在清單裡」拒絕。</summary>
    public static RulePackReader Production { get; } =
        new(new Dictionary<byte, byte[]>(), new RulePackKeyRing(0, new Dictionary<byte, byte[]>()));

    public static string ComputeSha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    public RulePack Read(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length > RulePackValidator.MaxFileBytes)
            throw new RulePackException(RulePackError.TooLarge, $"檔案超過 {RulePackValidator.MaxFileBytes / 1024 / 1024} MB 上限。");
        // 108 bytes in total: prefix 12, nonce 12, ciphertext length 4, tag 16 and signature 64.
        // This is a file with an empty header and an empty ciphertext.
        const int fixedLength = RulePackFormat.PrefixLength + RulePackFormat.NonceLength + 4 + RulePackFormat.TagLength + RulePackFormat.SignatureLength;
        if (bytes.Length < fixedLength)
            throw new RulePackException(RulePackError.Truncated, "檔案不完整。");
        if (!bytes.AsSpan(0, 4).SequenceEqual(RulePackFormat.Magic))
            throw new RulePackException(RulePackError.BadMagic, "不是規則包檔。");
        if (bytes[4] != RulePackFormat.FormatVersion)
            throw new RulePackException(RulePackError.UnsupportedFormat, $"檔案格式版本 {bytes[4]} 不支援。");

        int hdrLen = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8));
        if (hdrLen < 0 || hdrLen > RulePackValidator.MaxHeaderBytes)
            throw new RulePackException(RulePackError.BadHeader, "檔頭長度不正確。");
        if (bytes.Length < fixedLength + hdrLen)
            throw new RulePackException(RulePackError.Truncated, "檔案不完整。");
        // Worked layout with a 200-byte header and a 1000-byte ciphertext: pos is 224, the length
        // field is bytes 224..227, the ciphertext 228..1227, the tag 1228..1243 and the signature
        // 1244..1307. The file must therefore be exactly 1308 bytes.
        int pos = RulePackFormat.PrefixLength + hdrLen + RulePackFormat.NonceLength;
        int ctLen = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(pos));
        // Requiring an exact total rejects trailing bytes as well as short files, so every later
        // slice stays in range.
        if (ctLen < 0 || bytes.Length != fixedLength + hdrLen + ctLen)
            throw new RulePackException(RulePackError.Truncated, "檔案不完整。");

        // ---- 簽章 ----
        int payloadLen = bytes.Length - RulePackFormat.SignatureLength;
        // Byte 5 selects the verifying public key. An id missing from the map fails here, before
        // any header JSON is parsed.
        if (!_publicKeys.TryGetValue(bytes[5], out var publicKey))
            throw new RulePackException(RulePackError.UnknownSignatureKey, $"本程式無法驗證此規則包（簽章金鑰編號 {bytes[5]}）。");
        bool valid;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            // The signed message is the context string followed by every byte up to the signature,
            // so the prefix, header, nonce, length, ciphertext and tag are all covered. The
            // signature is raw r‖s, not DER.
            valid = ecdsa.VerifyData(RulePackFormat.WithContext(bytes.AsSpan(0, payloadLen).ToArray()),
                bytes.AsSpan(payloadLen).ToArray(), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            // A malformed stored key or signature raises CryptographicException, which is reported
            // the same way as a mismatch.
            valid = false;
        }
        if (!valid)
            throw new RulePackException(RulePackError.BadSignature, "規則包簽章驗證失敗（內容不正確或已被修改）。");

        // ---- 解密 ----
        var master = _keys.MasterKey(bytes[6])
            ?? throw new RulePackException(RulePackError.UnknownEncryptionKey, $"找不到加密金鑰編號 {bytes[6]}。");
        // The associated data is the 12-byte prefix plus the header JSON. Changing either makes
        // GCM authentication fail, even though both stay readable.
        var aad = bytes.AsSpan(0, RulePackFormat.PrefixLength + hdrLen).ToArray();
        RulePackHeader? header;
        // The header is parsed before decryption because its Version selects the derived key.
        try { header = JsonSerializer.Deserialize<RulePackHeader>(aad.AsSpan(RulePackFormat.PrefixLength), RulePackJson.Options); }
        catch (JsonException) { header = null; }
        if (header is null)
        {
            // The master copy from the ring must be wiped on this early exit too, because the
            // finally below covers only the decrypt path.
            CryptographicOperations.ZeroMemory(master);
            throw new RulePackException(RulePackError.BadHeader, "檔頭不合格式。");
        }

        var nonce = bytes.AsSpan(pos - RulePackFormat.NonceLength, RulePackFormat.NonceLength).ToArray();
        var cipher = bytes.AsSpan(pos + 4, ctLen).ToArray();
        var tag = bytes.AsSpan(pos + 4 + ctLen, RulePackFormat.TagLength).ToArray();
        var plain = new byte[ctLen];
        // The key depends on both the master key chosen by byte 6 and the header's version string.
        var key = RulePackFormat.DeriveKey(master, header.Version);
        try
        {
            using var gcm = new AesGcm(key, RulePackFormat.TagLength);
            gcm.Decrypt(nonce, cipher, tag, plain, aad);
        }
        catch (CryptographicException)
        {
            throw new RulePackException(RulePackError.DecryptFailed, "解密失敗（金鑰不符或內容被竄改）。");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(master);
        }

        // ---- 檔頭與內容 ----
        var issues = RulePackValidator.CheckHeader(header);
        if (issues.Count > 0)
            throw new RulePackException(RulePackError.BadHeader, string.Join(Environment.NewLine, issues.Take(30)));
        RulePackContent? content;
        try { content = JsonSerializer.Deserialize<RulePackContent>(plain, RulePackJson.Options); }
        catch (JsonException) { content = null; }
        finally { CryptographicOperations.ZeroMemory(plain); }
        if (content?.Rules is null)
            throw new RulePackException(RulePackError.BadContent, "規則清單不合格式。");
        if (content.Rules.Count > RulePackValidator.MaxRules)
            throw new RulePackException(RulePackError.LimitExceeded, $"規則數 {content.Rules.Count} 超過上限 {RulePackValidator.MaxRules}。");
        // The header's RuleCount must equal the length of the decrypted list, which ties the
        // plaintext header to the encrypted content.
        if (content.Rules.Count != header.RuleCount)
            throw new RulePackException(RulePackError.BadHeader, $"檔頭規則數 {header.RuleCount} 與內容 {content.Rules.Count} 不符。");
        issues = RulePackValidator.CheckContent(content);
        // At most 30 messages are joined into the exception text.
        if (issues.Count > 0)
            throw new RulePackException(RulePackError.InvalidRule, string.Join(Environment.NewLine, issues.Take(30)));

        RulePackVersion.TryParse(header.Version, out var version);
        return new RulePack(header, content.Rules, version, ComputeSha256(bytes));
    }
}
