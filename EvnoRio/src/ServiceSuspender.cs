/*
 * Stops a set of Windows services on construction and, on Dispose, restarts only those it stopped
 * itself. This lets work run while they are paused inside a using block. Each stop or start waits
 * up to 15 seconds and retries once on timeout. Failures are logged and reported through the
 * optional notifyUser callback instead of being thrown, so one failing service does not block the
 * others.
 */
using System.ServiceProcess;
using EvnoRio;
using TimeoutException = System.ServiceProcess.TimeoutException;

public class ServiceSuspender : IDisposable
{
    private readonly string[] _services;
    private readonly Action<string>? _notifyUser;
    /// <summary>
    /// Filled only after a wait confirms Stopped, so Dispose never starts a service that was
    /// already stopped beforehand.
    /// </summary>
    private readonly List<string> _stoppedServices = new List<string>();

    public ServiceSuspender(Action<string>? notifyUser = null, params string[] serviceNames)
    {
        _notifyUser = notifyUser;
        // 如果呼叫時沒指定，就用預設值
        _services = serviceNames.Length > 0 ? serviceNames : new string[] { "ZoneEye", "ZoneEyePeriod" };

        foreach (var svc in _services)
        {
            try
            {
                var sc = new ServiceController(svc);
                if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    sc.Stop();
                    try
                    {
                        // The catch below matches the System.ServiceProcess TimeoutException
                        // thrown by WaitForStatus, chosen by the alias at the top of the file.
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                        _stoppedServices.Add(svc);
                        Console.WriteLine($"已停止服務：{svc}");
                    }
                    catch (TimeoutException)
                    {
                        Logger.ErrLog($"【服務停止逾時】首次停止 {svc} 失敗，嘗試再次停止...", nameof(ServiceSuspender));
                        // Refresh re-reads the status. If the service is no longer Running, no
                        // second Stop is sent and the service is not added to the restart list.
                        sc.Refresh();
                        if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                        {
                            sc.Stop();
                            try
                            {
                                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                                _stoppedServices.Add(svc);
                                Console.WriteLine($"第二次成功停止服務：{svc}");
                            }
                            catch (TimeoutException)
                            {
                                Logger.ErrLog($"【服務停止逾時】第二次停止 {svc} 仍失敗，將略過該服務。", nameof(ServiceSuspender));
                                // A service that still has not stopped after two waits stays off
                                // the restart list, and the user is told that work continues
                                // without it.
                                _notifyUser?.Invoke($"無法於合理時間內停止服務 {svc}（已嘗試兩次），將略過該服務繼續作業。\n請確認該服務是否正常。");
                            }
                        }
                    }
                }
                else
                {
                    Console.WriteLine($"服務未啟動：{svc}，略過停止");
                }

            }
            catch (Exception ex)
            {
                // Any other failure, such as an unknown service name, is logged and reported, and
                // the loop moves on to the next service.
                Logger.ErrLog($"【服務停止錯誤】{svc} 發生例外：{ex.Message}", nameof(ServiceSuspender));
                _notifyUser?.Invoke($"無法操作服務 {svc}，錯誤：{ex.Message}");
            }
        }
    }

    public void Dispose()
    {
        foreach (var svc in _stoppedServices)
        {
            try
            {
                var sc = new ServiceController(svc);
                // A service that is no longer Stopped is left alone.
                if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                {
                    sc.Start();
                    try
                    {
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                        Console.WriteLine($"已重新啟動服務：{svc}");
                    }
                    catch (TimeoutException)
                    {
                        Logger.ErrLog($"【服務啟動逾時】首次啟動 {svc} 失敗，嘗試再次啟動...", nameof(ServiceSuspender));
                        sc.Refresh();
                        // As with stopping, the retry runs only when the refreshed status is still
                        // Stopped.
                        if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                        {
                            sc.Start();
                            try
                            {
                                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                                Console.WriteLine($"第二次成功啟動服務：{svc}");
                            }
                            catch (TimeoutException)
                            {
                                Logger.ErrLog($"【服務啟動逾時】第二次啟動 {svc} 仍失敗，將略過該服務。", nameof(ServiceSuspender));
                                _notifyUser?.Invoke($"無法於合理時間內啟動服務 {svc}（已嘗試兩次），請手動確認狀態。");
                            }
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                Logger.ErrLog($"【服務啟動錯誤】{svc} 發生例外：{ex.Message}", nameof(ServiceSuspender));
                _notifyUser?.Invoke($"無法操作服務 {svc}，錯誤：{ex.Message}");
            }
        }
    }
}
