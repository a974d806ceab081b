/*
 * Builds the effective web rule list from the built-in rules plus the web-domain rules of a rule
 * pack, keeping retired entries apart; the catalog does not change after construction. Lookups by
 * id trim the id and ignore case, and the added, updated and retired counts feed the admin display
 * text. StateKey joins state and version, for example "None|" for built-in only with the default
 * status, so callers can tell when the rule set changed.
 */
using MELNERIO.Security.RulePack;
using EvnoRio.DbKeyword;

namespace EvnoRio.WebLog;

/// <summary>
/// 網站巡檢的有效規則清單：內建規則 + 規則更新檔的網站類規則。
/// </summary>
public sealed class WebRuleCatalog
{
    /// <summary>清單結果（內建 + 有效規則更新檔；已下架者不在其中）</summary>
    public IReadOnlyList<AttackRule> Rules { get; }
    /// <summary>規則更新檔已下架的條目</summary>
    public IReadOnlyList<AttackRule> Retired { get; }
    /// <summary>匯入狀態（None＝只有內建）</summary>
    public RulePackStatus Status { get; }
    /// <summary>目前生效的規則更新檔版本；未啟用則為 null</summary>
    public string? PackVersion { get; }

    /// <summary>
    /// Private, so instances come only from Build or BuiltinOnly.
    /// </summary>
    private WebRuleCatalog(IReadOnlyList<AttackRule> rules, IReadOnlyList<AttackRule> retired, RulePackStatus status, string? packVersion)
    { Rules = rules; Retired = retired; Status = status; PackVersion = packVersion; }

    /// <summary>以呼叫端給的規則更新檔內容加上內建規則建立清單；沒有規則更新檔時只有內建</summary>
    public static WebRuleCatalog Build(IEnumerable<RulePackRule>? packRules, string? packVersion, RulePackStatus? status = null)
    {
        // Only null means no pack; an empty sequence still merges and reports the Active state.
        if (packRules is null) return BuiltinOnly(status);
        // This list is handed to MergeWeb and stored as Retired.
        var retired = new List<AttackRule>();
        // The null-conditional check lets a null element reach IsWebDomain with a null domain
        // instead of throwing, and a null version is passed as an empty string.
        var merged = AttackRuleSet.MergeWeb(BuiltinWebRules.All,
            packRules.Where(r => RulePackValidator.IsWebDomain(r?.Domain)), packVersion ?? "", retired);
        // Without a caller status, a pack build is reported as Active with the given version.
        return new WebRuleCatalog(merged, retired, status ?? new RulePackStatus
        {
            State = RulePackState.Active,
            Version = packVersion,
        }, packVersion);
    }

    /// <summary>不合併規則更新檔，只有內建規則</summary>
    public static WebRuleCatalog BuiltinOnly(RulePackStatus? status = null) =>
        new(BuiltinWebRules.All, Array.Empty<AttackRule>(), status ?? new RulePackStatus
        {
            State = RulePackState.None,
            Message = "未匯入規則更新檔",
        }, null);

    /// <summary>依 id 找有效規則</summary>
    public AttackRule? FindById(string? id) =>
        Rules.FirstOrDefault(r => string.Equals(r.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>找已下架的條目</summary>
    public AttackRule? FindRetired(string? id) =>
        Retired.FirstOrDefault(r => string.Equals(r.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>全新設定的預設啟用集</summary>
    public IReadOnlyList<AttackRule> DefaultEnabled() =>
        Rules.Where(r => r.DefaultEnabled).ToList();

    /// <summary>把使用者選擇解析為生效清單</summary>
    public IReadOnlyList<AttackRule> ResolveEnabled(IReadOnlyDictionary<string, bool>? overrides) =>
        BuiltinAttackRules.ResolveEnabled(Rules, true, overrides);

    /// <summary>比內建多出來的條數</summary>
    public int AddedCount => Rules.Count(r => r.Source == "RulePack");
    /// <summary>以規則更新檔覆蓋了內建的幾條</summary>
    public int UpdatedCount => Rules.Count(r => r.Source == "Builtin" && !string.IsNullOrEmpty(r.SourceVersion));

    /// <summary>給管理工具顯示的版本文字</summary>
    public string VersionText => PackVersion is null ? "內建 v2.3.0" : "內建 v2.3.0＋規則更新檔 " + PackVersion;
    /// <summary>給管理工具顯示的變更摘要</summary>
    public string ChangeText => PackVersion is null ? "" : $"新增 {AddedCount}、修改 {UpdatedCount}、下架 {Retired.Count} 條";

    /// <summary>判斷規則清單有沒有變的鍵</summary>
    public string StateKey => $"{Status.State}|{PackVersion ?? Status.Version}";
}
