namespace EvnoRio.Enum;

/// <summary>
/// 定義系統日誌事件的類別代碼。
/// </summary>
public enum ActionType
{
    /// <summary>
    /// 發現檔案異動事件。
    /// </summary>
    Detect,
    /// <summary>
    /// 寫入比對紀錄。
    /// </summary>
    WriteCompareLog,
    /// <summary>
    /// 暫停即時監控。
    /// </summary>
    WatcherPause,
    /// <summary>
    /// 恢復即時監控。
    /// </summary>
    WatcherResume,
    /// <summary>
    /// 監控跳過異動（如系統過載）並進行同步比對。
    /// </summary>
    WatcherRefreshSkipped,
    /// <summary>
    /// 檔案/資料夾隔離。
    /// </summary>
    Isolate,
    /// <summary>
    /// 隔離打包壓縮為 L3.zip。
    /// </summary>
    IsolateZip,
    /// <summary>
    /// 備份檔解壓縮。
    /// </summary>
    BackupUnzip,
    /// <summary>
    /// 檔案還原。
    /// </summary>
    Restore,
    /// <summary>
    /// 臨時檔清理。
    /// </summary>
    CleanupTemp,
    /// <summary>
    /// 發送告警 Email。
    /// </summary>
    MailAlert,
    /// <summary>
    /// 發送隔離通知 Email。
    /// </summary>
    MailIsolationNotice,
    /// <summary>
    /// 發送週期掃描結果回報 Email（每日例行檢測／即時監控異動彙總／週報）。
    /// </summary>
    MailScanResult,
    /// <summary>
    /// 發送系統資源（CPU/Memory）持續過高警告 Email。
    /// </summary>
    MailResourceAlert,
    /// <summary>
    /// 定期磁碟空間檢查發出警訊（已低於警戒值或預估幾日內將低於）。
    /// </summary>
    MailDiskAlert,
    /// <summary>
    /// 發送資料庫攻擊掃描疑似入侵告警 Email。
    /// </summary>
    MailDbKeyword,
    /// <summary>
    /// 結構掃描。
    /// </summary>
    ScanStructure,
    /// <summary>
    /// 檔案掃描。
    /// </summary>
    ScanFiles,
    /// <summary>
    /// 服務啟動。
    /// </summary>
    ServiceStart,
    /// <summary>
    /// 服務停止。
    /// </summary>
    ServiceStop,
    /// <summary>
    /// 看門狗重啟服務。
    /// </summary>
    ServiceRestartByWatchdog,
    /// <summary>
    /// 服務心跳。
    /// </summary>
    Heartbeat,
    /// <summary>
    /// 雜湊快取清除。
    /// </summary>
    HashClear,
    /// <summary>
    /// 雜湊快取重建。
    /// </summary>
    HashRebuild,
    /// <summary>
    /// 雜湊資料備份打包。
    /// </summary>
    BackupZip,
    /// <summary>
    /// 資料夾雜湊更新狀態。
    /// </summary>
    FolderHashUpdate,
    /// <summary>
    /// 决策判定。
    /// </summary>
    Decision,
    /// <summary>
    /// 組態監控條件變更。
    /// </summary>
    ConfigChange,
    /// <summary>
    /// These members have no explicit values, so adding or reordering members shifts the numbers of
    /// every later one; new members belong at the end.
    /// </summary>
    ResourceFastPoll,
    DiskCheck,
    OsEventCheck,
    BackupVerify,
    BackupReencrypt,
    WebLogCheck,
    MailWebLog,
}

/// <summary>
/// 系統事件重要等級分類。
/// </summary>
public enum EventSeverity
{
    /// <summary>
    /// 提示、一般資訊（Info）。
    /// </summary>
    Info = 0,

    /// <summary>
    /// 警告（Warning）。
    /// </summary>
    Warning = 1,

    /// <summary>
    /// 嚴重異常（Critical）。
    /// </summary>
    Critical = 2
}

