/*
 * Holds the byte layout constants and the two key-material helpers the reader relies on. DeriveKey
 * turns a master secret chosen by key id, plus the pack's version string, into a 32-byte AES-GCM
 * key. WithContext builds the exact bytes a signature covers. RulePackKeyRing keeps the master
 * secrets by id and hands out copies, so callers can wipe what they receive.
 */
using System.Security.Cryptography;
using System.Text;

namespace MELNERIO.Security.RulePack;

/// <summary>
/// 檔案格式：固定標頭 12 位元組（魔術字 4、格式 1、簽章金鑰編號 1、加密金鑰編號 1、保留 1、檔頭長度 4 LE）
/// ＋明文檔頭 ＋nonce 12 ＋密文長度 4 LE ＋密文 ＋標籤 16 ＋簽章 64（P-256，r‖s）。
/// </summary>
public static class RulePackFormat
{
    public const byte FormatVersion = 1;
    public const int PrefixLength = 12;
    public const int NonceLength = 12;
    public const int TagLength = 16;
    public const int SignatureLength = 64;

    public static byte[] Magic => Encoding.ASCII.GetBytes("YDSR");

    // 簽章與金鑰推導的用途字串；結尾的 NUL 也算在內。
    private static readonly byte[] SignContext = Encoding.ASCII.GetBytes("MELNERIO-RulePack-v1\0");
    private static readonly byte[] KeyContext = Encoding.ASCII.GetBytes("MELNERIO-RulePack-Key-v1\0");

    /// <summary>依版本由主金鑰推出 AES-256 金鑰：HMAC-SHA256(主金鑰, 用途字串 ‖ 版本)。</summary>
    public static byte[] DeriveKey(byte[] master, string version)
    {
        using var hmac = new HMACSHA256(master);
        // HMAC-SHA256 output is 32 bytes, which is the AES-256 key size. A null version derives
        // the same key as an empty one.
        return hmac.ComputeHash(KeyContext.Concat(Encoding.UTF8.GetBytes(version ?? "")).ToArray());
    }

    /// <summary>簽章涵蓋的位元組：用途字串 ‖ payload。</summary>
    public static byte[] WithContext(byte[] payload) => SignContext.Concat(payload).ToArray();
}

/// <summary>加密用主金鑰（依編號）。</summary>
public sealed class RulePackKeyRing
{
    private readonly Dictionary<byte, byte[]> _masterKeys;

    public RulePackKeyRing(byte currentEncryptionKeyId, IReadOnlyDictionary<byte, byte[]> masterKeys)
    {
        CurrentEncryptionKeyId = currentEncryptionKeyId;
        // Each master key is copied, so later changes to the caller's arrays do not reach the
        // ring.
        _masterKeys = masterKeys.ToDictionary(k => k.Key, k => (byte[])k.Value.Clone());
    }

    public byte CurrentEncryptionKeyId { get; }

    /// <summary>回傳複本（呼叫端用完會清零）；沒有這個編號回 null。</summary>
    public byte[]? MasterKey(byte id) => _masterKeys.TryGetValue(id, out var key) ? (byte[])key.Clone() : null;
}
