/*
 * A Windows Forms dashboard for protected folders and system health. It shows CPU, memory and
 * system-drive usage, the latest integrity-check rows, recent comparison logs, and the state of
 * the ZoneEye, ZoneEyePeriod and ZoneEyeLogs Windows services. The constructor builds the database
 * provider and draws the gauges and disk bar once. Load reads the license, sets up both list views
 * and then starts two thread-pool timers. Each timer tick marshals its UI work back through
 * Invoke. The click handlers toggle the services, and the license flag read at Load decides
 * whether a stopped service may be started.
 */
using CircularProgressBar;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using EvnoRio;
using EvnoRio.DataAccess;
using EvnoRio.Repositories;
using Microsoft.VisualBasic.Devices;
using ZoneEye.Module;
using ZoneEye.Module.Repositories;
using static ZoneEye.Module.Repositories.LogRepository;
using Setting = ZoneEye.Module.Repositories.Setting;

namespace ZoneEye
{
    public partial class YMonitor : Form
    {
        /// <summary>
        /// Set once by GetLience during Load; isNoLicenseThenMsg reads it to block service starts,
        /// never stops.
        /// </summary>
        private bool isLicensed = false;

        /// <summary>
        /// Both gauges are created in code by ShowCPU, not by the designer, so they stay null until
        /// the constructor has run it.
        /// </summary>
        private CircularProgressBar.CircularProgressBar cpuProgressBar;
        private CircularProgressBar.CircularProgressBar memoryProgressBar;
        /// <summary>
        /// Created on first use and kept alive, because a processor-time counter reports usage
        /// relative to its previous sample; a fresh counter each tick would always read 0 first.
        /// </summary>
        private PerformanceCounter cpuCounter;
        private readonly LogRepository _logRepo;
        private readonly IDatabaseProvider _dbProvider;
        static SqlConnection m_dbConnection;
        /// <summary>
        /// Both timers are kept in fields so they stay referenced; an unreferenced
        /// System.Threading.Timer can be garbage-collected and silently stop firing.
        /// </summary>
        System.Threading.Timer timer;
        System.Threading.Timer serviceCheckTimer;
        EvnoRio.BasicInfo basicInfo;

        /// <summary>
        /// Written on a timer thread-pool thread by ServiceCheckTimer and read on the UI thread by
        /// GetLastCheckList inside the same tick's Invoke.
        /// </summary>
        DataTable ProtectFolderDataTable;
        DataTable SysLogDataTable;


        public YMonitor()
        {
            string database = EvnoRio.Utility.DatabaseType;
            string connectionString = EvnoRio.Utility.ConnectionString;

            // The designer controls must exist before ShowCPU adds gauges to Controls and
            // CheckDrive writes progressBarDiskSpace and the labels.
            InitializeComponent();

            // The provider is built here so it is ready before Load starts the timers that query
            // through it and through _logRepo.
            _dbProvider = DatabaseFactory.CreateDatabaseProvider(database, connectionString);
            _logRepo = new LogRepository(_dbProvider, EvnoRio.Utility.DatabaseType);



            ShowCPU();

            CheckDrive();
        }
        /// <summary>
        /// Runs on the UI thread: from ShowCPU in the constructor and from the info timer through
        /// Invoke. Only the first call blocks for a second, while the new counter gathers an
        /// interval.
        /// </summary>
        void UpdateSystemInfo()
        {
            if (cpuCounter == null)
            {
                cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                // The first NextValue of a rate counter always returns 0 and only sets the
                // baseline; the one-second sleep gives the later read a real interval to measure.
                cpuCounter.NextValue();
                Thread.Sleep(1000);
            }
            var ramCounter =
                new PerformanceCounter("Memory", "Available MBytes");

            int cpu = (int)cpuCounter.NextValue();
            // Available MB divided by total bytes, scaled by 1024*1024, gives the free fraction;
            // times 100 gives the free percent, and subtracting from 100 gives the used percent.
            // Example: 16 GiB total (17179869184 bytes) and 4096 MB free give
            // 4096/17179869184*1048576*100 = 25 free, so ram = 75.
            int ram = 100 - (int)(ramCounter.NextValue() / (float)new ComputerInfo().TotalPhysicalMemory * 1024 * 1024 * 100);

            // Both values are truncated to int and fit the 0–100 Maximum that
            // ConfigureCircularProgressBar sets.
            cpuProgressBar.Value = cpu;
            cpuProgressBar.Text = cpu + "%";

            memoryProgressBar.Value = ram;
            memoryProgressBar.Text = ram + "%";

            cpuProgressBar.Refresh();
            memoryProgressBar.Refresh();
        }
        void ShowCPU()
        {
            // Initialize CircularProgressBar
            cpuProgressBar = new CircularProgressBar.CircularProgressBar();
            // The gauges are 120 px wide and placed at x 520 and 650, which leaves a 10 px gap
            // between them.
            ConfigureCircularProgressBar(cpuProgressBar, "CPU Usage", 520, 42);

            memoryProgressBar = new CircularProgressBar.CircularProgressBar();
            ConfigureCircularProgressBar(memoryProgressBar, "Memory Usage", 650, 42);

            // Add CircularProgressBar to the form
            this.Controls.Add(cpuProgressBar);
            this.Controls.Add(memoryProgressBar);

            // Add CircularProgressBar to the form and ensure it's on top
            cpuProgressBar.BringToFront();
            // They are added after InitializeComponent, so without BringToFront designer controls
            // at the same spot would cover them.
            memoryProgressBar.BringToFront();

            // Update CPU usage
            UpdateSystemInfo();
        }

