using EvnoRio.DataAccess;

namespace EvnoRio.Enum;

/// <summary>
/// 記錄作業單一動作的業務動作名稱與結果狀態常數。
/// </summary>
public static class ActionResult
{
    /// <summary>
    /// 表示動作正在執行中。
    /// </summary>
    public const string Running = "Running";

    /// <summary>
    /// 表示動作執行成功。
    /// </summary>
    public const string OK = "OK";

    /// <summary>
    /// 表示動作執行失敗。
    /// </summary>
    public const string Fail = "Fail";

    /// <summary>
    /// 表示動作已被略過（如加入排除清單中）。
    /// </summary>
    public const string Skip = "Skip";

    /// <summary>
    /// 備份不完整（部分項目無法讀取而未備份）的錯誤代碼。
    /// </summary>
    public const string PartialBackup = "PartialBackup";
}

/// <summary>
/// 記錄動作來源服務名稱常數。
/// </summary>
public static class ActionService
{
    /// <summary>
    /// These values are stored as plain strings, so renaming one splits existing log records under
    /// two names.
    /// </summary>
    public const string WService = "WService";
    public const string ScanWS = "ScanWS";
    public const string UtilService = "UtilService";
    public const string LogWS = "LogWS";
    public const string Watchdog = "Watchdog";
    public const string DataSync = "DataSync";
    public const string GUI = "GUI";
    public const string Unknown = "Unknown";
}
