/*
 * Part of the settings form, covering protected folders, their excluded subfolders, and the backup
 * and isolation paths. The constructor builds the repositories on one database provider and sets
 * up the list views. Load then fills them and the other settings tabs in a single guarded pass.
 * Each add or delete handler checks the input against the protected list and asks for login again
 * where required. It then writes through a repository, logs the event, reloads the affected list
 * and restarts the services. In these lists, sub-item 1 is the folder name and sub-item 2 the full
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using EvnoRio;
using EvnoRio.DataAccess;
using EvnoRio.Enum;
using EvnoRio.Repositories;
using ZoneEye.Module.Repositories;
using Utility = ZoneEye.Module.Utility;

namespace ZoneEye
{
    public partial class SettingForm : Form
    {
        private const string DataSyncServiceName = "ZoneEyeDataSync";

        private readonly SettingRepository _settingRepo;
        private readonly FolderRepository _folderRepo;
        private readonly ExcludePathRepository _excludePathRepo;
        private readonly SyncSettingRepository _syncSettingRepo;
        private List<ServiceUI> services;
        /// <summary>
        /// One flag is shared by every list set up in ListViewInit, so a column click on any of
        /// them flips the direction used by the next click on any list.
        /// </summary>
        private bool sortAscending = false;

        public SettingForm()
        {
            InitializeComponent();

            // All four repositories share this single provider, built from the global database
            // type and connection string.
            IDatabaseProvider dbProvider = DatabaseFactory.CreateDatabaseProvider(EvnoRio.Utility.DatabaseType, EvnoRio.Utility.ConnectionString);
            _settingRepo = new SettingRepository(dbProvider, EvnoRio.Utility.DatabaseType);
            _folderRepo = new FolderRepository(dbProvider, EvnoRio.Utility.DatabaseType);
            _excludePathRepo = new ExcludePathRepository(dbProvider, EvnoRio.Utility.DatabaseType);
            _syncSettingRepo = new SyncSettingRepository(dbProvider, EvnoRio.Utility.DatabaseType);

            // ListViewInit adds a SEQ column first, which is why handlers read the name at
            // SubItems[1] and the path at SubItems[2].
            ListViewInit(ProtectFolderLV, ("資料夾名稱", 100), ("路徑", 270), ("建立日期", 180));
            ListViewInit(ExcludeFolderLV, ("資料夾名稱", 100), ("排除資料夾", 370));
            ListViewInit(ExcludeFileLV, ("資料夾名稱", 100), ("排除檔案", 370));
            ListViewInit(GlobalExcludeLV, ("資料夾名稱", 100), ("排除檔名", 370));
            IISLogFolderLVInit();
            SectorInfoLVInit();
            InitServices();
            InitHostInfoTabLayout();
            InitDbKeywordTab();
            InitWebLogTab();
            InitRulePackTab();
        }

        private void SettingForm_Load(object sender, EventArgs e)
        {
            // One try covers the whole load. The first failure shows a single message and skips
            // the remaining fields, while the three calls after the block still run.
            try
            {
                GetFolderData();
                // The handler is detached while Checked is set from configuration, so loading the
                // saved value does not run the change logic. The option counts as on only when the
                // stored value is exactly "true", which is also the default.
                chkOnlyAlert.CheckedChanged -= chkOnlyAlert_CheckedChanged;
                chkOnlyAlert.Checked = EvnoRio.Utility.ConfigReader.GetString("System", "OnlyAlertNoRestore", "true") == "true";
                chkOnlyAlert.CheckedChanged += chkOnlyAlert_CheckedChanged;
                LoadBackupPaths();
                GetIISLogsDataTable();

                // Lists only fixed drives that are ready, leaving out removable, network and
                // not-ready drives.
                foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
                    DiskInfoCombo.Items.Add(new DriveInfoDisplay { DisplayText = drive.Name, Value = drive });
                GetDiskTableTable();

                var info = new BasicInfoRepository().GetBasicInfo();
                // Loopback adapters are skipped, and adapters that share a description are listed
                // once.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback && !AdapterCombo.Items.Contains(nic.Description))
                        AdapterCombo.Items.Add(nic.Description);
                // The saved adapter is selected only if it is still present; otherwise nothing is
                // selected.
                if (AdapterCombo.Items.Contains(info.NetAdapter))
                    AdapterCombo.SelectedItem = info.NetAdapter;
                // A null EventIDs list gives an empty field; otherwise the values are joined with
                // commas.
                EventsCodeTxt.Text = string.Join(",", info.EventIDs ?? new int[0]);
                CPUThresholdTxt.Text = info.CpuThreshold.ToString();
                memoryThresholdTxt.Text = info.MemoryThreshold.ToString();
                networkHighThresholdTxt.Text = info.NetworkHighThresholdKBps.ToString();

                var mail = new MailServer();
                SenderNameTxt.Text = mail.SenderName;
                SenderMailTxt.Text = mail.SenderMail;
                SMTPTxt.Text = mail.SMTPHost;
                PortTxt.Text = mail.Port;
                AccountTxt.Text = mail.Account;
                PasswordTxt.Text = mail.Password;
                SSLChk.Checked = mail.EnableSsl;
            }
            catch (Exception ex)
            {
                MessageBox.Show("讀取設定失敗：" + ex.Message, "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            RefreshZipPwdStatus();
            LoadSyncSetting();
            ApplyCentralSyncLicense();
        }

        private void Tabs_Selected(object sender, TabControlEventArgs e)
        {
            // Switching to tabPage3, tabPage4 or tabPage2 reloads that tab's data every time, not
            // only at load.
            if (e.TabPage == tabPage3)
                RefreshAllStatuses();
            else if (e.TabPage == tabPage4)
                GetDiskTableTable();
            else if (e.TabPage == tabPage2)
                RefreshZipPwdStatus();
        }

        private void ListViewInit(ListView lv, params (string text, int width)[] columns)
        {
            // Clears items and columns first, so a second call rebuilds the layout from scratch.
            lv.Items.Clear();
            lv.Columns.Clear();
            lv.View = View.Details;
            lv.Columns.Add("SEQ", 50);
            foreach (var (text, width) in columns)
                lv.Columns.Add(text, width);
            lv.GridLines = true;
            lv.Font = new System.Drawing.Font("微軟正黑體", 12);
            lv.MultiSelect = false;
            lv.FullRowSelect = true;
            lv.HideSelection = false;
            lv.ColumnClick += (o, e) =>
            {
                sortAscending = !sortAscending;
                // Assigning a new comparer makes the list sort at once by the clicked column.
                lv.ListViewItemSorter = new ListViewItemComparer(e.Column, sortAscending);
            };
        }

        private void GetFolderData()
        {
            ProtectFolderLV.Items.Clear();
            // Row numbers restart at 1 on every reload. Tag stores the folder name.
            int seq = 1;
            foreach (var folder in _folderRepo.GetAllFolders())
            {
                ListViewItem li = new ListViewItem(seq++.ToString()) { Tag = folder.Folder };
                li.SubItems.Add(folder.Folder);
                li.SubItems.Add(folder.Path);
                li.SubItems.Add(folder.CreateDate.ToString("yyyy/MM/dd HH:mm:ss"));
                ProtectFolderLV.Items.Add(li);
            }
        }

        private void GetData4ExcludeLV(string folder, string path, ListView lv, ExcludeItemType itemType)
        {
            lv.Items.Clear();
            int seq = 1;
            foreach (var exclude in _excludePathRepo.GetExcludePaths((int)itemType, folder, path))
            {
                // Here Tag holds the exclusion record's id, unlike the protected list, where it
                // holds the folder name.
                ListViewItem li = new ListViewItem(seq++.ToString()) { Tag = exclude.Id };
                li.SubItems.Add(exclude.Folder);
                li.SubItems.Add(exclude.FilePath);
                lv.Items.Add(li);
            }
        }

        private void LoadBackupPaths()
        {
            var setting = _settingRepo.GetSetting();
            // A missing settings row gives empty text boxes, and the labels then show --- for
            // blank paths.
            BackPathTxt.Text = setting?.BackupPath ?? "";
            IsolationPathTxt.Text = setting?.IsolationPath ?? "";
            BackPathLbl.Text = string.IsNullOrWhiteSpace(BackPathTxt.Text) ? "---" : BackPathTxt.Text;
            IsolationPathLbl.Text = string.IsNullOrWhiteSpace(IsolationPathTxt.Text) ? "---" : IsolationPathTxt.Text;
        }

        /// <summary>UNC 路徑或網路磁碟機上的路徑。</summary>
        private bool PathIsNetworkPath(string path)
        {
            // UNC paths in either slash style count as network paths without touching the file
            // system.
            if (path.StartsWith(@"\\") || path.StartsWith("//"))
                return true;
            try
            {
                // A relative path resolves against the current directory, and a mapped drive such
                // as Z:\ reports Network. Any error from a malformed path or a missing drive
                // returns false, so the path is then treated as local.
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).DriveType == DriveType.Network;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #region 備份與隔離

        private void BackPathBtn_Click(object sender, EventArgs e)
        {
            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
                BackPathTxt.Text = folderBrowserDialog1.SelectedPath;
        }

        private void IsolationPathBtn_Click(object sender, EventArgs e)
        {
            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
                IsolationPathTxt.Text = folderBrowserDialog1.SelectedPath;
        }

        private void btnBackupSave_Click(object sender, EventArgs e)
        {
            // Both paths are required before validation. They are checked against the paths in
            // column 2 of the protected list as currently shown.
            if (string.IsNullOrWhiteSpace(BackPathTxt.Text) || string.IsNullOrWhiteSpace(IsolationPathTxt.Text))
            {
                MessageBox.Show("請設定備份資料夾及隔離資料夾", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            var check = SettingValidator.ValidatePaths(BackPathTxt.Text, IsolationPathTxt.Text,
                ProtectFolderLV.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text));
            if (!check.IsValid)
            {
                MessageBox.Show(check.ErrorText, "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            try
            {
                _settingRepo.UpdateBackupAndIsolationPaths(BackPathTxt.Text, IsolationPathTxt.Text);
                // Reloads from storage so the labels show what was actually saved.
                LoadBackupPaths();
                MessageBox.Show("儲存成功!");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        #endregion

        #region 防護資料夾

        private void ProtectionPathBtn_Click(object sender, EventArgs e)
        {
            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                ProtectionPathTxt.Text = folderBrowserDialog1.SelectedPath;
                // A path already in the protected list is rejected when picked, and the text box
                // is cleared.
                if (CheckListViewDuplicate(ProtectFolderLV, 2, ProtectionPathTxt.Text))
                {
                    MessageBox.Show("您所選擇的資料夾已經存在，請重新選擇");
                    ProtectionPathTxt.Text = "";
                }
            }
        }

        private void 防護資料夾設定_新增_Click(object sender, EventArgs e)
        {
            string path = ProtectionPathTxt.Text;
            if (string.IsNullOrWhiteSpace(path))
            {
                MessageBox.Show("請先選擇資料夾", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // DirectoryInfo.Parent is null only for a root such as C:\, so drive roots are
            // refused.
            if (new DirectoryInfo(path).Parent == null)
            {
                MessageBox.Show("不可選擇根目錄，請重新選擇", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (CheckListViewDuplicate(ProtectFolderLV, 2, path))
            {
                MessageBox.Show("您所選擇的資料夾已經存在，請重新選擇");
                return;
            }
            // Nesting is refused in both directions. matchParent true means the new folder lies
            // under matchPath; otherwise it contains matchPath.
            if (IsSubdirectoryInListView(ProtectFolderLV, 2, path, out bool? matchParent, out string matchPath))
            {
                MessageBox.Show((matchParent == true ? "您所選擇的資料夾位於已防護的資料夾之下：" : "您所選擇的資料夾包含已防護的資料夾：")
                    + matchPath + "，請重新選擇", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (PathIsNetworkPath(path))
            {
                MessageBox.Show("您所選擇的資料夾為遠端主機，請選擇本機資料夾");
                return;
            }
            var setting = _settingRepo.GetSetting();
            // Backup and isolation paths come from the saved settings, not from the text boxes in
            // the backup section, so unsaved edits there are not considered.
            var check = SettingValidator.ValidateProtectPath(path, setting?.BackupPath, setting?.IsolationPath, null);
            if (!check.IsValid)
            {
                MessageBox.Show(check.ErrorText, "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                // The stored folder name is the last path segment; for example, D:\web\site gives
                // site.
                _folderRepo.InsertFolder(new DirectoryInfo(path).Name, path);
                EvnoRio.Utility.WriteLog(EventCode.ProtectPathAdded, "【新增防護資料夾】：" + path);
                ProtectionPathTxt.Text = "";
                GetFolderData();
                // Services are restarted after each change to the protection lists.
                Utility.RestartServices();
                MessageBox.Show("新增防護資料夾後，請務必重新產生數位指紋，以確保系統比對正確！");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btnProtectFolderDelete_Click(object sender, EventArgs e)
        {
            if (ProtectFolderLV.SelectedIndices.Count == 0)
            {
                MessageBox.Show("請選擇要刪除的防護資料夾");
                return;
            }
            // Removing protection requires logging in again. Cancelling stops before the
            // confirmation prompt.
            if (Utility.ShowLoginForm() == DialogResult.Cancel)
                return;
            if (MessageBox.Show("確定刪除", "資訊", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;

            // The name and path come from the selected row, not from the text box.
            string folder = ProtectFolderLV.Items[ProtectFolderLV.SelectedIndices[0]].SubItems[1].Text;
            string path = ProtectFolderLV.Items[ProtectFolderLV.SelectedIndices[0]].SubItems[2].Text;
            try
            {
                _folderRepo.DeleteFolder(folder, path);
                EvnoRio.Utility.WriteLog(EventCode.ProtectPathRemoved, "【刪除防護資料夾】：" + path);
                GetFolderData();
                // All three exclusion lists are emptied, so none of them keeps showing rows from
                // before the deletion.
                ExcludeFolderLV.Items.Clear();
                ExcludeFileLV.Items.Clear();
                GlobalExcludeLV.Items.Clear();
                Utility.RestartServices();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void 防護資料夾_新增排除資料夾_Click(object sender, EventArgs e)
        {
            if (ProtectFolderLV.SelectedItems.Count <= 0)
            {
                MessageBox.Show("請先選擇一個防護資料夾", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (Utility.ShowLoginForm() == DialogResult.Cancel)
                return;

            string folder = ProtectFolderLV.Items[ProtectFolderLV.SelectedIndices[0]].SubItems[1].Text;
            string protectFolderPath = ProtectFolderLV.Items[ProtectFolderLV.SelectedIndices[0]].SubItems[2].Text;
            // The browser opens at the protected folder so the pick starts inside it.
            folderBrowserDialog1.SelectedPath = protectFolderPath;
            if (folderBrowserDialog1.ShowDialog() != DialogResult.OK)
                return;

            string path = folderBrowserDialog1.SelectedPath;
            // The pick must be a strict subfolder. The folder itself is rejected even with a
            // trailing slash or different case, for example D:\Site\ against D:\site.
            if (!EvnoRio.Utility.IsSubdirectory(protectFolderPath, path)
                || string.Equals(Path.GetFullPath(path).TrimEnd('\\', '/'), Path.GetFullPath(protectFolderPath).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("排除資料夾必須為防護資料夾之子目錄，請重新選擇", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (CheckListViewDuplicate(ExcludeFolderLV, 2, path))
            {
                MessageBox.Show("您所選擇的資料夾已經排除過，請重新選擇");
                return;
            }
            // Nested exclusions are refused in both directions, as for protected folders.
            if (IsSubdirectoryInListView(ExcludeFolderLV, 2, path, out bool? matchParent, out string matchPath))
            {
                MessageBox.Show((matchParent == true ? "您所選擇的資料夾位於已排除的資料夾之下：" : "您所選擇的資料夾包含已排除的資料夾：")
                    + matchPath + "，請重新選擇", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                // The exclusion is stored under the protected folder's name, with the chosen full
                // path.
                _excludePathRepo.InsertExcludePath(folder, path);
                EvnoRio.Utility.WriteLog(EventCode.ExcludeFolderAdded, "【新增排除資料夾】：" + path);
                // Reloads only folder-type exclusions, for the protected folder used in the
                // insert.
                GetData4ExcludeLV(folder, protectFolderPath, ExcludeFolderLV, ExcludeItemType.Folder);
                Utility.RestartServices();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            // This line is outside the try, so the reminder also appears when the insert failed.
            MessageBox.Show("設定完排除規則後，請務必重新產生數位指紋，以確保系統比對正確！");
        }

        private void 防護資料夾_刪除排除資料夾_Click(object sender, EventArgs e)
        {
            if (ExcludeFolderLV.SelectedIndices.Count == 0)
            {
                MessageBox.Show("請選擇要刪除的資料夾");
                return;
            }
            if (Utility.ShowLoginForm() == DialogResult.Cancel)
                return;
            if (MessageBox.Show("確定刪除", "資訊", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;

            string folder = ExcludeFolderLV.Items[ExcludeFolderLV.SelectedIndices[0]].SubItems[1].Text;
            string path = ExcludeFolderLV.Items[ExcludeFolderLV.SelectedIndices[0]].SubItems[2].Text;
            try
            {
                // Deletion is keyed by the name and path taken from the selected exclusion row.
                _excludePathRepo.DeleteExcludePath(folder, path);
                EvnoRio.Utility.WriteLog(EventCode.ExcludeFolderRemoved, "【刪除排除資料夾】：" + path);
                // The reload reads the protected folder row that is currently selected, so it
                // relies on that row still being selected.
                GetData4ExcludeLV(ProtectFolderLV.Items[ProtectFolderLV.SelectedIndices[0]].SubItems[1].Text, ProtectFolderLV.Items[ProtectFolderLV.SelectedIndices[0]].SubItems[2].Text, ExcludeFolderLV, ExcludeItemType.Folder);
                Utility.RestartServices();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            MessageBox.Show("設定完排除規則後，請務必重新產生數位指紋，以確保系統比對正確！");
        }

        #endregion
    }
}
