/*
 * Persisted read and hash progress for one log source, with one entry per file name. Each file
 * records how far it was read and hashed, a hash per segment, and, once archived, a final hash and
 * length; a file counts as archived exactly when FinalHash is set.
 */
namespace EvnoRio.WebLog;

/// <summary>每個日誌檔的讀取與指紋狀態。</summary>
public sealed class WebLogFileState
{
    public string Name { get; set; } = "";                      // 檔名（例 u_exYYMMDD.log）
    public DateTime CreationUtc { get; set; }                   // 檔案的建立時間
    public DateTime LastWriteUtc { get; set; }
    public long LastLength { get; set; }                        // 上次看到的檔案長度
    public long Offset { get; set; }                            // 讀取進度
    public long HashedTo { get; set; }                          // 已計算指紋到哪裡
    public List<WebLogSegment> Segments { get; set; } = [];     // 各區段指紋
    public string? FinalHash { get; set; }                       // 【封存】檔案確定時的整體指紋
    public long FinalLength { get; set; }
    public DateTime? ArchivedUtc { get; set; }
    public DateTime? LastVerifiedUtc { get; set; }               // 【封存】最後進行複驗的時間
    public string Fields { get; set; } = "";                    // #Fields: 列

    public bool IsArchived => FinalHash != null;
}

/// <summary>
/// 檔案中一段範圍的指紋。
/// </summary>
public sealed class WebLogSegment
{
    public long Start { get; set; }
    public long End { get; set; }
    public string Hash { get; set; } = "";
}

/// <summary>
/// 一個日誌來源（站台）的讀取與指紋狀態。
/// </summary>
public sealed class WebLogSourceState
{
    public DateTime? LastRunUtc { get; set; }
    public DateTime? FirstSeenUtc { get; set; }
    public string? StaleReportedFor { get; set; }
    /// <summary>
    /// File names differing only in letter case share one entry.
    /// </summary>
    public Dictionary<string, WebLogFileState> Files { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
