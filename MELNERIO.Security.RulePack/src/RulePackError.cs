/*
 * Defines the error codes carried by a RulePackException; the writer raises InvalidRule,
 * UnknownEncryptionKey, LimitExceeded, BadSignature and TooLarge.
 */
namespace MELNERIO.Security.RulePack;

/// <summary>
/// Each member's summary names the condition it stands for, so a caller can branch on the code
/// instead of parsing the message.
/// </summary>
public enum RulePackError
{
    /// <summary>超過 2 MB。</summary>
    TooLarge,
    /// <summary>檔案不完整。</summary>
    Truncated,
    /// <summary>不是規則包檔。</summary>
    BadMagic,
    /// <summary>檔案格式版本不支援。</summary>
    UnsupportedFormat,
    /// <summary>簽章用的公開金鑰編號不在清單裡。</summary>
    UnknownSignatureKey,
    /// <summary>簽章驗不過。</summary>
    BadSignature,
    /// <summary>加密金鑰編號不在清單裡。</summary>
    UnknownEncryptionKey,
    /// <summary>解密失敗（金鑰不符或內容被竄改）。</summary>
    DecryptFailed,
    /// <summary>檔頭不合格式。</summary>
    BadHeader,
    /// <summary>解密後的規則清單不合格式。</summary>
    BadContent,
    /// <summary>超過規則數／欄位長度上限。</summary>
    LimitExceeded,
    /// <summary>內容不過關（壞正則、編號重複、欄位超限等）。</summary>
    InvalidRule,
}
