/*
 * Data shapes for database keyword findings. DbKeywordFinding is one stored finding row, with its
 * first and last sighting, latest hit count and Open or Resolved state. DbKeywordFindingChange
 * pairs a finding with its previous and current hit counts for one round.
 * DbKeywordFindingCompareResult groups those changes by kind of notice, together with the rows to
 * save and the next reminder time.
 */
namespace EvnoRio.DbKeyword;

/// <summary>資料庫關鍵字檢查的發現事項（DbKeywordFinding 表的一列；FindingKey 見 DbKeywordFindingTracker.MakeKey）。</summary>
public sealed class DbKeywordFinding
{
    public string FindingKey { get; set; } = "";
    public string TargetServer { get; set; } = "";
    public string TargetDatabase { get; set; } = "";
    public string TableName { get; set; } = "";
    public string ColumnName { get; set; } = "";
    public string RuleName { get; set; } = "";
    public string Category { get; set; } = "";
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }
    public int LastHitCount { get; set; }
    /// <summary>Open / Resolved。</summary>
    public string Status { get; set; } = DbKeywordFindingTracker.StatusOpen;
    public DateTime? ResolvedAt { get; set; }
    public DateTime? LastNotified { get; set; }
}

/// <summary>一項發現事項在本輪的變化（新發現時 PreviousHitCount＝0，已清除時 CurrentHitCount＝0）。</summary>
public sealed class DbKeywordFindingChange
{
    public DbKeywordFinding Finding { get; set; } = new();
    public int PreviousHitCount { get; set; }
    public int CurrentHitCount { get; set; }
}

/// <summary>DbKeywordFindingTracker.Compare 的結果：各類通知清單與要存回的事項。</summary>
public sealed class DbKeywordFindingCompareResult
{
    /// <summary>
    /// These lists are created with the object and have no setters, so callers add to them rather
    /// than replace them; they are never null.
    /// </summary>
    public List<DbKeywordFindingChange> NewItems { get; } = new();
    public List<DbKeywordFindingChange> IncreasedItems { get; } = new();
    public List<DbKeywordFindingChange> ResolvedItems { get; } = new();
    public List<DbKeywordFindingChange> ReminderItems { get; } = new();
    public List<DbKeywordFinding> ToSave { get; } = new();
    public int UnchangedCount { get; set; }
    public DateTime? NextReminder { get; set; }
}
