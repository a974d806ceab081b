/*
 * Gathers this host's settings from several local repositories and packs them into one
 * HostSettingsReportRequest. The settings are the basic info, the per-service enabled switches,
 * the data sync switch, the product serial, and the DB keyword checker setting with its centrally
 * sourced rules. The request is posted as JSON to the central server under the current machine
 * name. The constructor may add an API key as a default header on the injected HttpClient, so
 * every later request through that client carries it. ReportAsync logs every failure instead of
 * throwing: it returns true when skipped or on a success status, and false otherwise.
 */
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json;
using ZoneEyeDataSync.Services.Interfaces;
using EvnoRio;
using ZoneEyeDataSync.Models;

namespace ZoneEyeDataSync.Services
{
    /// <summary>
    /// Host settings report service that reports local DB settings to central server
    /// </summary>
    public class HostSettingsReportService : IHostSettingsReportService
    {
        /// <summary>
        /// Shared client for the report POST; its default headers are changed once in the
        /// constructor and then apply to every call made through it.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly SyncConfigProvider _syncConfig;
        private readonly ILogger<HostSettingsReportService> _logger;

        public HostSettingsReportService(
            HttpClient httpClient,
            SyncConfigProvider syncConfig,
            ILogger<HostSettingsReportService> logger)
        {
            _httpClient = httpClient;
            _syncConfig = syncConfig;
            _logger = logger;
            
            // Add API Key header if configured
            var apiKey = _syncConfig.ApiKey;
            // With a null or empty key no header is added and requests go out without one.
            if (!string.IsNullOrEmpty(apiKey))
            {
                // DefaultRequestHeaders.Add appends a value rather than replacing one, so this
                // header stays on the client for its whole lifetime.
                _httpClient.DefaultRequestHeaders.Add("X-API-Key", apiKey);
            }
        }

