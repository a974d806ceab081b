namespace EvnoRio;

/// <summary>
/// 備份作業進度階段。
/// </summary>
public enum BackupProgressStage
{
    /// <summary>
    /// 壓縮。
    /// </summary>
    Zip = 0,
    /// <summary>
    /// 計算雜湊。
    /// </summary>
    Hash = 1,
    /// <summary>
    /// 刪除來源。
    /// </summary>
    DeleteSource = 2,
}

/// <summary>
/// 備份檔驗證結果。
/// </summary>
public enum BackupVerifyResult
{
    /// <summary>
    /// 與紀錄一致。
    /// </summary>
    Match = 0,
    /// <summary>
    /// 與紀錄不符。
    /// </summary>
    Mismatch = 1,
    /// <summary>
    /// 沒有紀錄。
    /// </summary>
    NoRecord = 2,
    /// <summary>
    /// 驗證時發生錯誤。
    /// </summary>
    Error = 3,
}

/// <summary>
/// 壓縮檔密碼設定狀態。
/// </summary>
public enum ZipPasswordState
{
    /// <summary>
    /// 已設定。
    /// </summary>
    Configured = 0,
    /// <summary>
    /// 舊版設定。
    /// </summary>
    Legacy = 1,
    /// <summary>
    /// 未設定。
    /// </summary>
    NotSet = 2,
    /// <summary>
    /// 無法讀取。
    /// </summary>
    Unreadable = 3,
}
