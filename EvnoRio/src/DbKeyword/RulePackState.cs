namespace EvnoRio.DbKeyword;

/// <summary>
/// 規則更新檔的載入狀態。
/// </summary>
public enum RulePackState
{
    /// <summary>
    /// 未匯入。
    /// </summary>
    None = 0,
    /// <summary>
    /// 使用中。
    /// </summary>
    Active = 1,
    /// <summary>
    /// 授權非訂閱，暫停使用。
    /// </summary>
    NotSubscribed = 2,
    /// <summary>
    /// 檔案無效或讀取失敗。
    /// </summary>
    Invalid = 3,
}