/// <summary>
/// 系統事件事件類別分類（記錄來源或作業大類別）。
/// </summary>
public enum EventCategory
{
    /// <summary>
    /// 服務狀態。
    /// </summary>
    Service = 1,

    /// <summary>
    /// 即時監控事件。
    /// </summary>
    Realtime = 2,

    /// <summary>
    /// 完整性驗證事件。
    /// </summary>
    Integrity = 3,

    /// <summary>
    /// 暨入與系統存取事件。
    /// </summary>
    Login = 4,

    /// <summary>
    /// 組態與排除設定變更事件。
    /// </summary>
    Setting = 5,

    /// <summary>
    /// 主機掃描/檢查事件。
    /// </summary>
    HostCheck = 6,

    /// <summary>
    /// 發送郵件事件。
    /// </summary>
    Mail = 7,

    /// <summary>
    /// 系統/程式報錯與異常事件。
    /// </summary>
    Error = 9
}

/// <summary>
/// 系統請求/處置事件業務動作代碼。<br />
/// 千位數為事件類別（見 <see cref="EventCategory"/>），其餘為該類別下的序號。
/// </summary>
public enum EventCode
{
    // 1000-1099 服務進出
    /// <summary>
    /// 系統服務啟動。
    /// </summary>
    ServiceStart = 1000,
    /// <summary>
    /// 系統服務關閉。
    /// </summary>
    ServiceStop = 1001,
    /// <summary>
    /// 授權啟動失敗。
    /// </summary>
    LicenseFail = 1002,

    // 2000-2099 即時請求：偵測事件
    DetectCreate = 2000,
    /// <summary>
    /// The values follow the rule that the thousands digit is the EventCategory, so 2001 falls
    /// under Realtime (2).
    /// </summary>
    DetectModify = 2001,
    DetectDelete = 2002,
    DetectRename = 2003,
    DetectOther = 2004,

    // 2100-2199 即時處置
    /// <summary>
    /// 處置作業開始。
    /// </summary>
    DisposeStart = 2100,
    /// <summary>
    /// 處置作業結束（EventValue = 處置規則）。
    /// </summary>
    DisposeEnd = 2101,
    /// <summary>
    /// 僅警示略過還原。
    /// </summary>
    AlertOnlySkipRestore = 2102,
    /// <summary>
    /// The 2200 and 2300 ranges are still category 2 (Realtime), for isolation and restore.
    /// </summary>
    IsolateFile = 2200,
    IsolateFolder = 2201,
    IsolateFolderCleanup = 2202,
    IsolateZipDone = 2203,
    RestoreFile = 2300,
    RestoreFolder = 2301,
    RestoreRename = 2302,

    // 3000-3099 完整性驗證請求
    IntegrityCycleStart = 3000,
    IntegrityCycleEnd = 3001,
    /// <summary>
    /// 與基準一致。
    /// </summary>
    IntegrityOk = 3100,
    /// <summary>
    /// 內容被改（警示不還原）。
    /// </summary>
    IntegrityFail = 3101,
    /// <summary>
    /// 結構被改（EventValue = 增/刪/留白清單）。
    /// </summary>
    StructureChanged = 3102,
    /// <summary>
    /// 刪除/替換未還原（完整性掃描不還原）。
    /// </summary>
    IntegrityNoRestoreByDesign = 3103,
    /// <summary>
    /// 隔離檔打包 L3.zip（FilePath 指向 L3.zip；EventValue = 隔離筆數）。
    /// </summary>
    IntegrityIsolateZip = 3200,

    // 4000-4099 登入/存取
    LoginSuccess = 4000,
    /// <summary>
    /// 密碼錯誤。
    /// </summary>
    LoginFailPassword = 4001,
    LoginFailOther = 4002,

