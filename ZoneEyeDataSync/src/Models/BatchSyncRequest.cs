namespace ZoneEyeDataSync.Models;

/// <summary>
/// 批次上傳的請求內容：主機身分與一批本機資料列（POST 至 /api/DataReceive/{endpoint}）。
/// </summary>
public class BatchSyncRequest<T>
{
    public string ApiKey { get; set; } = string.Empty;
    public string HostName { get; set; } = string.Empty;
    public string ProductSN { get; set; } = string.Empty;
    public List<T> Data { get; set; } = new();
}

public class BatchWebLogRunSyncRequest : BatchSyncRequest<WebLogRunSyncModel> { }

public class BatchWebAccessLogSyncRequest : BatchSyncRequest<WebAccessLogSyncModel> { }