        /// <summary>
        /// This only sets appearance. Text starts as the caption and Value as 68, and
        /// UpdateSystemInfo replaces both right away with the live percentage.
        /// </summary>
        private void ConfigureCircularProgressBar(CircularProgressBar.CircularProgressBar progressBar, string text, int x, int y)
        {
            progressBar.Text = text;
            progressBar.AnimationSpeed = 500;
            progressBar.BackColor = System.Drawing.Color.AliceBlue;
            progressBar.Font = new System.Drawing.Font("Microsoft Sans Serif", 11f, FontStyle.Bold);
            progressBar.ForeColor = System.Drawing.Color.White;
            progressBar.InnerColor = System.Drawing.Color.DarkSlateGray;
            progressBar.InnerMargin = 2;
            progressBar.InnerWidth = -1;
            progressBar.Location = new System.Drawing.Point(x, y);
            progressBar.MarqueeAnimationSpeed = 2000;
            progressBar.Maximum = 100;
            progressBar.Name = "progressBar";
            progressBar.OuterColor = System.Drawing.Color.LightGray;
            // A negative outer margin combined with an outer width of 26 and a progress width of
            // 25 makes the progress arc overlap the gray ring.
            progressBar.OuterMargin = -25;
            progressBar.OuterWidth = 26;
            progressBar.ProgressColor = System.Drawing.Color.RoyalBlue;
            progressBar.ProgressWidth = 25;
            progressBar.SecondaryFont = new System.Drawing.Font("Microsoft Sans Serif", 36F);
            progressBar.Size = new System.Drawing.Size(120, 120);
            progressBar.StartAngle = 270;
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.SubscriptColor = System.Drawing.Color.FromArgb(166, 166, 166);
            progressBar.SubscriptMargin = new System.Windows.Forms.Padding(10, -35, 0, 0);
            progressBar.SubscriptText = "";
            progressBar.SuperscriptColor = System.Drawing.Color.FromArgb(166, 166, 166);
            progressBar.SuperscriptMargin = new System.Windows.Forms.Padding(10, 35, 0, 0);
            progressBar.SuperscriptText = "";
            progressBar.TabIndex = 0;
            progressBar.TextMargin = new System.Windows.Forms.Padding(0, 0, 0, 0);
            progressBar.Value = 68;
        }

        /// <summary>
        /// Runs each time the form becomes active, so scanData is rebuilt from the current
        /// connection string on every activation.
        /// </summary>
        private void YMonitor_Activated(object sender, EventArgs e)
        {
            scanData = new EvnoRio.ScanData(EvnoRio.Utility.ConnectionString);

            ZoneEye.Module.Utility.UpdateTitleBar((MdiParent as MainForm), "防護監控資訊");
        }

        EvnoRio.ScanData scanData;



