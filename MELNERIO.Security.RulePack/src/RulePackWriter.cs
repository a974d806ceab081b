/*
 * Builds a signed, encrypted rule pack file from a header and a rule list. It fills in PackId and
 * RuleCount, runs RulePackValidator, and resolves the master key before any bytes are produced.
 * The header is written in clear text but bound into AES-GCM as associated data. The layout is
 * prefix, header JSON, nonce, ciphertext length, ciphertext, tag, and finally an ECDSA signature
 * over all the bytes before it.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MELNERIO.Security.RulePack;

/// <summary>
/// 把「檔頭 + 規則」組成規則包 bundle：簽章用 ECDSA P-256，內容用 AES-256-GCM。
/// </summary>
public sealed class RulePackWriter
{
    /// <summary>
    /// Supplies master keys by id and the default encryption key id.
    /// </summary>
    private readonly RulePackKeyRing _keys;

    public RulePackWriter(RulePackKeyRing keys) =>
        _keys = keys ?? throw new ArgumentNullException(nameof(keys));

    /// <summary>
    /// 組出簽署過的規則包。規則與檔頭都會先過 <see cref="RulePackValidator"/>，
    /// 有問題就丟出 <see cref="RulePackException"/>。
    /// </summary>
    public byte[] Write(RulePackHeader header, RulePackContent content,
        ECDsa signingKey, byte signatureKeyId, byte? encryptionKeyId = null)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(signingKey);

        // PackId 由版本推得，RuleCount 由規則清單計算；
        // 呼叫端傳什麼都覆寫，免得檔頭與實際內容不一致。
        if (RulePackVersion.TryParse(header.Version, out var _rpv)) header.PackId = _rpv.PackId;
        // A null rule list gives a count of 0; CheckContent then reports the missing list.
        header.RuleCount = content.Rules?.Count ?? 0;

        var issues = RulePackValidator.CheckHeader(header);
        issues.AddRange(RulePackValidator.CheckContent(content));
        // Every issue is collected, but only the first 30 go into the exception message.
        if (issues.Count > 0)
            throw new RulePackException(RulePackError.InvalidRule,
                string.Join(Environment.NewLine, issues.Take(30)));

        byte encKeyId = encryptionKeyId ?? _keys.CurrentEncryptionKeyId;
        // The writer zeroes this array after encryption.
        var master = _keys.MasterKey(encKeyId)
            ?? throw new RulePackException(RulePackError.UnknownEncryptionKey,
                $"找不到加密金鑰編號 {encKeyId}。");

        // ---- 明文 ----
        var hdrBytes = JsonSerializer.SerializeToUtf8Bytes(header, RulePackJson.Options);
        // Checked after serialization, because the limit is on the encoded bytes.
        if (hdrBytes.Length > RulePackValidator.MaxHeaderBytes)
            throw new RulePackException(RulePackError.LimitExceeded, "檔頭過大。");
        var plain = Encoding.UTF8.GetBytes(content.ToJson());

        var prefix = new byte[RulePackFormat.PrefixLength];
        RulePackFormat.Magic.CopyTo(prefix, 0);
        // The byte at offset 7 is written as zero, and the header length fills bytes 8 to 11.
        prefix[4] = RulePackFormat.FormatVersion;
        prefix[5] = signatureKeyId;
        prefix[6] = encKeyId;
        prefix[7] = 0;
        BinaryPrimitives.WriteInt32LittleEndian(prefix.AsSpan(8), hdrBytes.Length);

        // ---- 加密：AAD =〔固定標頭 12 位元組 + 明文檔頭〕；檔頭任一位元被改到解密就會失敗 ----
        var aad = prefix.Concat(hdrBytes).ToArray();
        // The key depends only on the master key and the version, so packing the same version
        // again reuses the key; a fresh random nonce on each call keeps GCM nonces from repeating
        // under it.
        var nonce = RandomNumberGenerator.GetBytes(RulePackFormat.NonceLength);
        var cipher = new byte[plain.Length];
        var tag = new byte[RulePackFormat.TagLength];
        // Whoever decrypts must derive the key from the same version string, which is held in the
        // authenticated header.
        var key = RulePackFormat.DeriveKey(master, header.Version);
        try
        {
            using var gcm = new AesGcm(key, RulePackFormat.TagLength);
            gcm.Encrypt(nonce, plain, cipher, tag, aad);
        }
        finally
        {
            // The finally block clears key material and plaintext even when Encrypt throws.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(master);
            CryptographicOperations.ZeroMemory(plain);
        }

        using var bundle = new MemoryStream();
        bundle.Write(aad);
        bundle.Write(nonce);
        // GCM ciphertext is the same length as the plaintext; that length is stored as
        // little-endian int32.
        var ctLen = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(ctLen, cipher.Length);
        bundle.Write(ctLen);
        bundle.Write(cipher);
        bundle.Write(tag);

        // ---- 簽章 ----
        var payload = bundle.ToArray();
        // The signature covers WithContext(payload) rather than the raw payload. The IEEE P1363
        // format gives a fixed r||s length, which is 64 bytes for P-256.
        var sig = signingKey.SignData(RulePackFormat.WithContext(payload),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        if (sig.Length != RulePackFormat.SignatureLength)
            throw new RulePackException(RulePackError.BadSignature,
                "簽章金鑰必須是 ECDSA P-256。");

        var full = payload.Concat(sig).ToArray();
        // The size is known only after encrypting and signing, so an oversized pack fails at this
        // last step.
        if (full.Length > RulePackValidator.MaxFileBytes)
            throw new RulePackException(RulePackError.TooLarge, $"產生的檔案超過 {RulePackValidator.MaxFileBytes / 1024 / 1024} MB 上限。");
        return full;
    }
}
