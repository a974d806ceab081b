/*
 * Runs a one-shot job when the host starts: it logs its own start, opens one ActionLogger scope
 * around the fingerprint rebuild, and keeps the monitoring services suspended while HashBuilder
 * runs. It then restarts the services listed in a recovery file and ends the process. One batch id
 * links every log entry from the run. Success exits with 0, while any exception still tries the
 * recovery and then exits with 1.
 */
using System.ServiceProcess;
using EvnoRio;
using EvnoRio.Enum;

namespace ZoneEyeUtilService;

public class ZoneEyeUtilWorker : BackgroundService
{
    private readonly ILogger<ZoneEyeUtilWorker> _logger;

    public ZoneEyeUtilWorker(ILogger<ZoneEyeUtilWorker> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Passed to HashBuilder and to every ActionLogger call, so all records from this run share
        // one batch id.
        string batchId = ActionLogger.NewBatchId();

        SettingValidator.CheckAtStartup("UtilService");

        // 自我記錄：本服務啟動
        ActionLogger.WriteInstant(batchId, "UtilService", ActionType.ServiceStart,
            "OK", message: "指紋重建服務啟動");

        // 整個重建作業是一個責任範圍（含服務暫停期間）
        ActionScope? rebuildScope = ActionLogger.Begin(batchId, "UtilService", ActionType.HashRebuild,
            message: "開始重建所有受保護資料夾的數位指紋");

        // The scope stays open through the suspension and the recovery, so its record covers the
        // time the services are down. Both paths dispose it before the process exits.
        try
        {
            _logger.LogInformation("ZoneEyeUtilService 啟動，開始處理...");

            // 記錄暫停服務的決定（重建期間停掉監控/紀錄服務避免誤報）
            ActionLogger.WriteInstant(batchId, "UtilService", ActionType.WatcherPause, "OK",
                target: "ZoneEye、ZoneEyePeriod、ZoneEyeLogs",
                message: "重建期間暫停即時監控、完整性驗證、系統紀錄三個服務，避免重建過程被當成異動");

            // === 步驟 1. 停掉所有監控服務 ===
            using (new ServiceSuspender(msg => Logger.ErrLog(msg, "ServiceSuspender"), "ZoneEye", "ZoneEyePeriod", "ZoneEyeLogs"))
            {
                // The rebuild runs inside the using block, so the suspender is disposed only after
                // HashBuilder returns or throws. An exception still disposes it before reaching
                // the catch.
                _logger.LogInformation("已停止所有監控服務，準備重建數位指紋...");

                // === 步驟 2. 重建所有 hash 指紋 ===
                int rebuildCount = HashBuilder.RebuildAllHashes(batchId);
                // The count returned by RebuildAllHashes becomes the scope's recorded count and
                // message.
                rebuildScope.SetCount(rebuildCount);
                rebuildScope.SetMessage($"已重建 {rebuildCount} 個受保護資料夾的數位指紋");

                _logger.LogInformation("數位指紋重建完成，稍後將自動重新啟動監控服務...");
            }

            // === 步驟 3. 讓所有被停止的服務重新啟動（來源：RecoverServices.txt）===
            await RecoverServicesFromFileAsync(batchId);

            _logger.LogInformation("ZoneEyeUtilService 作業完成，準備結束服務。");

            // Disposed here because Environment.Exit below ends the process, so no later code
            // would close the scope.
            rebuildScope.Dispose();

            // 等待 5 秒後結束
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);

            // If stoppingToken is cancelled during the 5-second delay, Task.Delay throws and
            // control moves to the catch. That re-runs recovery, which finds the file already
            // deleted and records a Skip, then exits with 1.
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // Marked failed before disposal so the scope closes as a failure.
            rebuildScope.Fail(ex);
            rebuildScope.Dispose();
            _logger.LogError(ex, "ZoneEyeUtilService 執行失敗");
            try
            {
                // Recovery is tried again so services stopped for the rebuild are not left down.
                // The finally still exits if this call throws, for example while reading the file.
                await RecoverServicesFromFileAsync(batchId);
            }
            finally
            {
                // Returning alone would leave the process running, so a failure ends it too, with a non-zero code
                // (after the host has finished starting, as on the success path, or the exit waits on it).
                await Task.Yield();
                Environment.Exit(1);
            }
        }
    }

    /// <summary>
    /// 依 RecoverServices.txt 清單重新啟動服務，啟動後刪除清單檔。
    /// 不論服務原本是否為自動啟動，只要名單內的服務停著就重新啟動一次。
    /// </summary>
    private async Task RecoverServicesFromFileAsync(string? batchId = null)
    {
        string recoverFilePath = Path.Combine(PathHelper.GetLogsPath(), "RecoverServices.txt");

        // The recovery list must exist for anything to restart. Without it, nothing is started and
        // nothing is deleted.
        if (!File.Exists(recoverFilePath))
        {
            _logger.LogWarning("找不到復原清單 RecoverServices.txt，略過復原流程。");
            ActionLogger.WriteInstant(batchId, "UtilService", ActionType.WatcherResume, "Skip",
                target: recoverFilePath, message: "找不到復原清單 RecoverServices.txt，未重新啟動任何服務");
            return;
        }

        // Each line is taken as one service name.
        string[] services = File.ReadAllLines(recoverFilePath);

        foreach (string svc in services)
        {
            // A separate try for each entry keeps one failing service from stopping the rest. The
            // rethrow below lands in this catch and is only logged.
            try
            {
                using ServiceController sc = new ServiceController(svc);
                // 名單內的服務停著就啟動一次（不限原本是否自動啟動）
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    using ActionScope startScope = ActionLogger.Begin(batchId, "UtilService", ActionType.ServiceStart,
                        target: svc, message: "指紋重建完成，重新啟動服務");
                    try
                    {
                        sc.Start();
                        // 等待服務進入 Running 狀態
                        await Task.Run(() => sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)));
                        _logger.LogInformation($"成功復原服務：{svc}");
                    }
                    catch (Exception startEx)
                    {
                        startScope.Fail(startEx);
                        throw;
                    }
                }
                else
                {
                    // Any state other than Stopped, such as Running or StartPending, is logged as
                    // Skip and left as it is.
                    ActionLogger.WriteInstant(batchId, "UtilService", ActionType.ServiceStart, "Skip",
                        target: svc, message: $"服務目前狀態為 {sc.Status}，不需重新啟動");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"復原服務 {svc} 時發生錯誤");
            }
        }

        // 成功讀檔並處理所有服務後（不論服務是否真的啟動），刪除暫存檔，做為作業完成證明
        try
        {
            // The file is deleted even when some starts failed. A later call then finds no list
            // and records a Skip.
            File.Delete(recoverFilePath);
            _logger.LogInformation("已刪除暫存檔 RecoverServices.txt（作業完成）。");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "刪除 RecoverServices.txt 失敗，請人工檢查。");
        }
    }

    /// <summary>停止服務</summary>
    private void StopService(string serviceName)
    {
        try
        {
            using ServiceController sc = new ServiceController(serviceName);
            // Only Running or Paused services are stopped. Errors, including a 30-second wait
            // timeout, are logged rather than thrown.
            if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.Paused)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                _logger.LogInformation($"服務 {serviceName} 已成功停止。");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"停止服務 {serviceName} 時發生錯誤。");
        }
    }

    /// <summary>啟動服務</summary>
    private void StartService(string serviceName)
    {
        try
        {
            using ServiceController sc = new ServiceController(serviceName);
            // Only a Stopped service is started. Errors are logged and not rethrown to the caller.
            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                _logger.LogInformation($"服務 {serviceName} 已成功啟動。");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"啟動服務 {serviceName} 時發生錯誤。");
        }
    }
}
