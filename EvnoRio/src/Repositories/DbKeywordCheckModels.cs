/*
 * Plain data classes for the database keyword check: target database settings, custom detection
 * rules, the global scan settings and on/off switches for the built-in attack rules. They carry
 * only property defaults and contain no logic.
 */
using System;

namespace EvnoRio.Repositories;

/// <summary>
/// 数据库关键字核查的目标数据库配置。
/// </summary>
public class DbKeywordCheckTarget
{
    public int TargetId { get; set; }
    /// <summary>
    /// Defaults to "MSSQL" when not set.
    /// </summary>
    public string DbType { get; set; } = "MSSQL";
    public string TargetServer { get; set; } = string.Empty;
    public string TargetDatabase { get; set; } = string.Empty;
    public string TargetUser { get; set; } = string.Empty;
    public string TargetPassword { get; set; } = string.Empty;
    /// <summary>
    /// Stored as one string, empty by default.
    /// </summary>
    public string ExcludeTables { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
}

/// <summary>
/// 自定义检测规则。
/// </summary>
public class DbKeywordCheckRule
{
    public int RuleId { get; set; }
    public string RuleName { get; set; } = string.Empty;
    /// <summary>
    /// A new rule starts as a "Keyword" rule in the "Tamper" category, taken from the local "Local"
    /// source.
    /// </summary>
    public string RuleType { get; set; } = "Keyword";
    public string Category { get; set; } = "Tamper";
    public string Pattern { get; set; } = string.Empty;
    public string SqlPrefilter { get; set; } = string.Empty;
    public string Source { get; set; } = "Local";
    public bool IsEnabled { get; set; } = true;
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>数据库关键字核查的设置。</summary>
public class DbKeywordCheckSetting
{
    /// <summary>
    /// Defaults to 1.
    /// </summary>
    public int Id { get; set; } = 1;
    /// <summary>
    /// 1440 minutes equals 24 hours.
    /// </summary>
    public int CheckPeriodMinutes { get; set; } = 1440;
    public string ScanWindowStart { get; set; } = string.Empty;
    public string ScanWindowEnd { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 5,000,000 rows.
    /// </summary>
    public long MaxRowsPerTable { get; set; } = 5000000;
    /// <summary>
    /// Defaults to "Sample".
    /// </summary>
    public string BigTableMode { get; set; } = "Sample";
    public int TableDelaySeconds { get; set; } = 3;
    public int ReminderDays { get; set; } = 7;
    public bool NotifyResolved { get; set; } = true;
    public bool BuiltinAttackEnabled { get; set; } = true;
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>内置攻击特征的启用开关。</summary>
public class AttackRuleSettingRow
{
    /// <summary>
    /// A string here, unlike the int RuleId of DbKeywordCheckRule.
    /// </summary>
    public string RuleId { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
}
