/*
 * Holds the data shapes for rule update packs: a snapshot of the installed pack, and a pre-import
 * inspection that tallies added, updated and retired rules overall and for the web domain. It also
 * defines an exception whose message is shown to the user directly when import conditions are not
 * met.
 */
using MELNERIO.Security.RulePack;

namespace EvnoRio.DbKeyword;

/// <summary>規則更新檔狀態。</summary>
public sealed class RulePackStatus
{
    public RulePackState State { get; init; }
    public string? PackId { get; init; }
    public string? Version { get; init; }
    public string? IssuedAt { get; init; }
    public int RuleCount { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>規則更新檔匯入前的檢查結果。</summary>
public sealed class RulePackInspection
{
    public RulePack Pack { get; init; } = null!;
    public string? InstalledVersion { get; init; }
    public int AddCount { get; init; }
    public int UpdateCount { get; init; }
    public int RetireCount { get; init; }
    public int WebAddCount { get; init; }
    public int WebUpdateCount { get; init; }
    public int WebRetireCount { get; init; }
    /// <summary>
    /// The web total is computed from the three web counts and is not stored.
    /// </summary>
    public int WebCount => WebAddCount + WebUpdateCount + WebRetireCount;
    public int OtherDomainCount { get; init; }
    internal byte[] FileBytes { get; init; } = Array.Empty<byte>();
}

/// <summary>規則更新檔匯入條件不符時丟此例外（訊息直接可顯示）。</summary>
public sealed class RulePackImportException(string message) : Exception(message);