        /// <summary>
        /// The order matters: the license flag and the list-view columns must be set before the
        /// timers fire, because both timers start with a zero delay and their first tick fills the
        /// list views.
        /// </summary>
        private void YMonitor_Load(object sender, EventArgs e)
        {

            GetLience();

            TopNLVInit();

            IntegrityLVInit();


            EvnoRio.Services services = new EvnoRio.Services();
            services.AddStartServices();

            // Disk and CPU/memory refresh every 5 minutes; the service check and list reload run
            // every 2 minutes.
            InfoUpdateTimer(5);

            ServiceCheckTimer(2);
        }

        private void GetLience()
        {
            var license = ScanLicense.GetLicenseInfo("");
            isLicensed = license.IsValid;

            // For a valid license, the label shows the serial followed by the expiry date in
            // yyyy-MM-dd, or the never-expires text for a perpetual license.
            if (isLicensed)
            {
                LicenseInfo.Text = license.ProductSN + "，到期日：" + (license.IsPerpetual ? "不到期" : license.ExpireDate.ToString("yyyy-MM-dd"));
            }
            else
            {
                // Without a valid license, the label shows the license's own error message, or the
                // no-license text when that message is empty. It turns red only when the license
                // is expired; other failures keep the default color.
                LicenseInfo.Text = string.IsNullOrEmpty(license.ErrorMessage) ? "無授權資料" : license.ErrorMessage;
                if (license.IsExpired)
                {
                    LicenseInfo.ForeColor = Color.Red;
                }
            }
        }

        /// <summary>
        /// It shows the error box only when unlicensed and returns true in that case, so callers
        /// can write if (isNoLicenseThenMsg()) return; before a start.
        /// </summary>
        private bool isNoLicenseThenMsg()
        {
            if (!isLicensed)
            {
                MessageBox.Show("無授權或授權已失效！" + Environment.NewLine + "請聯絡客服人員。", "錯誤",
                MessageBoxButtons.OK, MessageBoxIcon.Error);

            }
            return !isLicensed;
        }

        /// <summary>
        /// This draws the disk bar once, at construction. After that, the info timer repeats the
        /// same computation every 5 minutes.
        /// </summary>
        private void CheckDrive()
        {

            // 系統磁碟（Windows 為 C:\；Mono/Linux 沒有 SystemDirectory，用根目錄 /）
            DriveInfo driveInfo = new DriveInfo(Environment.SystemDirectory == "" ? "/" : Path.GetPathRoot(Environment.SystemDirectory));

            // 使用磁盤數據
            long totalSpace = driveInfo.TotalSize;
            long freeSpace = driveInfo.TotalFreeSpace;
            long usedSpace = totalSpace - freeSpace;
            // The bar works in whole MB because ProgressBar takes int; for example, a
            // 512000000000-byte drive becomes 488281 MB. Convert.ToInt32 throws OverflowException
            // above Int32.MaxValue MB.
            progressBarDiskSpace.Maximum = Convert.ToInt32(totalSpace / 1024 / 1024); // 設置最大值

            progressBarDiskSpace.Value = Convert.ToInt32(usedSpace / 1024 / 1024);

            // 更新 Label
            labelTotalSpace.Text = $"總空間: {totalSpace / 1024 / 1024} MB";
            labelUsedSpace.Text = $"已使用空間: {usedSpace / 1024 / 1024} MB";
            labelFreeSpace.Text = $"剩餘空間: {freeSpace / 1024 / 1024} MB";


        }

