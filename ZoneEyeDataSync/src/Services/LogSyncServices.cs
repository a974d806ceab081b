using EvnoRio.Models;
using EvnoRio.Repositories;
using Microsoft.Extensions.Logging;
using ZoneEyeDataSync.Models;
using ZoneEyeDataSync.Services.Interfaces;

namespace ZoneEyeDataSync.Services;

/// <summary>WindowsLog 同步（本機資料由 ILocalDataService = WindowsLogSyncService 提供）。</summary>
public class DataSyncService(HttpClient httpClient, SyncConfigProvider syncConfig, ILocalDataService localData, ILogger<DataSyncService> logger)
    : CentralSyncBase(httpClient, syncConfig, logger), IDataSyncService
{
    /// <summary>
    /// SyncBatchesAsync takes the same argument order in every service below: label, endpoint name,
    /// batch reader, key selector, progress writer. The key must be the local rowid, because the
    /// RowIdLogDataService progress writer stores the largest key it is given.
    /// </summary>
    public Task<bool> SyncDataAsync() =>
        SyncBatchesAsync("WindowsLog", "windowslogs", localData.GetUnsyncedLogsAsync, r => r.RowId, localData.MarkAsSyncedAsync);
}

public class EventLogSyncService(HttpClient httpClient, SyncConfigProvider syncConfig, IEventLogDataService data, ILogger<EventLogSyncService> logger)
    : CentralSyncBase(httpClient, syncConfig, logger), IEventLogSyncService
{
    public Task<bool> SyncEventLogAsync() =>
        SyncBatchesAsync("EventLog", "eventlogs", data.GetUnsyncedEventLogsAsync, r => r.RowId, data.MarkAsSyncedAsync);
}

public class DiskLogSyncService(HttpClient httpClient, SyncConfigProvider syncConfig, IDiskLogDataService data, ILogger<DiskLogSyncService> logger)
    : CentralSyncBase(httpClient, syncConfig, logger), IDiskLogSyncService
{
    public Task<bool> SyncDiskLogAsync() =>
        SyncBatchesAsync("DisksLog", "disklogs", data.GetUnsyncedDiskLogsAsync, r => r.RowId, data.MarkAsSyncedAsync);
}

public class CompareLogSyncService(HttpClient httpClient, SyncConfigProvider syncConfig, ICompareLogDataService data, ILogger<CompareLogSyncService> logger)
    : CentralSyncBase(httpClient, syncConfig, logger), ICompareLogSyncService
{
    public Task<bool> SyncCompareLogAsync() =>
        SyncBatchesAsync("CompareLog", "comparelogs", data.GetUnsyncedCompareLogsAsync, r => r.RowId, data.MarkAsSyncedAsync);
}

public class SysLogSyncService(HttpClient httpClient, SyncConfigProvider syncConfig, ILogger<SysLogSyncService> logger)
    : CentralSyncBase(httpClient, syncConfig, logger), ISysLogSyncService
{
    /// <summary>
    /// The table name and column list go into the SQL text, and the column names must match
    /// SysLogSyncModel's properties because Dapper maps by name. The field is built with the
    /// service, so the global database settings must already be loaded.
    /// </summary>
    private readonly RowIdLogDataService<SysLogSyncModel> _data = new("SysLog", "Folder, FileCount, MatchFail, TimeCost, LogType, CreateDate");

    public Task<bool> SyncSysLogAsync() =>
        SyncBatchesAsync("SysLog", "syslogs", _data.GetUnsyncedAsync, r => r.RowId, _data.MarkAsSyncedAsync);
}

public class OsEventLogSyncService(HttpClient httpClient, SyncConfigProvider syncConfig, ILogger<OsEventLogSyncService> logger)
    : CentralSyncBase(httpClient, syncConfig, logger), IOsEventLogSyncService
{
    /// <summary>
    /// This reads the same WindowsEventLog table and columns that WindowsEventLogRepository writes,
    /// so renaming a column there breaks this mapping.
    /// </summary>
    private readonly RowIdLogDataService<OsEventLogSyncModel> _data = new("WindowsEventLog", "Source, EventNo, Content, CreateDate");

    public Task<bool> SyncOsEventLogAsync() =>
        SyncBatchesAsync("WindowsEventLog", "oseventlogs", _data.GetUnsyncedAsync, r => r.RowId, _data.MarkAsSyncedAsync);
}

/// <summary>ActionLog 以 SyncStatus 欄位記錄；仍在執行中（Result=Running）的列等完成後才送。</summary>
public class ActionLogSyncService(HttpClient httpClient, SyncConfigProvider syncConfig, ILogger<ActionLogSyncService> logger)
    : CentralSyncBase(httpClient, syncConfig, logger), IActionLogSyncService
{
    /// <summary>
    /// The filter begins with " AND ", so it is meant to extend an existing condition rather than
    /// stand alone.
    /// </summary>
    public Task<bool> SyncActionLogAsync() =>
        SyncFlaggedTableAsync<ActionLogEntry>("ActionLog", "ActionId", "actionlogs", r => r.ActionId, " AND Result <> 'Running'");
}

/// <summary>DB 關鍵字巡檢：先送巡檢紀錄（DbKeywordCheckRun），再送命中紀錄（DbKeywordLog）。</summary>
public class DbKeywordLogSyncService(HttpClient httpClient, SyncConfigProvider syncConfig, ILogger<DbKeywordLogSyncService> logger)
    : CentralSyncBase(httpClient, syncConfig, logger), IDbKeywordLogSyncService
{
    /// <summary>
    /// The &amp;&amp; short-circuits, so when the runs fail the hits are not sent in this pass. A
    /// hit is never sent ahead of its run.
    /// </summary>
    public async Task<bool> SyncDbKeywordAsync() =>
        await SyncFlaggedTableAsync<DbKeywordCheckRun>("DbKeywordCheckRun", "RunId", "dbkeywordruns", r => r.RunId)
        && await SyncFlaggedTableAsync<DbKeywordLogEntry>("DbKeywordLog", "RowId", "dbkeywordlogs", r => r.RowId);
}
