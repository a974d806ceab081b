/*
 * Registers missing monitoring services with the Service Control Manager by running sc.exe.
 * EnsureRegistered resolves the install root as the parent of the application folder, skips
 * everything when none of the service executables exist there, snapshots the installed service
 * names, and issues one sc create for each missing service whose executable is present. Successes
 * are written as config changes; failures go through Fail, which swallows its own errors.
 */
using EvnoRio;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace ZoneEye.Module;

/// <summary>
/// 用 sc.exe 把 5 個監控服務註冊進 Windows 服務。
///
/// 設計原則：只補「缺的」，絕不覆蓋已存在的服務（administrator 可能改過
/// binPath／啟動類型）；失敗只記錄，啟動流程照跑。
/// </summary>
public static class ServiceRegistrar
{
    /// <summary>
    /// Exit code sc.exe returns when the service name already exists; it is counted as success, as
    /// happens when the service appears after the GetServices snapshot.
    /// </summary>
    private const int ErrorServiceExists = 1073; // sc.exe create：服務名稱已存在

    /// <summary>
    /// Service name and executable path relative to the install root, e.g. ZoneEyePeriod resolves
    /// to the root plus Scan\ZoneEyeScanWS.exe.
    /// </summary>
    public static readonly (string Name, string RelExe)[] Services =
    {
        ("ZoneEye", @"FileMonitor\ZoneEyeWService.exe"),
        ("ZoneEyePeriod", @"Scan\ZoneEyeScanWS.exe"),
        ("ZoneEyeLogs", @"WinCheck\ZoneEyeLogWS.exe"),
        ("ZoneEyeUtilService", @"UtilService\ZoneEyeUtilService.exe"),
        ("ZoneEyeDataSync", @"DataSync\ZoneEyeDataSync.exe"),
    };

    private static readonly object _gate = new();

    /// <summary>確保 5 個服務都已註冊；回傳實際補建的數量。不啟動任何服務。</summary>
    public static int EnsureRegistered(string trigger)
    {
        // Serializes concurrent calls so two triggers cannot both try to create the same service.
        lock (_gate)
        {
            try
            {
                // AppContext.BaseDirectory ends in a separator, so combining it with ".." gives
                // the parent folder, e.g. C:\A\B\ gives C:\A.
                string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));

                // 開發／未安裝環境：找不到任何服務執行檔就不碰 sc.exe（否則每次啟動都會
                // 嘗試註冊一堆不存在的路徑，只會留下噪音）。
                if (!Services.Any(s => File.Exists(Path.Combine(root, s.RelExe))))
                {
                    Logger.Log($"【服務註冊】{root} 下找不到任何服務執行檔（開發環境），略過服務註冊檢查");
                    return 0;
                }

                // Names compare case-insensitively, matching how Windows treats service names.
                var registered = ServiceController.GetServices()
                    .Select(s => s.ServiceName)
                    .ToHashSet(System.StringComparer.OrdinalIgnoreCase);

                int created = 0;
                foreach (var (name, relExe) in Services)
                {
                    if (registered.Contains(name)) continue; // 已註冊：不動它

                    string exePath = Path.Combine(root, relExe);
                    if (!File.Exists(exePath))
                    {
                        Fail($"{name}", $"找不到服務執行檔 {exePath}，未註冊（觸發：{trigger}）", null);
                        continue;
                    }

                    // sc.exe 的 binPath= / start= 後面要空一格再接值
                    // （例如「binPath= "\"C:\...\x.exe\""」，內層引號讓含空白的路徑整段成為執行檔路徑），整段包成一個 ProcessStartInfo 參數。
                    int? code = RunSc($"create {name} binPath= \"\\\"{exePath}\\\"\" start= auto");
                    // Because 0 and 1073 are counted alike, the return value reports services now
                    // registered rather than only those this call created.
                    if (code == 0 || code == ErrorServiceExists)
                    {
                        created++;
                        ActionLogger.WriteConfigChange(
                            $"Service.{name}",
                            "未註冊",
                            "已註冊（啟動類型：自動；尚未啟動）",
                            $"觸發：{trigger}；執行檔：{exePath}");
                        Logger.Log($"【服務註冊】已註冊服務 {name}（{exePath}，觸發：{trigger}）");
                    }
                    else
                    {
                        Fail(name,
                            code == null
                                ? $"sc.exe 無法執行或 15 秒內未完成，服務 {name} 可能未註冊（觸發：{trigger}）"
                                : $"sc.exe 註冊服務 {name} 失敗，結束代碼 {code}（觸發：{trigger}）",
                            code?.ToString());
                    }
                }

                return created;
            }
            catch (System.Exception ex)
            {
                Fail("(全部)", $"服務註冊檢查失敗（觸發：{trigger}）：{ex.Message}", ex.GetType().Name);
                return 0;
            }
        }
    }

    private static int? RunSc(string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo("sc.exe", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p == null) return null;
            // Null covers a process that could not start, did not exit within 15 seconds or threw;
            // the caller treats it as a failure.
            if (!p.WaitForExit(15000)) return null; // 回傳 null：無法確認，保守處理
            return p.ExitCode;
        }
        catch
        {
            return null; // 回傳 null：無法確認，保守處理
        }
    }

    /// <summary>
    /// Writes the failure to both the error log and the action log, each in its own try, so one
    /// failing does not skip the other.
    /// </summary>
    private static void Fail(string serviceName, string message, string errorCode)
    {
        try { Logger.ErrLog("【服務註冊】" + message, "GUI"); } catch { /* 視為無訊息 */ }
        try
        {
            ActionLogger.WriteInstant(null, "GUI",
                EvnoRio.Enum.ActionType.ConfigChange,
                "Fail", "Service." + serviceName,
                null, message, errorCode);
        }
        catch { /* 日誌寫不進去不影響啟動流程 */ }
    }
}