        /// <summary>
        /// This runs on the service-check timer thread. It opens a connection from the provider,
        /// and the using blocks dispose it even though the method returns from inside the reader
        /// block.
        /// </summary>
        private DataTable GetSysLogData()
        {
            DataTable SysLogTable;

            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // Only log types 1 and 200 whose Folder still appears in FolderTable are kept,
                    // numbered newest first by CreateDate; at most the 10 newest rows come back.
                    // Rows with equal CreateDate can be ordered either way at the cut-off.
                    cmd.CommandText = @"
                WITH RecentSysLog AS (
                    SELECT *,
                           ROW_NUMBER() OVER (ORDER BY CreateDate DESC) AS RowNumber
                    FROM SysLog
                    WHERE Folder IN (SELECT Folder FROM FolderTable)
                      AND (LogType = 1 OR LogType = 200)
                )
                SELECT *
                FROM RecentSysLog
                WHERE RowNumber <= 10;
                ";
                    using (IDataReader reader = cmd.ExecuteReader())
                    {
                        SysLogTable = new DataTable();
                        SysLogTable.Load(reader);
                        return SysLogTable;
                    }
                }
            }
        }


        /// <summary>
        /// Loads every FolderTable row into a new DataTable through its own connection; the result
        /// goes into ProtectFolderDataTable on each service-check tick.
        /// </summary>
        private DataTable FolderTable()
        {
            DataTable FolderTable;
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM FolderTable";
                    using (IDataReader reader = cmd.ExecuteReader())
                    {
                        FolderTable = new DataTable();
                        FolderTable.Load(reader);
                        return FolderTable;
                    }
                }
            }
        }


        /// <summary>
        /// The disk figures are read on the timer's pool thread, but all control updates go through
        /// Invoke, because WinForms controls may only be touched from the UI thread.
        /// </summary>
        void InfoUpdateTimer(double CheckMinute)
        {
            basicInfo = new EvnoRio.BasicInfo(new EvnoRio.Repositories.BasicInfoRepository());
            // 计算首次执行的时间
            TimeSpan delay = TimeSpan.Zero;
            // 计算间隔时间
            TimeSpan interval = TimeSpan.FromMinutes(CheckMinute);

            // A zero due time fires the first tick right away, then once per interval; CheckMinute
            // 5 gives 5 minutes.
            timer = new System.Threading.Timer(e =>
            {
                // 获取总磁盘容量（與 CheckDrive 同一個系統磁碟）
                DriveInfo driveInfo = new DriveInfo(Environment.SystemDirectory == "" ? "/" : Path.GetPathRoot(Environment.SystemDirectory));
                long totalSpace = driveInfo.TotalSize;

                // 获取可用磁盘容量
                long freeSpace = driveInfo.TotalFreeSpace;

                // 计算已使用磁盘容量
                long usedSpace = totalSpace - freeSpace;


                try
                {


                    // Invoke is synchronous, so the pool thread waits while UpdateSystemInfo and
                    // the disk updates run on the UI thread.
                    this.Invoke(new MethodInvoker(() =>
                    {



                        UpdateSystemInfo();

                        // 更新進度條
                        progressBarDiskSpace.Maximum = Convert.ToInt32(totalSpace / 1024 / 1024);
                        progressBarDiskSpace.Value = Convert.ToInt32(usedSpace / 1024 / 1024);

                        // 更新標籤文字
                        labelTotalSpace.Text = $"總空間: {totalSpace / 1024 / 1024} MB";
                        labelUsedSpace.Text = $"已使用空間: {usedSpace / 1024 / 1024} MB";
                        labelFreeSpace.Text = $"剩餘空間: {freeSpace / 1024 / 1024} MB";




                    }));


                }
                catch (InvalidOperationException)
                {
                }


            }, null, delay, interval);
        }

        /// <summary>
        /// Each tick loads both tables off the UI thread, then redraws both list views, then
        /// updates the two status labels one service at a time.
        /// </summary>
        void ServiceCheckTimer(double CheckMinute)
        {
            basicInfo = new EvnoRio.BasicInfo(new EvnoRio.Repositories.BasicInfoRepository());
            // 计算首次执行的时间
            TimeSpan delay = TimeSpan.Zero;
            // 计算间隔时间
            TimeSpan interval = TimeSpan.FromMinutes(CheckMinute);

            serviceCheckTimer = new System.Threading.Timer(e =>
            {
                try
                {
                    basicInfo = new EvnoRio.BasicInfo(new EvnoRio.Repositories.BasicInfoRepository());
                    // The queries run before the Invoke below, so GetLastCheckList always sees
                    // this tick's SysLogDataTable. If a query throws, the outer catch skips the
                    // rest of the tick, and the lists and labels keep their old contents.
                    ProtectFolderDataTable = FolderTable(); // 监控防护对象
                    SysLogDataTable = GetSysLogData(); // 日志记录表

                    // Constructing a ServiceController does not check that the service exists;
                    // reading Status does, and throws InvalidOperationException when the service
                    // is missing or cannot be reached.
                    ServiceController BelteNorServiceChk = new ServiceController("ZoneEye");
                    ServiceController BelteNorPeriodServiceChk = new ServiceController("ZoneEyePeriod");

                    this.Invoke(new MethodInvoker(() =>
                        {
                            GetLastCheckList();

                            GetRealCompareLogTable();
                        }));
                    try
                    {
                        // Any state other than Running, including StartPending or Paused, is shown
                        // as closed.
                        if (BelteNorServiceChk.Status == ServiceControllerStatus.Running)
                        {
                            // 第一个服务正在运行的操作
                            this.Invoke(new MethodInvoker(() =>
                            {
                                lbl_BelteNorStatus.Text = "檔案即時監控中";

                            }));
                        }
                        else
                        {
                            //其他情况下的操作
                            this.Invoke(new MethodInvoker(() =>
                            {
                                lbl_BelteNorStatus.Text = "即時監控已關閉";

                            }));
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // 当服务不存在或无法访问时捕获异常
                        this.Invoke(new MethodInvoker(() =>
                        {
                            lbl_BelteNorStatus.Text = "檔案即時監控未安裝";

                        }));
                    }


                    try
                    {
                        // Here an InvalidOperationException is rethrown into the outer catch,
                        // which swallows it, so lbl_ProtectStatus keeps its previous text instead
                        // of showing a not-installed message.
                        if (BelteNorPeriodServiceChk.Status == ServiceControllerStatus.Running)
                        {
                            // 第二个服务正在运行的操作
                            this.Invoke(new MethodInvoker(() =>
                            {
                                lbl_ProtectStatus.Text = "完整性驗證保護中";

                            }));
                        }
                        else
                        {
                            // 其他情况下的操作
                            this.Invoke(new MethodInvoker(() =>
                            {
                                lbl_ProtectStatus.Text = "完整性驗證保護已關閉";

                            }));
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // 当服务不存在或无法访问时捕获异常
                        throw;
                    }
                }

                catch (Exception)
                {
                }
            }, null, delay, interval);
        }

        /// <summary>
        /// Sets up the six columns that GetLastCheckList fills subitem by subitem, so the order of
        /// the columns and the order of the SubItems.Add calls must stay in step.
        /// </summary>
        private void IntegrityLVInit()
        {

            IntegrityLV.HideSelection = false;
            // IntegrityLV 内容清除
            IntegrityLV.Items.Clear();
            // IntegrityLV 欄位及屬性設定値
            IntegrityLV.Columns.Clear();
            IntegrityLV.View = View.Details;
            // 欄位寬度：-1 依文字長度；-2 依標題長度
            IntegrityLV.Columns.Add("項次", 50);
            IntegrityLV.Columns.Add("防護目標", 150);
            IntegrityLV.Columns.Add("檔案數", 60);
            IntegrityLV.Columns.Add("異常數", 60);
            IntegrityLV.Columns.Add("最近一次完整性檢查", 200);
            IntegrityLV.Columns.Add("花費(毫秒)", 100);
            IntegrityLV.GridLines = true;

            IntegrityLV.Font = new Font("新細明體", 10);
            //選中是否行整條選中
            IntegrityLV.MultiSelect = false;
            //整行選中高亮顯示
            IntegrityLV.FullRowSelect = true;
            IntegrityLV.HideSelection = false;
        }

        /// <summary>
        /// Each reload rebuilds the list from scratch, numbering the rows from 1 in the query's
        /// newest-first order; it holds at most the 10 rows GetSysLogData returns.
        /// </summary>
        private void GetLastCheckList()
        {
            // IntegrityLV 內容清除
            IntegrityLV.Items.Clear();

            for (int i = 0; i < SysLogDataTable.Rows.Count; i++)
            {
                // 將檔案加入至VIEW 裡面
                ListViewItem listViewItem = new ListViewItem();
                listViewItem.Text = (i + 1).ToString();
                // Tag keeps the folder path so handlers can read it without parsing the displayed
                // text.
                listViewItem.Tag = SysLogDataTable.Rows[i]["Folder"].ToString(); // 使用 Tag 存儲完整路徑
                listViewItem.SubItems.Add(SysLogDataTable.Rows[i]["Folder"].ToString());
                listViewItem.SubItems.Add(SysLogDataTable.Rows[i]["FileCount"].ToString());
                listViewItem.SubItems.Add(SysLogDataTable.Rows[i]["MatchFail"].ToString());
                // CreateDate goes through ToString and Convert.ToDateTime, so it depends on the
                // current culture to parse back; a DBNull value becomes an empty string and
                // Convert.ToDateTime throws.
                listViewItem.SubItems.Add(Convert.ToDateTime(SysLogDataTable.Rows[i]["CreateDate"].ToString()).ToString("yyyy/MM/dd HH:mm:ss"));
                listViewItem.SubItems.Add(SysLogDataTable.Rows[i]["TimeCost"].ToString());
                // 把資料加入IntegrityLV
                IntegrityLV.Items.Add(listViewItem);
            }
        }

        /// <summary>
        /// Four columns, in the same order as the three SubItems added per log in
        /// GetRealCompareLogTable after the row number.
        /// </summary>
        private void TopNLVInit()
        {

            TopNLV.HideSelection = false;
            // TopNLV 內容清除
            TopNLV.Items.Clear();
            // TopNLV 欄位及屬性設定値
            TopNLV.Columns.Clear();
            TopNLV.View = View.Details;
            // 欄位寬度：-1 依文字長度；-2 依標題長度
            TopNLV.Columns.Add("項次", 50);
            TopNLV.Columns.Add("防護目標", 120);
            TopNLV.Columns.Add("問題檔案", 250);
            TopNLV.Columns.Add("比對時間", 150);
            TopNLV.GridLines = true;

            TopNLV.Font = new Font("新細明體", 10);
            //選中是否行整條選中
            TopNLV.MultiSelect = false;
            //整行選中高亮顯示
            TopNLV.FullRowSelect = true;
            TopNLV.HideSelection = false;
        }


        /// <summary>
        /// This runs inside the UI-thread Invoke of the service-check tick, so the repository query
        /// blocks the UI while it runs.
        /// </summary>
        private void GetRealCompareLogTable()
        {
            // TopNLV 內容清除
            TopNLV.Items.Clear();
            IEnumerable<CompareLog> compareLogs = _logRepo.GetRealCompareLogs();
            int index = 1;

            foreach (var log in compareLogs)
            {
                ListViewItem item = new ListViewItem();
                item.Text = index.ToString();
                item.Tag = log.Folder;

                item.SubItems.Add(log.Folder);
                item.SubItems.Add(log.FileName);
                item.SubItems.Add(log.CreateDate.ToString("yyyy/MM/dd HH:mm:ss"));

                TopNLV.Items.Add(item);
                index++;
            }
        }


        /// <summary>
        /// Toggles the ZoneEye service: Stopped or StopPending leads to a start, which requires a
        /// license; any other state leads to a stop. The label and log entry are written only after
        /// WaitForStatus returns.
        /// </summary>
        private void StartBelteNorService()
        {
            try
            {

                // 第一个服务正在运行的操作
                ServiceController BelteNorServiceChk = new ServiceController("ZoneEye");

                // 等待服务状态变为 Running 或 Stopped，以确保服务完成启动或停止过程
                TimeSpan timeout = TimeSpan.FromMilliseconds(5000); // 设置超时时间为 5 秒

                // Status is read twice here; each read fetches the current state, so it can change
                // between the two comparisons.
                if (BelteNorServiceChk.Status.Equals(ServiceControllerStatus.Stopped) || BelteNorServiceChk.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    if (isNoLicenseThenMsg())
                    {
                        return;
                    }

                    // 止的服务启动
                    BelteNorServiceChk.Start();
                    // If the service does not reach the state within 5 seconds, WaitForStatus
                    // throws System.ServiceProcess.TimeoutException, which lands in the general
                    // catch; the label and log then stay unchanged.
                    BelteNorServiceChk.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    lbl_BelteNorStatus.Text = "檔案即時監控中";

                    // 等待服务状态变为 Running
                    EvnoRio.Utility.WriteLog("000", "【即時監控服務啟動】");

                }
                else
                {
                    //執行中的服務停止
                    BelteNorServiceChk.Stop();
                    BelteNorServiceChk.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    lbl_BelteNorStatus.Text = "即時監控已關閉";


                    // 等待服务状态变为 Stopped
                    EvnoRio.Utility.WriteLog("999", "【即時監控服務停止】");
                }
            }
            catch (InvalidOperationException ex)
            {
                // 当服务不存在或无法访问时捕获异常
                MessageBox.Show("相關服務未安裝!");
            }
            catch (Exception ex)
            {
                MessageBox.Show("" + ex.Message);
            }
        }
        /// <summary>
        /// The login dialog comes first; cancelling leaves the service untouched, and the license
        /// check happens later inside StartBelteNorService only when starting.
        /// </summary>
        private void StartBelteNorBtn_Click(object sender, EventArgs e)
        {
            if (ZoneEye.Module.Utility.ShowLoginForm() == DialogResult.Cancel) return;

            StartBelteNorService();

        }

        /// <summary>
        /// This is the same toggle for ZoneEyePeriod, done inline. It needs a login first and a
        /// license only to start.
        /// </summary>
        private void ProtectStatus_Btn_Click(object sender, EventArgs e)
        {
            if (ZoneEye.Module.Utility.ShowLoginForm() == DialogResult.Cancel) return;

            try
            {
                ServiceController BelteNorPeriodServiceChk = new ServiceController("ZoneEyePeriod");
                TimeSpan timeout = TimeSpan.FromMilliseconds(5000); // 设置超时时间为 5 秒

                if (BelteNorPeriodServiceChk.Status.Equals(ServiceControllerStatus.Stopped) || BelteNorPeriodServiceChk.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    if (isNoLicenseThenMsg())
                    {
                        return;
                    }

                    // 止的服务启动
                    BelteNorPeriodServiceChk.Start();
                    BelteNorPeriodServiceChk.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    lbl_ProtectStatus.Text = "完整性驗證保護中";

                    // 等待服务状态变为 Running
                    EvnoRio.Utility.WriteLog("000", "【完整性驗證服務啟動】");

                }
                else
                {
                    // 执行中的服务停止
                    BelteNorPeriodServiceChk.Stop();
                    BelteNorPeriodServiceChk.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    // This stop text differs from the one the service-check timer writes for a
                    // stopped service, so the label can change at the next 2-minute tick.
                    lbl_ProtectStatus.Text = "完整性驗證已關閉";



                    // 等待服务状态变为 Stopped
                    EvnoRio.Utility.WriteLog("999", "【完整性驗證服務停止】");
                }
            }
            catch (InvalidOperationException ex)
            {
                // 当服务不存在或无法访问时捕获异常
                MessageBox.Show("相關服務未安裝!");
            }
            catch (Exception ex)
            {
                MessageBox.Show("" + ex.Message);
            }

        }

        /// <summary>
        /// This toggles ZoneEyeLogs. Unlike the other two toggles, no login prompt or license check
        /// comes before it, and no timer refreshes lbl_BelteNorLogs, so only this handler changes
        /// that label.
        /// </summary>
        private void BelteNorLogs_Btn_Click(object sender, EventArgs e)
        {
            try
            {
                ServiceController BelteNorLogsServiceChk = new ServiceController("ZoneEyeLogs");
                TimeSpan timeout = TimeSpan.FromMilliseconds(5000); // 设置超时时间为 5 秒

                if (BelteNorLogsServiceChk.Status.Equals(ServiceControllerStatus.Stopped) || BelteNorLogsServiceChk.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    // 止的服务启动
                    BelteNorLogsServiceChk.Start();
                    // The same 5-second limit applies here, and a timeout is reported through the
                    // general catch as the exception message.
                    BelteNorLogsServiceChk.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    lbl_BelteNorLogs.Text = "主機資訊監控中";

                    // 等待服务状态变为 Running
                    EvnoRio.Utility.WriteLog("000", "【主機資訊監控服務啟動】");

                }
                else
                {
                    // 执行中的服务停止
                    BelteNorLogsServiceChk.Stop();
                    BelteNorLogsServiceChk.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    lbl_BelteNorLogs.Text = "主機監控已關閉";



                    // 等待服务状态变为 Stopped
                    EvnoRio.Utility.WriteLog("999", "【主機資訊監控服務停止】");
                }
            }
            catch (InvalidOperationException ex)
            {
                // 当服务不存在或无法访问时捕获异常
                MessageBox.Show("相關服務未安裝!");
            }
            catch (Exception ex)
            {
                MessageBox.Show("" + ex.Message);
            }
        }
    }
}