        /// <summary>
        /// Reports local host settings to the central server
        /// </summary>
        public async Task<bool> ReportAsync()
        {
            // An unconfigured sync setup counts as a successful no-op (true), so a caller does not
            // treat it as a failed report.
            if (!_syncConfig.IsConfigured)
            {
                _logger.LogDebug("尚未設定中央 API 網址或金鑰，略過本輪主機設定回報");
                return true;
            }

            try
            {
                var basicInfoRepo = new EvnoRio.Repositories.BasicInfoRepository();
                var currentInfo = basicInfoRepo.GetBasicInfo();

                // Without basic info nothing is sent; false tells the caller this round did not
                // report.
                if (currentInfo == null)
                {
                    _logger.LogWarning("讀取本地主機基本資訊失敗，略過本輪回報");
                    return false;
                }

                // EventIDs is flattened to one comma-separated string, e.g. items 1, 2 and 3
                // become "1,2,3"; a null list becomes "".
                var eventIds = currentInfo.EventIDs != null ? string.Join(",", currentInfo.EventIDs) : "";

                var runServicesRepo = new EvnoRio.Repositories.RunServicesRepository();
                // Each switch is looked up by a literal service name, so these strings must match
                // the names stored by the run-services repository.
                var windowsCheckerEnabled = runServicesRepo.GetEnabled("WindowsChecker");
                var diskSpaceCheckerEnabled = runServicesRepo.GetEnabled("DiskSpaceChecker");
                var windowsEventsCheckerEnabled = runServicesRepo.GetEnabled("WindowsEventsChecker");
                var iISLogCheckerEnabled = runServicesRepo.GetEnabled("IISLogChecker");

                var syncSettingRepo = new EvnoRio.Repositories.SyncSettingRepository();
                var dataSyncEnabled = syncSettingRepo.IsSyncEnabled();

                var productSN = Utility.GetProductSN();

                // Read DbKeyword config and rules
                var dbKeywordRepo = new EvnoRio.Repositories.DbKeywordCheckConfigRepository();
                // Runs before the three reads below, which all go through the same repository.
                dbKeywordRepo.EnsureTablesExists();
                var dbKeywordCheckerEnabled = dbKeywordRepo.IsCheckerEnabled();
                var dbKeywordSetting = dbKeywordRepo.GetSetting();
                // Only rules whose Source is "Central" (any letter case) are reported; rules from
                // any other source are left out. Each kept rule is copied into the smaller
                // DbKeywordRuleSyncItem shape.
                var dbKeywordRules = dbKeywordRepo.GetRules(false)
                    .Where(r => string.Equals(r.Source, "Central", StringComparison.OrdinalIgnoreCase))
                    .Select(r => new DbKeywordRuleSyncItem
                    {
                        RuleName = r.RuleName,
                        RuleType = r.RuleType,
                        Category = r.Category,
                        Pattern = r.Pattern,
                        SqlPrefilter = r.SqlPrefilter,
                        IsEnabled = r.IsEnabled
                    })
                    .ToList();

                // An empty rule list is sent as "" rather than as the JSON text "[]".
                string dbKeywordRulesJson = dbKeywordRules.Count > 0
                    ? JsonSerializer.Serialize(dbKeywordRules)
                    : "";

                // Null strings become empty strings and a null SettingsUpdatedAt becomes
                // DateTime.MinValue, so the request never carries nulls for these fields.
                var request = new HostSettingsReportRequest
                {
                    ProductSN = productSN ?? string.Empty,
                    ReceiveMail = currentInfo.ReceiveMail ?? string.Empty,
                    PeriodTime = currentInfo.PeriodTime,
                    DiskCheckPeriodTime = currentInfo.DiskCheckPeriodTime,
                    WinCheckPeriodTime = currentInfo.WinCheckPeriodTime,
                    EventsCheckPeriodTime = currentInfo.EventsCheckPeriodTime,
                    IISLogCheckPeriodTime = currentInfo.IISLogCheckPeriodTime,
                    NetAdapter = currentInfo.NetAdapter ?? string.Empty,
                    EventIDs = eventIds,
                    CpuThreshold = currentInfo.CpuThreshold,
                    MemoryThreshold = currentInfo.MemoryThreshold,
                    SettingsUpdatedAt = currentInfo.SettingsUpdatedAt ?? DateTime.MinValue,
                    WindowsCheckerEnabled = windowsCheckerEnabled,
                    DiskSpaceCheckerEnabled = diskSpaceCheckerEnabled,
                    WindowsEventsCheckerEnabled = windowsEventsCheckerEnabled,
                    IISLogCheckerEnabled = iISLogCheckerEnabled,
                    DataSyncEnabled = dataSyncEnabled,
                    DbKeywordCheckerEnabled = dbKeywordCheckerEnabled,
                    DbKeywordCheckPeriodMinutes = dbKeywordSetting.CheckPeriodMinutes,
                    DbKeywordScanWindowStart = dbKeywordSetting.ScanWindowStart ?? "",
                    DbKeywordScanWindowEnd = dbKeywordSetting.ScanWindowEnd ?? "",
                    DbKeywordRulesJson = dbKeywordRulesJson,
                };

                // The machine name is escaped into a single path segment, e.g. "WEB 01" gives
                // ".../api/HostSettings/WEB%2001/report".
                var response = await _httpClient.PostAsJsonAsync(
                    $"{_syncConfig.BaseUrl}/api/HostSettings/{Uri.EscapeDataString(Environment.MachineName)}/report",
                    request);

                // Only the status code decides the result; the response body is not read.
                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("已成功回報本地主機設定至中央");
                    return true;
                }
                else
                {
                    _logger.LogWarning($"回報主機設定至中央失敗，狀態碼: {response.StatusCode}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the repositories, serialization or the HTTP call ends here as
                // false.
                _logger.LogError(ex, "回報主機設定時發生錯誤");
                return false;
            }
        }
    }
}
