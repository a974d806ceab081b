/*
 * Holds the basic settings: protected and backup folders, recipient, host label, check intervals,
 * event IDs, network adapter and resource-monitor thresholds. The repository constructor copies
 * most values from the object that GetBasicInfo returns. The parameterless constructor keeps the
 * property initialisers.
 */
using EvnoRio.Repositories;

namespace EvnoRio
{
    /// <summary>
    ///   存放基本設定資訊。
    /// </summary>
    public class BasicInfo
    {
        public BasicInfo()
        {

        }

        public BasicInfo(BasicInfoRepository repository)
        {
            BasicInfo basicInfo = repository.GetBasicInfo();
            ProtectPath = basicInfo.ProtectPath; // 「要保護的檔案放在哪裡」
            ReceiveMail = basicInfo.ReceiveMail;
            // A blank stored host name is replaced by a fixed default label, so messages do not
            // show an empty host.
            Host = string.IsNullOrWhiteSpace(basicInfo.Host) ? "伺服器" : basicInfo.Host;
            BackupPath = basicInfo.BackupPath;
            IsolationPath = basicInfo.IsolationPath;
            PeriodTime = basicInfo.PeriodTime;
            DiskCheckPeriodTime = basicInfo.DiskCheckPeriodTime;
            WinCheckPeriodTime = basicInfo.WinCheckPeriodTime;
            EventsCheckPeriodTime = basicInfo.EventsCheckPeriodTime;
            IISLogCheckPeriodTime = basicInfo.IISLogCheckPeriodTime;
            NetAdapter = basicInfo.NetAdapter;
            // The resource-monitor settings and SettingsUpdatedAt are not copied here. An instance
            // built this way keeps their initial values: 90, 90, 240, 10000, true and null.
            EventIDs = basicInfo.EventIDs;
        }

        // 要保護的檔案放在哪裡
        public string ProtectPath { get; set; } = "";

        // 收件者
        public string ReceiveMail { get; set; } = "";

        // 主機名稱
        public string Host { get; set; } = "";

        // 備份檔存放路徑
        public string BackupPath { get; set; } = "";

        // 隔離檔存放路徑
        public string IsolationPath { get; set; } = "";

        // 保護更新週期
        public int PeriodTime { get; set; } = 10;

        // 磁碟查核週期
        public int DiskCheckPeriodTime { get; set; } = 30;

        // 服務查核週期
        public int WinCheckPeriodTime { get; set; } = 30;

        // 事件查核週期
        public int EventsCheckPeriodTime { get; set; } = 24;

        /// <summary>
        /// Nullable with no initialiser; the repository constructor copies the array reference as
        /// it is.
        /// </summary>
        public int[]? EventIDs { get; set; }

        // IIS LOG查核週期
        public int IISLogCheckPeriodTime { get; set; } = 24;

        // 網路介面
        public string NetAdapter { get; set; } = "";

        // 【資源監控】CPU 使用率警戒門檻（%）
        public int CpuThreshold { get; set; } = 90;

        // 【資源監控】記憶體使用率警戒門檻（%）
        public int MemoryThreshold { get; set; } = 90;

        // 【資源監控】警報冷卻時間（分鐘）
        public int AlertCooldownMinutes { get; set; } = 240;

        // 【資源監控】網路介面流量警戒門檻（KB/s）
        public int NetworkHighThresholdKBps { get; set; } = 10000;

        // 【資源監控】只提醒不處置
        public bool OnlyAlertNoRestore { get; set; } = true;

        // 基本設定最近一次被修改的時間（null＝尚無紀錄）。
        public DateTime? SettingsUpdatedAt { get; set; }
    }
}
