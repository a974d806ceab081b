/*
 * Starts, stops, queries and reconfigures Windows services by name for a WinForms UI. Every helper
 * opens its own ServiceController, so calls share no state. ToggleService lets exceptions escape,
 * while the Safe methods retry once after a 10-second wait, report problems through an optional
 * callback and return a bool. The start mode is read through ServiceController but written by
 * launching sc.exe, and the TimeoutException alias lets the catch blocks match what WaitForStatus
 * throws rather than System.TimeoutException.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using TimeoutException = System.ServiceProcess.TimeoutException;
using System.Windows.Forms;

/// <summary>
/// Groups one service name with the controls that show and change its state; it holds no behaviour
/// of its own.
/// </summary>
public class ServiceUI
{
    public string ServiceName { get; set; }
    public Label StatusLabel { get; set; }
    public Button ToggleButton { get; set; }
    public ComboBox StartModeComboBox { get; set; }
    public Button ApplyModeButton { get; set; }
}
public static class ServiceHelper
{
    public static void ToggleService(string serviceName)
    {
        using (var sc = new ServiceController(serviceName))
        {
            // Only Running and Stopped are acted on; a paused or pending service is left untouched
            // and the call returns at once.
            if (sc.Status == ServiceControllerStatus.Running)
            {
                sc.Stop();
                // Throws the service-process TimeoutException if the state is not reached within
                // 10 seconds.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
            }
            else if (sc.Status == ServiceControllerStatus.Stopped)
            {
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
            }
        }
    }

    public static void SetServiceStartMode(string serviceName, string startMode)
    {
        string sStartMode;
        // Matching is case-insensitive, so "AUTO" works; a null startMode throws here before any
        // process starts.
        switch (startMode.ToLower())
        {
            case "auto":
                sStartMode = "auto";
                break;
            case "manual":
                // sc.exe calls manual start "demand", so "manual" is translated rather than passed
                // through.
                sStartMode = "demand";
                break;
            case "disabled":
                sStartMode = "disabled";
                break;
            default:
                throw new ArgumentException("不支援的啟動模式");
        }
        var psi = new ProcessStartInfo("sc.exe");
        psi.ArgumentList.Add("config");
        psi.ArgumentList.Add(serviceName ?? string.Empty);
        // sc.exe expects "start=" and its value as separate tokens, which ArgumentList keeps
        // apart.
        psi.ArgumentList.Add("start=");
        psi.ArgumentList.Add(sStartMode);
        // Returns as soon as sc.exe is launched, without waiting for it to finish or reading its
        // exit code.
        Process.Start(psi);
    }

    public static ServiceControllerStatus GetServiceStatus(string serviceName)
    {
        using var sc = new ServiceController(serviceName);
        return sc.Status;
    }
    /// <summary>The start mode as the item bound to the settings tab's start-mode ComboBox.</summary>
    public static KeyValuePair<string, string> GetServiceStartMode(string serviceName)
    {
        using var sc = new ServiceController(serviceName);
        // Any start type other than Automatic or Disabled, such as Boot or System, falls into the
        // Manual entry.
        return sc.StartType switch
        {
            ServiceStartMode.Automatic => new KeyValuePair<string, string>("自動", "Auto"),
            ServiceStartMode.Disabled => new KeyValuePair<string, string>("停用", "Disabled"),
            _ => new KeyValuePair<string, string>("手動", "Manual"),
        };
    }
    public static bool SafeStopService(string serviceName, Action<string>? notifyUser = null)
    {
        try
        {
            using var sc = new ServiceController(serviceName);

            // Paused or pending services also count as "not running" and return true without a
            // stop attempt.
            if (sc.Status != ServiceControllerStatus.Running)
            {
                Console.WriteLine($"服務未啟動：{serviceName}，略過停止");
                return true;
            }

            sc.Stop();
            try
            {
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                Console.WriteLine($"已停止服務：{serviceName}");
                return true;
            }
            catch (TimeoutException)
            {
                // Refresh is required because Status is cached; without it the check would see the
                // pre-timeout value.
                sc.Refresh();
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    Console.WriteLine($"雖然逾時，但服務實際已停止：{serviceName}");
                    return true;
                }
                else if (sc.Status == ServiceControllerStatus.Running)
                {
                    // A second stop request is sent only if the service is still fully Running; a
                    // StopPending service skips this and ends at the final return false without
                    // notifying the user.
                    sc.Stop();
                    try
                    {
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        Console.WriteLine($"第二次成功停止服務：{serviceName}");
                        return true;
                    }
                    catch (TimeoutException)
                    {
                        notifyUser?.Invoke($"無法於合理時間內停止服務 {serviceName}（已嘗試兩次），請手動確認狀態。");
                        return false;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            notifyUser?.Invoke($"無法停止服務 {serviceName}，錯誤：{ex.Message}");
            return false;
        }
        return false;
    }
    public static bool SafeStartService(string serviceName, Action<string>? notifyUser = null)
    {
        try
        {
            using var sc = new ServiceController(serviceName);

            if (sc.Status == ServiceControllerStatus.Running)
            {
                Console.WriteLine($"服務已在執行：{serviceName}，略過啟動");
                return true;
            }

            sc.Start();
            try
            {
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                Console.WriteLine($"已啟動服務：{serviceName}");
                return true;
            }
            catch (TimeoutException)
            {
                sc.Refresh();
                // Only a service that fell back to Stopped is started again; one still
                // StartPending reaches the final return false without a user message.
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    sc.Start(); // If the service is stopped, try to start it again
                    try
                    {
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                        Console.WriteLine($"第二次成功啟動服務：{serviceName}");
                        return true;
                    }
                    catch (TimeoutException)
                    {
                        notifyUser?.Invoke($"無法於合理時間內啟動服務 {serviceName}（已嘗試兩次），請手動確認狀態。");
                        return false;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            notifyUser?.Invoke($"無法啟動服務 {serviceName}，錯誤：{ex.Message}");
            return false;
        }
        return false;
    }
    public static bool IsUtilServiceRunning(bool showMessage = true)
    {
        try
        {
            // The service name is fixed here, unlike the other helpers that take it as a
            // parameter.
            using var sc = new ServiceController("ZoneEyeUtilService");
            sc.Refresh();
            if (sc.Status == ServiceControllerStatus.Running)
            {
                if (showMessage)
                    MessageBox.Show("正在執行檔案重建作業（ZoneEyeUtilService），請稍後再操作。", "系統忙碌中", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return true;
            }
        }
        catch (Exception ex)
        {
            if (showMessage)
                MessageBox.Show($"無法檢查 ZoneEyeUtilService 狀態：{ex.Message}", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // An error while checking is treated as busy, so callers that block on true also block
            // when the status cannot be read.
            return true;
        }
        return false;
    }



}
