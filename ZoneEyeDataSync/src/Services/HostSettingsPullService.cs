using EvnoRio;
using EvnoRio.Repositories;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json;
using ZoneEyeDataSync.Models;
using ZoneEyeDataSync.Services.Interfaces;

namespace ZoneEyeDataSync.Services;

/// <summary>
/// 從中控台拉取本機設定（GET /api/HostSettings/{machine}）；比本機 SettingsUpdatedAt 新才套用，
/// 套用後把 SettingsUpdatedAt 設為中控台的 UpdatedAt，下一輪回報即帶回這個版本。
/// </summary>
public class HostSettingsPullService(HttpClient httpClient, SyncConfigProvider syncConfig, ILogger<HostSettingsPullService> logger)
    : CentralSyncBase(httpClient, syncConfig, logger), IHostSettingsPullService
{
    public async Task<bool> PullAndApplyAsync()
    {
        if (!_syncConfig.IsConfigured) return true;
        try
        {
            var response = await _httpClient.GetAsync(
                $"{_syncConfig.BaseUrl}/api/HostSettings/{Uri.EscapeDataString(Environment.MachineName)}");
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                _logger.LogInformation("中控台尚無本機的設定，略過本輪套用");
                return true;
            }
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning($"向中央拉取主機設定失敗，狀態碼: {response.StatusCode}");
                return false;
            }

            var result = await response.Content.ReadFromJsonAsync<HostSettingsPullResponse>();
            if (result?.Success != true || result.Data == null)
            {
                _logger.LogWarning("中控台未回傳主機設定");
                return false;
            }

            var s = result.Data;
            var basicInfoRepo = new BasicInfoRepository();
            var localUpdatedAt = basicInfoRepo.GetBasicInfo().SettingsUpdatedAt;
            if (localUpdatedAt.HasValue && s.UpdatedAt <= localUpdatedAt.Value)
            {
                _logger.LogDebug("本機設定已是最新，不需套用");
                return true;
            }

            basicInfoRepo.UpdatePulledSettings(new BasicInfo
            {
                ReceiveMail = s.ReceiveMail,
                PeriodTime = s.PeriodTime,
                DiskCheckPeriodTime = s.DiskCheckPeriodTime,
                WinCheckPeriodTime = s.WinCheckPeriodTime,
                EventsCheckPeriodTime = s.EventsCheckPeriodTime,
                IISLogCheckPeriodTime = s.IISLogCheckPeriodTime,
                NetAdapter = s.NetAdapter,
                EventIDs = (s.EventIDs ?? "").Split(',').Where(id => int.TryParse(id, out _)).Select(int.Parse).ToArray(),
                CpuThreshold = s.CpuThreshold,
                MemoryThreshold = s.MemoryThreshold
            });

            var runServicesRepo = new RunServicesRepository();
            runServicesRepo.SetEnabled("WindowsChecker", s.WindowsCheckerEnabled);
            runServicesRepo.SetEnabled("DiskSpaceChecker", s.DiskSpaceCheckerEnabled);
            runServicesRepo.SetEnabled("WindowsEventsChecker", s.WindowsEventsCheckerEnabled);
            runServicesRepo.SetEnabled("IISLogChecker", s.IISLogCheckerEnabled);
            new SyncSettingRepository().SetSyncEnabled(s.DataSyncEnabled);

            var dbKeywordRepo = new DbKeywordCheckConfigRepository();
            dbKeywordRepo.EnsureTablesExists();
            dbKeywordRepo.SetCheckerEnabled(s.DbKeywordCheckerEnabled);
            dbKeywordRepo.ApplyCentralPolicy(s.DbKeywordCheckPeriodMinutes, s.DbKeywordScanWindowStart, s.DbKeywordScanWindowEnd);
            var rules = string.IsNullOrWhiteSpace(s.DbKeywordRulesJson)
                ? new List<DbKeywordRuleSyncItem>()
                : JsonSerializer.Deserialize<List<DbKeywordRuleSyncItem>>(s.DbKeywordRulesJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<DbKeywordRuleSyncItem>();
            dbKeywordRepo.ReplaceCentralRules(rules.Select(r => new DbKeywordCheckRule
            {
                RuleName = r.RuleName,
                RuleType = r.RuleType,
                Category = r.Category,
                Pattern = r.Pattern,
                SqlPrefilter = r.SqlPrefilter,
                Source = "Central",
                IsEnabled = r.IsEnabled
            }));

            basicInfoRepo.UpdateSettingsUpdatedAt(s.UpdatedAt);
            _logger.LogInformation($"已套用中央下發的主機設定（版本 {s.UpdatedAt:yyyy-MM-dd HH:mm:ss}）");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "拉取或套用主機設定時發生錯誤");
            return false;
        }
    }
}
