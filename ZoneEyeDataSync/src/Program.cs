using ZoneEyeDataSync;
using ZoneEyeDataSync.Services;
using ZoneEyeDataSync.Services.Interfaces;

public class Program
{
    static async Task Main(string[] args)
    {
        var builder = Host.CreateDefaultBuilder(args)
            .ConfigureServices(services =>
            {
                AddSyncServices(services);
                services.AddHostedService<DataSyncWorker>();
            })
            .ConfigureLogging(logging => logging.AddFilter("System.Net.Http.HttpClient", LogLevel.Warning))
            .UseWindowsService(); // 支援 Windows Service

        await builder.Build().RunAsync();
    }

    /// <summary>同步協調器與各上傳服務；每個上傳服務有自己的 HttpClient（各自帶 X-API-Key 標頭）。</summary>
    public static void AddSyncServices(IServiceCollection services)
    {
        services.AddScoped<SyncConfigProvider>();
        services.AddScoped<ILocalDataService, WindowsLogSyncService>();
        services.AddScoped<IEventLogDataService, EventLogDataService>();
        services.AddScoped<IDiskLogDataService, DiskLogDataService>();
        services.AddScoped<ICompareLogDataService, CompareLogDataService>();
        services.AddHttpClient<IDataSyncService, DataSyncService>();
        services.AddHttpClient<IEventLogSyncService, EventLogSyncService>();
        services.AddHttpClient<IDiskLogSyncService, DiskLogSyncService>();
        services.AddHttpClient<ICompareLogSyncService, CompareLogSyncService>();
        services.AddHttpClient<IDbKeywordLogSyncService, DbKeywordLogSyncService>();
        services.AddHttpClient<IActionLogSyncService, ActionLogSyncService>();
        services.AddHttpClient<ISysLogSyncService, SysLogSyncService>();
        services.AddHttpClient<IOsEventLogSyncService, OsEventLogSyncService>();
        services.AddHttpClient<IWebLogSyncService, WebLogSyncService>();
        services.AddHttpClient<IHostSettingsReportService, HostSettingsReportService>();
        services.AddHttpClient<IHostSettingsPullService, HostSettingsPullService>();
        services.AddScoped<MultiTableSyncCoordinator>();
    }
}
