namespace EvnoRio;

/// <summary>
/// 產品資訊常數。
/// </summary>
public static class ProductInfo
{
    /// <summary>
    /// 產品主版本號。
    /// </summary>
    public const int MajorVersion = 2;
}