    // 5000-5299 監控條件/設定變更
    /// <summary>
    /// 雜湊紀錄產生。
    /// </summary>
    HashGenerate = 5000,
    /// <summary>
    /// The 5100 to 5200 range is Setting (5): monitored paths, exclusions and modes.
    /// </summary>
    ProtectPathAdded = 5100,
    ProtectPathRemoved = 5101,
    ExcludeFolderAdded = 5102,
    ExcludeFolderRemoved = 5103,
    ExcludeFileAdded = 5104,
    ExcludeFileRemoved = 5105,
    ModeChanged = 5200,
    AlertSettingChanged = 5201,
    BackupIsolationSettingChanged = 5202,
    /// <summary>
    /// 郵件自動同步設定異動。
    /// </summary>
    SyncSettingChanged = 5203,
    /// <summary>
    /// 攻擊掃描設定異動（各掃描白名單服務勾選、週期、命中處置）。
    /// </summary>
    DbKeywordSettingChanged = 5204,

    // 6100-6199 資料庫攻擊掃描
    /// <summary>
    /// 資料庫內容疑似入侵痕跡。
    /// </summary>
    DbKeywordScanSuspect = 6101,

    // 6200-6299 網站執行記錄掃描
    WebAttackSuspect = 6201,
    /// <summary>
    /// 6202 is skipped to 6204; the code numbers are written explicitly, so the gap is harmless.
    /// </summary>
    WebTimeDelayInjection = 6202,
    /// <summary>
    /// 網站執行記錄日誌檔疑似遭竄改。
    /// </summary>
    WebLogTampered = 6204,

    /// <summary>
    /// 網站執行記錄分析落後。
    /// </summary>
    WebLogAnalysisLagging = 6290,
    /// <summary>
    /// 網站執行記錄分析已調節。
    /// </summary>
    WebLogAnalysisThrottled = 6291,

    // 7000-7099 Email 發送
    MailNotSent = 7000,

    // 9000-9199 錯誤/異常
    RealtimeError = 9000,
    /// <summary>
    /// The 9xxx range is category Error (9).
    /// </summary>
    IsolateFail = 9001,
    RestoreFail = 9002,
    BackupMissing = 9003,
    UnzipFail = 9004,
    DeleteFail = 9005,
    TempCleanupFail = 9006,
    /// <summary>
    /// L3.zip 建立失敗。
    /// </summary>
    IsolateZipFail = 9007,
    /// <summary>
    /// 隔離移入部分成功（檔存在但 Index 寫入失敗）。
    /// </summary>
    IsolateZipPartial = 9008,
    /// <summary>
    /// 隔離壓縮包雜湊不符或複本消失（與 BackupMissing 區分）。
    /// </summary>
    BackupTampered = 9009,
    HashBackupFail = 9100,
    /// <summary>
    /// 攻擊規則初始化失敗。
    /// </summary>
    DbKeywordInitFail = 9101,

    // 9900-9999 Debug
    DebugFolderEvent = 9900,
    DebugFileEvent = 9901
}

/// <summary>
/// 指示排除項目之類別（資料夾級、檔案級或全域）。
/// </summary>
public enum ExcludeItemType
{
    /// <summary>
    /// 排除整個資料夾。
    /// </summary>
    Folder = 0,

    /// <summary>
    /// 排除特定檔案。
    /// </summary>
    File = 1,

    /// <summary>
    /// 全域排除檔案/資料夾（如臨時檔、鎖定檔）。
    /// </summary>
    Global = 2
}

/// <summary>
/// 監控日誌類型枚舉。
/// </summary>
public enum SysLogType
{
    /// <summary>
    /// The names are Chinese identifiers, and the numbers are stored values, so existing data
    /// relies on 200 and 201.
    /// </summary>
    一般 = 0,
    完整性驗證失敗 = 1,
    即時監控有異動 = 2,
    IISLog監控有異動 = 3,
    完整性驗證成功 = 200,
    IISLog驗證成功 = 201,
}
