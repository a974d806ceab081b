/*
 * Polls CPU load and physical memory use every five seconds and shows each as a percentage on one
 * of two circular progress bars. The constructor stores the bars and starts a WinForms timer at
 * once, so updates begin as soon as the object exists. Each tick runs an async update that creates
 * fresh counters, samples CPU twice half a second apart, and derives memory use from available
 * against total megabytes.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using CircularProgressBar;

namespace ZoneEye
{
    public class SystemMonitor
    {
        private Timer systemInfoTimer;
        private CircularProgressBar.CircularProgressBar cpuProgressBar;
        private CircularProgressBar.CircularProgressBar memoryProgressBar;

        public SystemMonitor(CircularProgressBar.CircularProgressBar cpuBar, CircularProgressBar.CircularProgressBar memoryBar)
        {
            cpuProgressBar = cpuBar;
            memoryProgressBar = memoryBar;
            InitSystemMonitor();
        }

        /// <summary>
        /// 初始化系統監控計時器
        /// </summary>
        private void InitSystemMonitor()
        {
            systemInfoTimer = new Timer();
            systemInfoTimer.Interval = 5000; // 每 5 秒更新
            // A tick does not wait for the previous update to finish. After the await, work
            // resumes on the UI thread, which lets the update set control properties directly.
            systemInfoTimer.Tick += async (sender, e) => await UpdateSystemInfo();
            systemInfoTimer.Start(); // 啟動計時器
        }

        /// <summary>
        /// 取得 CPU 與記憶體狀態並更新 ProgressBar
        /// </summary>
        private async Task UpdateSystemInfo()
        {
            using (PerformanceCounter cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
            using (PerformanceCounter ramCounter = new PerformanceCounter("Memory", "Available MBytes"))
            {
                cpuCounter.NextValue(); // 初始化計數器
                await Task.Delay(500);  // 等待 500 毫秒，讓數據穩定
                // The first read of a rate counter returns 0, so this second read gives the load
                // over the half-second delay. The float is truncated, so 37.8 becomes 37.
                int cpuUsage = (int)cpuCounter.NextValue();

                // 獲取總記憶體
                Microsoft.VisualBasic.Devices.ComputerInfo ci = new Microsoft.VisualBasic.Devices.ComputerInfo();
                // Dividing bytes by 1048576 gives megabytes, the same unit as the Available MBytes
                // counter.
                int totalMemory = (int)(ci.TotalPhysicalMemory / 1048576);

                // 獲取可用記憶體
                int availableMemory = (int)ramCounter.NextValue();

                // 計算記憶體使用率 %
                int memoryUsage = 100 - ((availableMemory * 100) / totalMemory);

                // 更新 ProgressBar，限制最大值 100%
                cpuProgressBar.Value = Math.Min(cpuUsage, 100);
                cpuProgressBar.Text = cpuUsage.ToString() + "%";

                // For example, 8192 MB total with 2048 MB available gives 100 - 204800/8192 = 75
                // with integer division. The text shows the unclamped number while the value is
                // capped at 100.
                memoryProgressBar.Value = Math.Min(memoryUsage, 100);
                memoryProgressBar.Text = memoryUsage.ToString() + "%";

                // 強制刷新 UI
                cpuProgressBar.Refresh();
                // Refresh repaints at once instead of waiting for the next paint message.
                memoryProgressBar.Refresh();
            }
        }
    }
}
