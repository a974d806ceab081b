/*
 * Plain data holders for the disk-space and database-keyword sections of the weekly report.
 * WeeklyReportHtml encodes their text fields for display and places the *Json strings unchanged
 * into the chart script. Every string defaults to empty or "[]", so an unfilled model still
 * renders empty tables and charts.
 */
namespace EvnoRio.Reports.ViewModels;

public class DiskSpaceViewModel
{
    /// <summary>每顆磁碟最新一筆</summary>
    public List<DiskLatestSummary> LatestPerDisk { get; set; } = [];

    public List<string> TrendLabels { get; set; } = [];
    public string TrendLabelsJson { get; set; } = "[]";
    /// <summary>
    /// Each entry's data array is plotted by position against the labels in TrendLabelsJson.
    /// </summary>
    public string TrendDatasetsJson { get; set; } = "[]";   // [{label, data[]}, ...]

    public List<DiskDetailRow> Rows { get; set; } = [];
}

public class DiskLatestSummary
{
    public string Subject { get; set; } = "";
    /// <summary>
    /// The page appends the MB unit after this value, so it holds only the number text.
    /// </summary>
    public string AvailableSpaceText { get; set; } = "";
    public DateTime CreateDate { get; set; }

    /// <summary>判斷是否低於預設水位線，供 View 標示色塊</summary>
    public bool IsBelowFireLine { get; set; }
}

public class DiskDetailRow
{
    public int Seq { get; set; }
    public string Subject { get; set; } = "";
    public string AvailableSpaceText { get; set; } = "";
    public string CreateDateText { get; set; } = "";
}

/// <summary>資料庫關鍵字檢查區段資料（竄改 / 個資命中）</summary>
public class DbKeywordCheckViewModel
{
    /// <summary>是否啟用資料庫檢查並有紀錄；false 時 View 顯示「未啟用」</summary>
    public bool HasData { get; set; }

    /// <summary>
    /// These counts are shown with N0 formatting, which adds group separators.
    /// </summary>
    public int RunCount { get; set; }
    public int TotalTablesScanned { get; set; }
    public int TamperHitCount { get; set; }
    public int PiiHitCount { get; set; }

    /// <summary>最後一次檢查時間（顯示用字串）</summary>
    public string LastRunText { get; set; } = "無資料";

    /// <summary>每日命中趨勢（竄改 / 個資堆疊長條）</summary>
    public List<string> DailyLabels { get; set; } = [];
    public string DailyLabelsJson { get; set; } = "[]";
    /// <summary>
    /// DailyTamperJson and DailyPiiJson are stacked per label in DailyLabelsJson, matched index by
    /// index.
    /// </summary>
    public string DailyTamperJson { get; set; } = "[]";
    public string DailyPiiJson { get; set; } = "[]";

    /// <summary>命中明細</summary>
    public List<DbKeywordHitRow> Rows { get; set; } = [];
}

public class DbKeywordHitRow
{
    public int Seq { get; set; }
    public string TimeText { get; set; } = "";
    public string TableName { get; set; } = "";
    public string ColumnName { get; set; } = "";
    public string RuleName { get; set; } = "";
    public string CategoryText { get; set; } = "";
    public string BadgeClass { get; set; } = "";   // b-tamper / b-pii（CSS）
    public int HitCount { get; set; }
    /// <summary>已遮罩的樣本值（無樣本時為空字串）</summary>
    public string Sample { get; set; } = "";
}
