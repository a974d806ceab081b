/*
 * Data types for web log monitoring. They cover a vulnerability-scan window, the record of one
 * processing round, per-round attack entries and their rolled-up findings, tamper alerts, a
 * detected integrity issue, and the options a round runs with. WebLogRoundRecord gathers one
 * round's run record, access entries, finding deltas and alerts, plus the optional source state,
 * so they can be saved together. WebLogIntegrityIssue classifies its Kind as alert or information
 * and reuses WebLogAlertMail for its text. SegmentSize defaults to 1L << 20, which is 1,048,576
 * bytes, and MaxLineBytes to 65,536 bytes.
 */
namespace EvnoRio.WebLog;

/// <summary>弱點掃描期間（WebLogScanWindow 表）：期間內來自 Ips（空＝全部）的跡象照記但不寄信。</summary>
public sealed class WebLogScanWindow
{
    public long Id { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public string Ips { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>每輪執行紀錄（WebLogCheckRun 表）。Requests／NotFound／ServerErrors 為 null＝未偵測攻擊跡象、沒有計數。</summary>
public sealed class WebLogCheckRun
{
    public long RunId { get; set; }
    public string SiteKey { get; set; } = "";
    public string SiteName { get; set; } = "";
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public long Lines { get; set; }
    public long BytesRead { get; set; }
    public long BytesHashed { get; set; }
    public long CpuMs { get; set; }
    public long LagSeconds { get; set; }
    public long? Requests { get; set; }
    public long? NotFound { get; set; }
    public long? ServerErrors { get; set; }
    public int Findings { get; set; }
    public int IntegrityAlerts { get; set; }
    public string StopReason { get; set; } = "";
    /// <summary>OK/Skipped/Warning/Alert/Error/SiteMissing。</summary>
    public string Status { get; set; } = "OK";
    public string Message { get; set; } = "";
    public int SyncStatus { get; set; }
}

/// <summary>一輪新增或增加的攻擊跡象（WebAccessLog 表；Count 為本輪增量）。</summary>
public sealed class WebAccessLogEntry
{
    public long Id { get; set; }
    public long RunId { get; set; }
    public string SiteKey { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string ClientIp { get; set; } = "";
    public string Signal { get; set; } = "";
    public string RuleName { get; set; } = "";
    public string Severity { get; set; } = "";
    public long Count { get; set; }
    public DateTime FirstTime { get; set; }
    public DateTime LastTime { get; set; }
    public string Sample { get; set; } = "";
    /// <summary>
    /// Marks entries that fell inside a WebLogScanWindow, which that type's summary describes as
    /// recorded without mail.
    /// </summary>
    public bool InScanWindow { get; set; }
    public DateTime CreateDate { get; set; }
    public int SyncStatus { get; set; }
}

/// <summary>攻擊跡象（WebAccessFinding 表，WebFinding 的保存形式）：同站台＋IP＋訊號＋規則一列。</summary>
public sealed class WebAccessFinding
{
    public string FindingKey { get; set; } = "";
    public string SiteKey { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string ClientIp { get; set; } = "";
    public string Signal { get; set; } = "";
    public string RuleId { get; set; } = "";
    public string RuleName { get; set; } = "";
    public string Severity { get; set; } = "";
    public long Count { get; set; }
    public DateTime FirstTime { get; set; }
    public DateTime LastTime { get; set; }
    public string Samples { get; set; } = "";
    public bool InScanWindow { get; set; }
    /// <summary>Open / Resolved。</summary>
    public string Status { get; set; } = "Open";
    public DateTime? ResolvedAt { get; set; }
    public DateTime? LastNotifiedAt { get; set; }
    public long NotifiedCount { get; set; }
}

/// <summary>紀錄檔竄改告警（WebLogIntegrityAlert 表）。Kind 為 WebLogIssueKind 名稱；Status：Unconfirmed / Confirmed。</summary>
public sealed class WebLogIntegrityAlert
{
    public long Id { get; set; }
    public string SiteKey { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Detail { get; set; } = "";
    public DateTime DetectedAt { get; set; }
    /// <summary>
    /// New alerts start as Unconfirmed; ConfirmedBy and ConfirmedAt default to null.
    /// </summary>
    public string Status { get; set; } = "Unconfirmed";
    public string? ConfirmedBy { get; set; }
    public DateTime? ConfirmedAt { get; set; }
    public DateTime? NotifiedAt { get; set; }
}

/// <summary>一輪要一次寫入的全部內容（IWebLogStore.SaveRound）。SourceState 為 null 時不動讀取進度。</summary>
public sealed class WebLogRoundRecord
{
    public string SiteKey { get; set; } = "";
    public WebLogSourceState? SourceState { get; set; }
    public WebLogCheckRun Run { get; set; } = new();
    /// <summary>
    /// These get-only lists are created with the record, so they are never null; callers fill them
    /// before the save.
    /// </summary>
    public List<WebAccessLogEntry> AccessLogs { get; } = new();
    public List<WebAccessFinding> FindingDeltas { get; } = new();
    public List<WebLogIntegrityAlert> IntegrityAlerts { get; } = new();
}

/// <summary>紀錄檔完整性問題；截短、修改、重建、刪除為告警（IsAlert），其餘為資訊。</summary>
public sealed class WebLogIntegrityIssue
{
    public string SourceKey { get; set; } = "";
    public string SourceName { get; set; } = "";
    public string FileName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public WebLogIssueKind Kind { get; set; }
    public string Detail { get; set; } = "";

    /// <summary>
    /// CleanedUp, Stale and any other kind count as information, not alerts.
    /// </summary>
    public bool IsAlert => Kind is WebLogIssueKind.Truncated or WebLogIssueKind.Modified
        or WebLogIssueKind.Replaced or WebLogIssueKind.Deleted;

    /// <summary>
    /// Goes through the enum name, so each kind shows the same text as in alert mail. Defined kinds
    /// without their own text read as a read error.
    /// </summary>
    public string KindText => WebLogAlertMail.KindText(Kind.ToString());
}

/// <summary>WebLogProcessor 一輪的處理選項。</summary>
public sealed class WebLogOptions
{
    /// <summary>IIS 紀錄保留天數：超過且是最舊的檔被刪除算「已清理」；0＝所有刪除都告警。</summary>
    public int RetentionDays { get; set; } = 30;
    public bool IntegrityEnabled { get; set; } = true;
    /// <summary>最新的紀錄檔超過這段時間沒寫入就提醒一次。</summary>
    public TimeSpan StaleAfter { get; set; } = TimeSpan.FromHours(24);
    /// <summary>不是最新、且這段時間沒再寫入的檔算整檔指紋後封存。</summary>
    public TimeSpan ArchiveAfter { get; set; } = TimeSpan.FromHours(2);
    /// <summary>已封存或多段指紋的檔，每隔這段時間從檔頭複驗。</summary>
    public TimeSpan VerifyArchivedEvery { get; set; } = TimeSpan.FromHours(24);
    /// <summary>分段指紋的每段大小。</summary>
    public long SegmentSize { get; set; } = 1L << 20;
    /// <summary>單行上限；超過就丟掉這行（檔案疑似不是行格式）。</summary>
    public int MaxLineBytes { get; set; } = 64 * 1024;
}
