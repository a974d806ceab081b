/*
 * Carries the fields that are packed into or decoded from a V2 activation code, plus values
 * derived for display and checks. It also defines the status, message and optional data that
 * LicenseV2 returns from decoding and checking.
 */
using System;

namespace EvnoRio.Licensing;

public sealed class LicenseV2Data
{
    public byte FormatVersion { get; init; } = LicenseV2.CurrentFormatVersion;
    public byte KeyId { get; init; }
    public byte MajorVersion { get; init; }
    public string ProductSN { get; init; } = "";
    public byte[] MachineHash { get; init; } = Array.Empty<byte>();
    public DateTime StartDate { get; init; }

    /// <summary>null = 永久使用。</summary>
    public DateTime? ExpireDate { get; init; }

    /// <summary>
    /// True exactly when no expiry is set, which is what an encoded expiry day number of 0 decodes
    /// to.
    /// </summary>
    public bool IsPerpetual => ExpireDate is null;

    /// <summary>啟動碼本身內嵌的完成註冊截止日（起始日 + 30 天）。</summary>
    public DateTime ActivationDeadline => StartDate.AddDays(LicenseV2.ActivationWindowDays);

    /// <summary>0 = 不限（例如 0.x 開發版），畫面顯示「不限」。</summary>
    public string MajorVersionText => MajorVersion == 0 ? "不限" : $"{MajorVersion}.x";

    public string ExpireDateText => ExpireDate?.ToString("yyyy-MM-dd") ?? "不到期";
}

public sealed class LicenseV2Result
{
    public LicenseV2Status Status { get; }
    public string Message { get; }
    public LicenseV2Data? Data { get; }
    public bool IsOk => Status == LicenseV2Status.Ok;

    /// <summary>
    /// Internal, so only code in this assembly, such as LicenseV2, creates results.
    /// </summary>
    internal LicenseV2Result(LicenseV2Status status, string message, LicenseV2Data? data = null)
    {
        Status = status;
        Message = message;
        Data = data;
    }
}
