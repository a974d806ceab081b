namespace EvnoRio.DbKeyword;

/// <summary>
/// 攻擊規則比對結果。
/// </summary>
public enum AttackMatchResult
{
    /// <summary>
    /// 未命中。
    /// </summary>
    None = 0,
    /// <summary>
    /// 命中。
    /// </summary>
    Hit = 1,
    /// <summary>
    /// 比對逾時。
    /// </summary>
    TimedOut = 2,
}
