namespace EvnoRio.Licensing;

/// <summary>
/// 內嵌公鑰清單：金鑰輪替時把新公鑰的 (keyId, PEM) 加進來重編程式，
/// cloud 端改 Generator.exe 選的 KeyId 即可發新啟動碼；舊啟動碼照憑 keyId 驗。
/// 2.1+ 授權：一律用內嵌公鑰驗簽（產品內建機制，不依賴 cloud 設定檔）。
/// </summary>
internal static class LicensePublicKeys
{
    // 發證端：YDSecurity.Licensing/Generator/Generator.exe
    private static readonly Dictionary<byte, string> Keys = new()
    {
        // KeyId 1：正式主金鑰（P-256、SPKI PEM/Base64）
        [1] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEDxHB3ATgBez0c2hXT4pubqhMJQto9cHugmzG3ceiVxxIFW4Y7ROe4HmH9N74PSQ/0qZ8ojU00gZRVA8aMxJP2g=="
    };

    /// <summary>找不到時回 null，由呼叫端歸類為「本程式無法驗證金鑰」。</summary>
    internal static string? Find(byte keyId) => Keys.TryGetValue(keyId, out var pem) ? pem : null;
}
