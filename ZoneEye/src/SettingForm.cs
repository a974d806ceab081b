/*
 * Holds the settings form's handlers for IIS log folders, disk space alerts, Windows services, the
 * mail server, the login password and exclusion lists. Most sections share one cycle: a click
 * handler validates the input, packs it into Dapper DynamicParameters and calls a method on
 * _settingRepo or _excludePathRepo. It then reloads the matching ListView from the repository, so
 * the grid mirrors the stored rows. Duplicate checks read what the ListView currently shows, which
 * is why every write is followed by a reload. The column-click handlers share the sortAscending
 * field, so a click on either list flips one common sort direction.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using EvnoRio;
using ZoneEye.Module.Repositories;

namespace ZoneEye
{
    public partial class SettingForm : Form
    {
        #region IIS LOG

        /// <summary>
        /// Rebuilds the IIS log folder grid from scratch: it clears the rows and columns, then
        /// defines four columns whose order the other handlers rely on. Column 0 is the running
        /// sequence, 1 the folder name, 2 the full path and 3 the creation date. The duplicate
        /// check and the delete handler both read column 2 by index.
        /// </summary>
        private void IISLogFolderLVInit()
        {
            IISLogFolderLV.HideSelection = false;
            IISLogFolderLV.Items.Clear();
            IISLogFolderLV.Columns.Clear();
            IISLogFolderLV.View = View.Details;
            IISLogFolderLV.Columns.Add("SEQ", 50);
            IISLogFolderLV.Columns.Add("資料夾名稱", 100);
            IISLogFolderLV.Columns.Add("路徑", 300);
            IISLogFolderLV.Columns.Add("建立日期", 180);
            IISLogFolderLV.GridLines = true;
            IISLogFolderLV.Font = new System.Drawing.Font("微軟正黑體", 12);
            IISLogFolderLV.MultiSelect = false;
            IISLogFolderLV.FullRowSelect = true;
            IISLogFolderLV.HideSelection = false;
            // The handler is added with +=, so each further call to this init method adds the same
            // handler again, and one header click then flips the sort direction once per
            // subscription.
            IISLogFolderLV.ColumnClick += new ColumnClickEventHandler(IISLogFolderLVColumnClick);
        }

        /// <summary>
        /// Flips the shared sortAscending flag and installs a new comparer for the clicked column.
        /// Setting ListViewItemSorter makes the ListView sort right away, so the first click sorts
        /// ascending and the next click on any column sorts descending.
        /// </summary>
        private void IISLogFolderLVColumnClick(object o, ColumnClickEventArgs e)
        {
            if (!sortAscending)
            {
                sortAscending = true;
            }
            else
            {
                sortAscending = false;
            }
            this.IISLogFolderLV.ListViewItemSorter = new ListViewItemComparer(e.Column, sortAscending);
        }

        /// <summary>
        /// Refills the folder grid from _settingRepo.GetAllLogFolderTable, numbering the rows 1, 2,
        /// 3 in the order the repository returns them. The SEQ text is only a display counter and
        /// is not stored.
        /// </summary>
        private void GetIISLogsDataTable()
        {
            this.IISLogFolderLV.Items.Clear();
            var logTables = _settingRepo.GetAllLogFolderTable();
            var seq = 1;
            foreach (var table in logTables)
            {
                ListViewItem li = new ListViewItem();
                li.Text = seq.ToString();
                // The Tag holds the folder name, while deletion and the duplicate check use the
                // path text in column 2.
                li.Tag = table.Folder;
                li.SubItems.Add(table.Folder);
                li.SubItems.Add(table.Path);
                li.SubItems.Add(table.CreateDate.ToString("yyyy/MM/dd hh:mm:ss"));
                IISLogFolderLV.Items.Add(li);
                seq++;
            }
        }

        /// <summary>
        /// Only fills the path box from the folder browser and does not save. It checks for a
        /// duplicate early so the user is told at once; the save button repeats the check because
        /// the box can also be typed into.
        /// </summary>
        private void IISLogsPathBtn_Click(object sender, EventArgs e)
        {
            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                IISLogsPathTxt.Text = folderBrowserDialog1.SelectedPath;
                var IISLogsPath = IISLogsPathTxt.Text;
                // Compares the selected path with column 2 (the path) of every listed row,
                // ignoring case, so "D:\Logs" and "d:\logs" count as the same folder.
                if (CheckListViewDuplicate(IISLogFolderLV, 2, IISLogsPath))
                {
                    MessageBox.Show("您所選擇的資料夾已經存在，請重新選擇");
                    IISLogsPathTxt.Text = "";
                    return;
                }
            }
        }

        /// <summary>
        /// Saves a local folder as an IIS log source. It requires a non-blank path that is not
        /// already listed and that PathIsNetworkPath does not report as a network path. It stores
        /// the folder name, the full path and a timestamp, then reloads the grid.
        /// </summary>
        private void IISLogsPathSaveBtn_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(IISLogsPathTxt.Text))
            {
                // DirectoryInfo.Name gives the last path segment, for example "D:\Logs\W3SVC1"
                // gives "W3SVC1", which is stored as Folder.
                var folderName = new DirectoryInfo(IISLogsPathTxt.Text).Name;
                // The duplicate test comes before the network-path test, so a listed network path
                // reports as a duplicate.
                if (CheckListViewDuplicate(IISLogFolderLV, 2, IISLogsPathTxt.Text))
                {
                    MessageBox.Show("您所選擇的資料夾已經存在，請重新選擇");
                    return;
                }
                else if (PathIsNetworkPath(IISLogsPathTxt.Text))
                {
                    MessageBox.Show("您所選擇的資料夾為遠端主機，請選擇本機資料夾");
                    return;
                }

                try
                {
                    var parameters = new DynamicParameters();
                    parameters.Add("Folder", folderName);
                    parameters.Add("Path", IISLogsPathTxt.Text);
                    // The timestamp is sent as a 24-hour "yyyy-MM-dd HH:mm:ss" string;
                    // GetIISLogsDataTable reads it back as CreateDate for display.
                    parameters.Add("CreateDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    _settingRepo.IISLogsPathAdd(parameters);
                    // Reloading after the insert puts the new row in the grid, so a second save of
                    // the same path is caught by the duplicate check.
                    GetIISLogsDataTable();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            else
            {
                MessageBox.Show("請先選擇資料夾", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Deletes the selected folder after a Yes/No confirmation, then reloads the grid. With
        /// nothing selected it only shows an error.
        /// </summary>
        private void btnIISLogDelete_Click(object sender, EventArgs e)
        {
            if (IISLogFolderLV.SelectedIndices.Count > 0)
            {
                var check = MessageBox.Show("確定刪除", "資訊", MessageBoxButtons.YesNo);
                if (check.Equals(DialogResult.Yes))
                {
                    try
                    {
                        var parameters = new DynamicParameters();
                        // The path in column 2 is the delete key, so matching of stored rows is by
                        // path, not by the folder name in the Tag. MultiSelect is off, so index 0
                        // is the only selection.
                        parameters.Add("Path", IISLogFolderLV.Items[IISLogFolderLV.SelectedIndices[0]].SubItems[2].Text);
                        _settingRepo.IISLogsPathDelete(parameters);
                        GetIISLogsDataTable();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            }
            else
            {
                MessageBox.Show("請選擇要刪除的資料夾", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Scans every row in the given ListView and returns true on the first row whose chosen
        /// column matches ComparerPath ordinally, ignoring case. An empty list returns false.
        /// ColumnIndex must exist on every row, or the SubItems indexer throws.
        /// </summary>
        private bool CheckListViewDuplicate(ListView CheckListView, int ColumnIndex, string ComparerPath)
        {
            foreach (var itemObj in CheckListView.Items)
            {
                if (((ListViewItem)itemObj).SubItems[ColumnIndex].Text.Equals(ComparerPath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// 檢查ListView中是否存在目標路徑的父目錄或子目錄
        /// </summary>
        /// <param name="CheckListView">要檢查的ListView</param>
        /// <param name="ColumnIndex">要比較的欄位索引</param>
        /// <param name="ComparerPath">目標路徑</param>
        /// <param name="matchParent">回傳是否為父目錄（true）或子目錄（false）</param>
        /// <param name="matchPath">回傳衝突的路徑</param>
        /// <returns>若存在父目錄或子目錄則回傳 true</returns>
        private bool IsSubdirectoryInListView(ListView CheckListView, int ColumnIndex, string ComparerPath, out bool? matchParent, out string matchPath)
        {
            matchPath = null;
            matchParent = null;

            foreach (var itemObj in CheckListView.Items)
            {
                string existingPath = ((ListViewItem)itemObj).SubItems[ColumnIndex].Text;

                // 是否為父目錄 || 是否為子目錄
                if (Utility.IsSubdirectory(existingPath, ComparerPath) ||
                    Utility.IsSubdirectory(ComparerPath, existingPath))
                {
                    matchParent = Utility.IsSubdirectory(existingPath, ComparerPath);
                    matchPath = existingPath;
                    return true;
                }
            }

            return false;
        }

        #endregion IIS LOG

        #region DiskInfo

        /// <summary>
        /// Sets up the disk alert grid with five columns. Column 1 holds the drive name that the
        /// save and delete handlers compare and send, and columns 3 and 4 hold free and total space
        /// in MB.
        /// </summary>
        private void SectorInfoLVInit()
        {
            DiskInfoLV.HideSelection = false;
            DiskInfoLV.Items.Clear();
            DiskInfoLV.Columns.Clear();
            DiskInfoLV.View = View.Details;
            DiskInfoLV.Columns.Add("SEQ", 50);
            DiskInfoLV.Columns.Add("監控磁區", 100);
            DiskInfoLV.Columns.Add("告警容量(MB)", 150);
            DiskInfoLV.Columns.Add("可用容量(MB)", 150);
            DiskInfoLV.Columns.Add("總容量(MB)", 150);
            DiskInfoLV.GridLines = true;
            DiskInfoLV.Font = new System.Drawing.Font("微軟正黑體", 12);
            DiskInfoLV.MultiSelect = false;
            DiskInfoLV.FullRowSelect = true;
            DiskInfoLV.HideSelection = false;
            DiskInfoLV.ColumnClick += new ColumnClickEventHandler(SectorInfoLVColumnClick);
        }

        /// <summary>
        /// Works like IISLogFolderLVColumnClick and toggles the same sortAscending field, so
        /// sorting one grid changes the direction the other grid gets next.
        /// </summary>
        private void SectorInfoLVColumnClick(object o, ColumnClickEventArgs e)
        {
            if (!sortAscending)
            {
                sortAscending = true;
            }
            else
            {
                sortAscending = false;
            }
            this.DiskInfoLV.ListViewItemSorter = new ListViewItemComparer(e.Column, sortAscending);
        }


        private void GetSectorInfoDataTable()
        {
            this.IISLogFolderLV.Items.Clear();
            using (SqlConnection Scon = new SqlConnection(Utility.ConnectionString))
            {
                Scon.Open();
                SqlCommand Scmd = Scon.CreateCommand();
                Scmd.CommandText = "SELECT * FROM LogFolderTable ORDER BY CreateDate DESC";
                using (SqlDataReader Sdr = Scmd.ExecuteReader())
                {
                    var seq = 1;
                    while (Sdr.Read())
                    {
                        ListViewItem li = new ListViewItem();
                        li.Text = seq.ToString();
                        li.Tag = Sdr["Folder"].ToString();
                        li.SubItems.Add(Sdr["Folder"].ToString());
                        li.SubItems.Add(Sdr["Path"].ToString());
                        li.SubItems.Add(Convert.ToDateTime(Sdr["CreateDate"]).ToString("yyyy/MM/dd hh:mm:ss"));
                        IISLogFolderLV.Items.Add(li);
                        seq++;
                    }
                }

            }
        }
        #endregion DiskInfo

        #region

        /// <summary>
        /// Toggles the BelteNor service. A stopped or stop-pending service is started, and any
        /// other status, including running or start-pending, is stopped. Each path then waits up to
        /// 5 seconds for the target status before it updates the status label.
        /// </summary>
        private void ServiceSetBtn01_Click(object sender, EventArgs e)
        {
            try
            {
                ServiceController service = new ServiceController("BelteNor");
                var timeout = TimeSpan.FromMilliseconds(5000);
                // StopPending counts as stopped here, so a service in the middle of stopping gets
                // a Start call instead of a second Stop.
                if (service.Status.Equals(ServiceControllerStatus.Stopped) || service.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    service.Start();
                    // WaitForStatus throws System.ServiceProcess.TimeoutException when the status
                    // is not reached within the timeout. The catch below shows the message and the
                    // label keeps its old text.
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    lbl_BelteNorStatus.Text = "檔案即時監控中";
                }
                else
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    lbl_BelteNorStatus.Text = "即時監控已關閉";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Runs sc.exe three times to delete the ZoneEye, ZoneEyePeriod and ZoneEyeLogs services.
        /// Process.Start returns without waiting, so the three deletions run in parallel and their
        /// results are neither checked nor shown.
        /// </summary>
        private void DelServiceBtn_Click(object sender, EventArgs e)
        {
            Process.Start("C:\\Windows\\system32\\sc.exe", "delete ZoneEye");
            Process.Start("C:\\Windows\\system32\\sc.exe", "delete ZoneEyePeriod");
            Process.Start("C:\\Windows\\system32\\sc.exe", "delete ZoneEyeLogs");
        }

        private void CreateServiceBtn_Click(object sender, EventArgs e)
        {
            // The installed layout and the sc.exe call live in ServiceRegistrar, which registers only the missing services.
            Module.ServiceRegistrar.EnsureRegistered("建立服務按鈕");
        }

        /// <summary>
        /// Applies the same start/stop decision as ServiceSetBtn01_Click to BelteNor, but it does
        /// not wait for the new status, update the label or catch exceptions.
        /// </summary>
        private void ActiveServiceBtn_Click(object sender, EventArgs e)
        {
            ServiceController service = new ServiceController("BelteNor");
            if (service.Status.Equals(ServiceControllerStatus.Stopped) || service.Status.Equals(ServiceControllerStatus.StopPending))
            {
                service.Start();
            }
            else
            {
                service.Stop();
            }

        }
        #endregion 
        /// <summary>
        /// Adds a free-space alert for the drive chosen in the combo box. It needs a drive, a
        /// whole-number threshold above zero, and a drive that is not already listed. It saves the
        /// drive name, the volume label and the threshold, then reloads the grid.
        /// </summary>
        private void btnDiskAlertSave_Click(object sender, EventArgs e)
        {
            if (DiskInfoCombo.SelectedIndex > -1 && !string.IsNullOrWhiteSpace(FireLine.Text))
            {
                // TryParse rejects text such as "abc", "1.5" or values beyond the int range, and
                // the check rejects "0" and "-5"; "500" passes. The original text, not the parsed
                // number, is what gets stored.
                if (!int.TryParse(FireLine.Text, out int result) || result <= 0)
                {
                    MessageBox.Show("空間容量必須要填入大於0的數字", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                var selectedItem = DiskInfoCombo.SelectedItem.ToString();
                // The combo items are DriveInfoDisplay wrappers whose Value is the DriveInfo. Its
                // Name, such as "C:\", is the key used for storage and matching.
                var selectedDriveInfo = ((DriveInfoDisplay)DiskInfoCombo.SelectedItem).Value;
                // Matches drives by an exact, case-sensitive comparison against column 1, which
                // GetDiskTableTable fills from the stored Subject.
                foreach (var item in DiskInfoLV.Items)
                {
                    if (((ListViewItem)item).SubItems[1].Text == selectedDriveInfo.Name)
                    {
                        MessageBox.Show("已設定此磁區", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }

                try
                {
                    var parameters = new DynamicParameters();
                    parameters.Add("Subject", selectedDriveInfo.Name);
                    parameters.Add("Label", selectedDriveInfo.VolumeLabel);
                    parameters.Add("FireLine", FireLine.Text);
                    _settingRepo.DiskInfoAdd(parameters);
                    GetDiskTableTable();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            else
            {
                MessageBox.Show("請選擇空間及填寫容量", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Rebuilds the disk alert grid. It reads fixed, ready drives once into a dictionary keyed
        /// by drive name, then adds each stored alert with its threshold and, when the drive is
        /// present, its current free and total space.
        /// </summary>
        private void GetDiskTableTable()
        {
            DiskInfoLV.Items.Clear();
           
            // 建立當前系統磁碟快照（僅含固定磁碟）
            var systemDrives = new Dictionary<string, DriveInfo>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Drives that are not ready, for example a removable drive without media, are
                // skipped because reading their size throws. Stored alerts for them therefore fall
                // into the N/A branch.
                if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                {
                    systemDrives[drive.Name] = drive;
                }
            }
            var logTables = _settingRepo.GetAllDiskTables();
            int seq = 1;
            foreach (var table in logTables)
            {
                var diskName = table.Subject;

                var li = new ListViewItem
                {
                    Text = seq.ToString(),
                    Tag = diskName
                };
                li.SubItems.Add(diskName);
                li.SubItems.Add(table.FireLine.ToString());

                // The lookup needs the stored Subject to equal DriveInfo.Name exactly, for example
                // "C:\". That holds for rows saved by btnDiskAlertSave_Click, which stores that
                // same Name.
                if (systemDrives.TryGetValue(diskName, out var driveInfo))
                {
                    // The byte counts are long, and integer division by 1,048,576 truncates to
                    // whole MB: 5,368,709,120 free bytes show as 5120, and 1,572,863 bytes show as
                    // 1.
                    li.SubItems.Add($"{driveInfo.TotalFreeSpace / (1024 * 1024)}");
                    li.SubItems.Add($"{driveInfo.TotalSize / (1024 * 1024)}");
                }
                else
                {
                    li.SubItems.Add("N/A");
                    li.SubItems.Add("N/A");
                    li.SubItems.Add("N/A");
                }

                DiskInfoLV.Items.Add(li);
                seq++;
            }
        }

        /// <summary>
        /// Writes the checkbox state to the OnlyAlertNoRestore key in the System section of the
        /// config each time it changes, so the setting is stored without a separate save button.
        /// </summary>
        private void chkOnlyAlert_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                EvnoRio.Utility.ConfigReader.SetValue("System", "OnlyAlertNoRestore", chkOnlyAlert.Checked ? "true" : "false");
                Console.WriteLine($"已即時更新 OnlyAlertNoRestore 為 {chkOnlyAlert.Checked}");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Deletes the selected disk alert after a Yes/No confirmation, keyed by the drive name in
        /// column 1, then reloads the grid. When nothing is selected it does nothing.
        /// </summary>
        private void btnDiskAlertDelete_Click(object sender, EventArgs e)
        {
            if (DiskInfoLV.SelectedIndices.Count > 0)
            {
                var check = MessageBox.Show("確定刪除", "資訊", MessageBoxButtons.YesNo);
                if (check.Equals(DialogResult.Yes))
                {
                    try
                    {
                        var parameters = new DynamicParameters();
                        parameters.Add("Subject", DiskInfoLV.Items[DiskInfoLV.SelectedIndices[0]].SubItems[1].Text);
                        _settingRepo.DiskInfoDelete(parameters);
                        GetDiskTableTable();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
                
            }

        }

        #region EmailSetting

        /// <summary>
        /// Sends a test mail to the address in TestMailTxt through Utility.MailTo and asks the user
        /// to check the inbox. Sending errors are shown and also written to the console.
        /// </summary>
        private void btnMailTest_Click(object sender, EventArgs e)
        {
            if (TestMailTxt.Text == "")
            {
                MessageBox.Show("請填入收信信箱");
                return;
            }
            // The only format check is the presence of an "@". Any further address validation
            // happens inside the mail call.
            if (TestMailTxt.Text.IndexOf("@") == -1)
            {
                MessageBox.Show("請填入正確的信箱格式");
                return;
            }

            try
            {

                // A new MailServer instance is passed to MailTo, so the test uses whatever that
                // type holds when created, not the values still being edited in this tab.
                MailServer d = new MailServer();
                Utility util = new Utility();
                util.MailTo(d, TestMailTxt.Text, "測試信件", "測試OK");
                MessageBox.Show("請至信箱中查看是否有收到信件");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Console.WriteLine(ex.Message);
            }

        }

        /// <summary>
        /// Stores the mail server settings through _settingRepo.EmailServerSave. Sender address,
        /// SMTP host, port and sender name must be non-empty, and they are checked in that order
        /// with a return on the first one missing. Account and password may stay empty.
        /// </summary>
        private void btnMailSave_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(SenderMailTxt.Text))
            {
                MessageBox.Show("請填寫寄信電子郵件");
                return;
            }
            if (string.IsNullOrEmpty(SMTPTxt.Text))
            {
                MessageBox.Show("請設定寄信伺服器");
                return;
            }
            if (string.IsNullOrEmpty(PortTxt.Text))
            {
                MessageBox.Show("請填寫Port");
                return;
            }
            if (string.IsNullOrEmpty(SenderNameTxt.Text))
            {
                MessageBox.Show("請填寫寄信者名稱");
                return;
            }
            var parameters = new DynamicParameters();
            parameters.Add("SenderName", SenderNameTxt.Text);
            parameters.Add("SenderMail", SenderMailTxt.Text);
            parameters.Add("SMTPHost", SMTPTxt.Text);
            parameters.Add("Port", PortTxt.Text);
            parameters.Add("Account", AccountTxt.Text);
            parameters.Add("Password", PasswordTxt.Text);
            // Port is sent as raw text and is not parsed here; EnableSsl is sent as a bool.
            parameters.Add("EnableSsl", SSLChk.Checked);

            _settingRepo.EmailServerSave(parameters);
            MessageBox.Show("儲存成功!");

        }
        #endregion

        private void btnHostInfoSave_Click(object sender, EventArgs e)
        {
            SaveHostInfoFromTab();
        }

        /// <summary>
        /// Resets the stored password after a Yes/No prompt. The current login password in
        /// txbLoginPwd must pass Module.Utility.IsLoginSuccess, and the key it returns is passed to
        /// ResetPassword. Any exception is replaced by a generic message.
        /// </summary>
        private void btnPwdReset_Click(object sender, EventArgs e)
        {
            string messageBoxText = "是否重置密碼？";
            string caption = "重置密碼提示";
            MessageBoxButtons button = MessageBoxButtons.YesNo;
            MessageBoxIcon icon = MessageBoxIcon.Question;
            if (MessageBox.Show(messageBoxText, caption, button, icon) == DialogResult.Yes)
            {
                try
                {
                    bool isMatched = Module.Utility.IsLoginSuccess(txbLoginPwd.Text, out string key);
                    if (isMatched)
                    {
                        // The login field is cleared only after a successful reset, so a failed
                        // attempt keeps the typed text for a retry.
                        _settingRepo.ResetPassword(key);
                        MessageBox.Show("重置密碼成功!\n" +
                                        "預設密碼安全性低，建議盡快修改為高強度密碼。", "訊息");
                        txbLoginPwd.Text = "";
                    }
                    else
                    {
                        MessageBox.Show("驗證失敗：登入密碼錯誤!");
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("重置密碼失敗：發生意外錯誤，請與軟體廠商聯繫!");
                }
            }
        }

        /// <summary>
        /// Checks the new password when the field loses focus, passing 12 and 64 to
        /// IsPasswordValid. A blank field is skipped, so tabbing through an empty box raises no
        /// error.
        /// </summary>
        private void txbNewPwd_Leave(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txbNewPwd.Text))
            {
                return;
            }
            if (!EvnoRio.Utility.IsPasswordValid(txbNewPwd.Text, 12, 64))
            {
                MessageBox.Show("新密碼不符合碼設定規則", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Toggles whether the new password is shown. A PasswordChar of '\0' shows plain text, so a
        /// null or whitespace mask switches to '*' and any other mask switches back to '\0'.
        /// </summary>
        private void picShowPwd_Click(object sender, EventArgs e)
        {
            if (char.IsWhiteSpace(txbNewPwd.PasswordChar) || txbNewPwd.PasswordChar == '\0')
            {
                txbNewPwd.PasswordChar = '*';
            }
            else
            {
                txbNewPwd.PasswordChar = '\0';
            }

        }

        /// <summary>
        /// Each hover creates a new ToolTip and attaches the hint to picShowPwd.
        /// </summary>
        private void picShowPwd_MouseHover(object sender, EventArgs e)
        {
            var toolTip = new ToolTip();
            toolTip.SetToolTip(picShowPwd, "顯示或隱藏密碼");
        }

        /// <summary>
        /// Changes the password in two checks: the new password must pass IsPasswordValid(12, 64),
        /// then the current login password must pass IsLoginSuccess, whose returned key goes to
        /// ChangePwd together with the new text. Both fields are cleared only on success.
        /// </summary>
        private void btnPwdEdit_Click(object sender, EventArgs e)
        {
            if (!EvnoRio.Utility.IsPasswordValid(txbNewPwd.Text, 12, 64))
            {
                MessageBox.Show("新密碼不符合密碼設定規則：12～64 碼，須同時包含英文大寫、英文小寫、數字及符號，不可含空白與中文。",
                                "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            try
            {
                bool isMatched = Module.Utility.IsLoginSuccess(txbLoginPwd.Text, out string key);
                if (isMatched)
                {
                    var mixedPassword = txbNewPwd.Text;
                    _settingRepo.ChangePwd(mixedPassword, key);
                    MessageBox.Show("修改密碼成功!", "訊息");
                    txbLoginPwd.Text = "";
                    txbNewPwd.Text = "";
                }
                else
                {
                    MessageBox.Show("驗證失敗：登入密碼錯誤!");
                }

            }
            catch (Exception)
            {
                MessageBox.Show("修改密碼失敗：發生意外錯誤，請與軟體廠商聯繫!");
            }
        }

        /// <summary>
        /// Keeps the exclusion lists tied to the selected protected folder. With no selection both
        /// exclude buttons are disabled and the folder and file lists are cleared. With a
        /// selection, the folder-level, file-level and global exclusion lists are each reloaded for
        /// that folder's name (column 1) and path (column 2).
        /// </summary>
        private void ProtectFolderLV_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (ProtectFolderLV.SelectedIndices.Count == 0)
            {
                防護資料夾_新增排除資料夾.Enabled = false;
                this.btnAddExcludeFile.Enabled = false;
                ExcludeFolderLV.Items.Clear();
                ExcludeFileLV.Items.Clear();
                return;
            }
            防護資料夾_新增排除資料夾.Enabled = true;
            this.btnAddExcludeFile.Enabled = true;
            GetData4ExcludeLV(this.ProtectFolderLV.Items[this.ProtectFolderLV.SelectedIndices[0]].SubItems[1].Text, this.ProtectFolderLV.Items[this.ProtectFolderLV.SelectedIndices[0]].SubItems[2].Text, ExcludeFolderLV, EvnoRio.Enum.ExcludeItemType.Folder);
            GetData4ExcludeLV(this.ProtectFolderLV.Items[this.ProtectFolderLV.SelectedIndices[0]].SubItems[1].Text, this.ProtectFolderLV.Items[this.ProtectFolderLV.SelectedIndices[0]].SubItems[2].Text, ExcludeFileLV, EvnoRio.Enum.ExcludeItemType.File);
            GetData4ExcludeLV(this.ProtectFolderLV.Items[this.ProtectFolderLV.SelectedIndices[0]].SubItems[1].Text, this.ProtectFolderLV.Items[this.ProtectFolderLV.SelectedIndices[0]].SubItems[2].Text, GlobalExcludeLV, EvnoRio.Enum.ExcludeItemType.Global);
        }

        /// <summary>
        /// Adds files to the file exclusion list of the selected protected folder. It needs a
        /// selection and a confirmed login, then lets the user pick several files starting in that
        /// folder. Files already excluded, directly or through an excluded folder, are skipped and
        /// listed in one message. The rest are stored in one batch under the folder name and the
        /// file list is reloaded.
        /// </summary>
        private void btnAddExcludeFile_Click(object sender, EventArgs e)
        {
            if (ProtectFolderLV.SelectedItems.Count <= 0)
            {
                MessageBox.Show("請先選擇一個防護資料夾", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Cancelling the login dialog ends the method before the file dialog opens and before
            // the closing reminder.
            if (Module.Utility.ShowLoginForm() == DialogResult.Cancel)
            {
                return;
            }

            string folderName = ProtectFolderLV.Items[ProtectFolderLV.SelectedIndices[0]].SubItems[1].Text;
            string protectFolderPath = ProtectFolderLV.Items[ProtectFolderLV.SelectedIndices[0]].SubItems[2].Text;
            var openFileDialog = new OpenFileDialog
            {
                InitialDirectory = protectFolderPath,
                Multiselect = true
            };

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                var filePathArr = openFileDialog.FileNames;
                // The check below passes when at least one chosen file path starts with the path
                // of any listed protected folder. It compares strings with a case-sensitive prefix
                // match, so files picked from an unrelated location alone are refused.
                var newFiles = new List<string>();

                // 確認檔案是否屬於任何一個防護資料夾
                if (ProtectFolderLV.Items.Cast<ListViewItem>().Any(
                    item => filePathArr.Any(filePath => filePath.StartsWith(item.SubItems[2].Text))) == false)
                {
                    MessageBox.Show("選定的檔案不屬於任何防護資料夾，無法新增。", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Column 2 of the exclusion list holds full file paths. Contains compares them
                // exactly and case-sensitively against the dialog's FileNames.
                var excludeFilePaths = this.ExcludeFileLV.Items.Cast<ListViewItem>().Select(x => x.SubItems[2].Text);
                var message = "";
                foreach (var filePath in filePathArr)
                {
                    // Each file falls into one of three cases: it is already excluded by path, it
                    // sits under an excluded folder, or it is new. For example, with "D:\Site\tmp"
                    // excluded as a folder, "D:\Site\tmp\a.log" is reported and "D:\Site\b.log" is
                    // added.
                    if (excludeFilePaths.Contains(filePath))
                    {
                        message += filePath + Environment.NewLine;
                    }
                    else if (ExcludeFolderLV.Items.Count > 0)
                    {
                        bool isExcluded = false;
                        foreach (var item in ExcludeFolderLV.Items)
                        {
                            // The excluded folder (column 2) is the first argument and the file
                            // path the second. This order asks whether the file lies inside that
                            // folder, and the first match stops the inner loop.
                            if (Utility.IsSubdirectory(((ListViewItem)item).SubItems[2].Text, filePath))
                            {
                                message += filePath + Environment.NewLine;
                                isExcluded = true;
                                break;
                            }
                        }
                        if (!isExcluded)
                        {
                            newFiles.Add(filePath);
                        }
                    }
                    else
                    {
                        newFiles.Add(filePath);
                    }
                }
                // When every chosen file was already excluded, no insert or reload happens and
                // only the message below is shown.
                if (newFiles.Count > 0)
                {
                    try
                    {
                        // Files are stored under the protected folder's name from column 1. The
                        // reload then passes the still-selected folder again so only ExcludeFileLV
                        // is refreshed.
                        _excludePathRepo.InsertBatchExcludeFiles(newFiles, folderName);
                        GetData4ExcludeLV(this.ProtectFolderLV.Items[this.ProtectFolderLV.SelectedIndices[0]].SubItems[1].Text, this.ProtectFolderLV.Items[this.ProtectFolderLV.SelectedIndices[0]].SubItems[2].Text, ExcludeFileLV, EvnoRio.Enum.ExcludeItemType.File);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }

                if (!string.IsNullOrEmpty(message))
                {
                    MessageBox.Show("檔案已經排除過：" + Environment.NewLine + message + Environment.NewLine + "以上檔案不儲存！");
                }
            }
            // Shown whenever the method gets past the selection and login checks, including when
            // the file dialog is cancelled. It reminds the user to regenerate the digital
            // fingerprints after changing exclusion rules.
            MessageBox.Show(" 設定完排除規則後，請務必重新產生數位指紋，以確保系統比對正確！");
        }

    }
}
