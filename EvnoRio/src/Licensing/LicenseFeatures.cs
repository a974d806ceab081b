/*
 * Maps a license's validity and kind to feature gates. A valid subscription license (not
 * perpetual) unlocks every gate here. A valid perpetual license gets only web logging and a single
 * database keyword target. A null or invalid license gets the same single-target limit and no
 * other feature. LicenseKindText gives the matching display text.
 */
using Dapper;

namespace EvnoRio.Licensing;

/// <summary>
/// 授權功能限制集中地。
/// 2.1+（LicenseV2）：一律從目前驗證過的授權類型（LicenseInfo.IsPerpetual）判定。
/// </summary>
public static class LicenseFeatures
{
    public const int LimitedDbKeywordTargets = 1;

    /// <summary>
    /// Returns null for no limit. An invalid or missing license falls into the limited branch, so
    /// it still gets one target rather than zero.
    /// </summary>
    public static int? DbKeywordTargetLimit(LicenseInfo info)
    {
        if (info == null || !info.IsValid || info.IsPerpetual)
            return LimitedDbKeywordTargets;
        return null; // 訂閱：無限制
    }

    /// <summary>便捷重載（不傳授權檔路徑，自動取預設，給 C# 端呼叫）（訂閱：null；買斷：1）。</summary>
    public static int? DbKeywordTargetLimit() => DbKeywordTargetLimit(ScanLicense.GetLicenseInfo(""));

    public static bool DbKeywordResultViewEnabled(LicenseInfo info) =>
        info != null && info.IsValid && !info.IsPerpetual;

    public static bool RulePackEnabled(LicenseInfo info) =>
        info != null && info.IsValid && !info.IsPerpetual;

    public static bool CentralSyncEnabled(LicenseInfo info) =>
        info != null && info.IsValid && !info.IsPerpetual;

    public static bool WebLogEnabled(LicenseInfo info) =>
        info != null && info.IsValid;

    /// <summary>給 Teams/webhook/action log 用的使用者可見文字。</summary>
    public static string LicenseKindText(LicenseInfo info)
    {
        if (info == null || !info.IsValid) return "授權無效或尚未註冊";
        return info.IsPerpetual ? "買斷" : "訂閱";
    }
}
