/*
 * Builds a LicenseInfo from the activation code stored in the registry. It reads the code, rejects
 * missing or non-V2 text, and decodes the code with LicenseV2. It then runs the runtime check
 * against today's date and the product's major version, mapping the result onto the flags that
 * callers read. Every failure path returns a LicenseInfo that carries only an error message.
 */
using EvnoRio.Licensing;
using Microsoft.Win32;

namespace EvnoRio;

/// <summary>
/// 目前授權：讀取註冊時寫入的啟動碼（HKLM\SOFTWARE\PrinoRen\ZoneEye\LKey），以 LicenseV2 驗簽解析，
/// 再做執行期檢查（大版號、到期）。沒有或不合法的啟動碼為無效授權。
/// </summary>
public static class ScanLicense
{
    /// <summary>licenseFilePath：呼叫端一律傳空字串，啟動碼一律由登錄檔讀取。</summary>
    public static LicenseInfo GetLicenseInfo(string licenseFilePath)
    {
        string? code;
        try
        {
            // Opens the 32-bit registry view explicitly, so a 64-bit process reads the same
            // redirected location that a 32-bit writer uses.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key = hklm.OpenSubKey(@"SOFTWARE\PrinoRen\ZoneEye");
            code = key?.GetValue("LKey")?.ToString();
        }
        catch (Exception ex)
        {
            // Any registry failure, such as denied access, becomes an invalid result carrying the
            // exception text.
            return new LicenseInfo { ErrorMessage = "讀取授權資料失敗：" + ex.Message };
        }
        if (!LicenseV2.IsV2Format(code))
            return new LicenseInfo { ErrorMessage = "查無授權資料，請洽悅鼎軟體。" };

        LicenseV2Result decoded = LicenseV2.Decode(code);
        if (!decoded.IsOk || decoded.Data == null)
            return new LicenseInfo { ErrorMessage = decoded.Message };

        LicenseV2Data data = decoded.Data;
        LicenseV2Result check = LicenseV2.CheckForRuntime(data, DateTime.Today, ProductInfo.MajorVersion);
        // ExpireDate falls back to DateTime.MaxValue when the code has none. NeedsReissue ignores
        // codes whose MajorVersion is 0; otherwise, a code for version 2 running under product
        // version 3 sets it.
        return new LicenseInfo
        {
            IsValid = check.IsOk,
            ExpireDate = data.ExpireDate ?? DateTime.MaxValue,
            IsPerpetual = data.IsPerpetual,
            ProductSN = data.ProductSN,
            MajorVersion = data.MajorVersion,
            NeedsReissue = data.MajorVersion != 0 && ProductInfo.MajorVersion > data.MajorVersion,
            IsExpired = check.Status == LicenseV2Status.Expired,
            IsMajorVersionNotAllowed = check.Status == LicenseV2Status.MajorVersionNotAllowed,
            ErrorMessage = check.IsOk ? "" : check.Message,
        };
    }
}
