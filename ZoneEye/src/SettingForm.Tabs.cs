/*
 * Backs the tabs of the settings form, wired to its buttons, load and activation events. Exclusion
 * entries are deleted or added through _excludePathRepo, the matching list is reloaded from the
 * row selected in ProtectFolderLV, and the monitoring services are then restarted. InitServices
 * fills the shared services list that RefreshAllStatuses, ToggleService and ApplyStartMode work
 * on, so it must run before the load handler. The central sync settings are read and written
 * through _syncSettingRepo, and saving also registers, starts or stops the sync service. A
 * connection test checks the API key and whether the local machine, not only the signed-in user,
 * trusts the server certificate.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvnoRio;
using EvnoRio.Enum;
using System.ServiceProcess;
using ZoneEye.Module;
using System.Diagnostics;
using System.Security.Principal;
using EvnoRio.Repositories;
using System.Net.Http;
using System.Net;
using Utility = ZoneEye.Module.Utility;

namespace ZoneEye
{
    public partial class SettingForm : Form
    {
        /// <summary>
        /// Needs a selected row in ExcludeFileLV, a passed login and a Yes on the confirmation
        /// before it deletes anything. Column 1 of the first selected row holds the folder and
        /// column 2 the file path, and that pair is the key for the repository delete. Exceptions
        /// that reach the awaited ShowLoadingAsync call are shown to the user as plain message
        /// boxes.
        /// </summary>
        private async void btnDelExcludeFile_Click(object sender, EventArgs e)
        {
            if (ExcludeFileLV.SelectedIndices.Count > 0)
            {
                // The login check comes before the confirmation box. Cancelling it returns at
                // once, with no message and no reminder.
                if (Utility.ShowLoginForm() == DialogResult.Cancel)
                    return;
                var confirmResult = MessageBox.Show("確定刪除", "資訊", MessageBoxButtons.YesNo);
                if (confirmResult == DialogResult.Yes)
                {
                    try
                    {
                        await LoadingHelper.ShowLoadingAsync(async () =>
                        {
                            // Only the first selected index is read, so each click deletes a
                            // single entry.
                            var folder = ExcludeFileLV.Items[ExcludeFileLV.SelectedIndices[0]].SubItems[1].Text;
                            var filePath = ExcludeFileLV.Items[ExcludeFileLV.SelectedIndices[0]].SubItems[2].Text;

                            // The repository delete and the log write run on a pool thread, so the
                            // database work does not hold up the UI message loop while the loading
                            // overlay is up.
                            await Task.Run(() =>
                            {
                                _excludePathRepo.DeleteExcludePath(folder, filePath);
                                EvnoRio.Utility.WriteLog(EventCode.ExcludeFileRemoved, "【刪除排除檔案】：" + filePath);
                            });

                            // The reload runs through Invoke because the list control belongs to
                            // the UI thread. It uses the protection folder selected in ProtectFolderLV; with no
                            // selection in ProtectFolderLV, SelectedIndices[0] throws and the catch shows the
                            // message.
                            this.Invoke(new Action(() =>
                            {
                                GetData4ExcludeLV(
                                    ProtectFolderLV.Items[ProtectFolderLV.SelectedIndices[0]].SubItems[1].Text,
                                    ProtectFolderLV.Items[ProtectFolderLV.SelectedIndices[0]].SubItems[2].Text,
                                    ExcludeFileLV, ExcludeItemType.File);
                            }));

                            // Services are restarted only after the delete and the list reload
                            // both succeed. An exception thrown earlier skips the restart and goes
                            // to the catch.
                            Utility.RestartServices();
                        }, parentForm: this);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }

                // The fingerprint reminder is shown whether the user chose Yes or No and whether
                // the delete succeeded.
                MessageBox.Show("設定完排除規則後，請務必重新產生數位指紋，以確保系統比對正確！");
            }
            else
                MessageBox.Show("請選擇要刪除的檔案");
        }

        /// <summary>
        /// Runs every time the form becomes the active MDI child, so the parent's title bar text
        /// follows whichever child has focus.
        /// </summary>
        private void SettingForm_Activated(object sender, EventArgs e)
        {
            Utility.UpdateTitleBar(this.MdiParent as MainForm, "基本設定");
        }

        /// <summary>
        /// Each entry pairs a Windows service name with its status label, toggle button, start-mode
        /// combo box and apply button. The handlers below look up everything through that one
        /// ServiceUI object. Each call attaches another pair of Click handlers, so one call per
        /// form instance keeps each click to a single action.
        /// </summary>
        private void InitServices()
        {
            services = new List<ServiceUI>
        {
            new ServiceUI
            {
                ServiceName = "ZoneEye",
                StatusLabel = lblZoneEyeStatus,
                ToggleButton = btnZoneEyeToggle,
                StartModeComboBox = cboZoneEyeStartMode,
                ApplyModeButton = btnZoneEyeApply
            },
            new ServiceUI
            {
                ServiceName = "ZoneEyePeriod",
                StatusLabel = lblPeriodStatus,
                ToggleButton = btnPeriodToggle,
                StartModeComboBox = cboPeriodStartMode,
                ApplyModeButton = btnPeriodApply
            },
            new ServiceUI
            {
                ServiceName = "ZoneEyeLogs",
                StatusLabel = lblLogsStatus,
                ToggleButton = btnLogsToggle,
                StartModeComboBox = cboLogsStartMode,
                ApplyModeButton = btnLogsApply
            }
        };

            // In C# 5 and later a foreach variable is fresh on every pass. Each lambda below
            // therefore captures its own ServiceUI and not the last one in the list.
            foreach (var service in services)
            {
                service.StartModeComboBox.DisplayMember = "Key";
                service.StartModeComboBox.ValueMember = "Value";
                // The Key column is the text shown in the combo box. The Value column is the
                // start-mode word that ApplyStartMode passes to ServiceHelper, for example
                // "Disabled" for the third row. Each combo box gets its own list instance.
                service.StartModeComboBox.DataSource = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("自動", "Auto"),
                new KeyValuePair<string, string>("手動", "Manual"),
                new KeyValuePair<string, string>("停用", "Disabled")
            };

                service.ApplyModeButton.Click += (s, e) => ApplyStartMode(service);
                service.ToggleButton.Click += (s, e) => ToggleService(service);
            }
        }

        /// <summary>
        /// Reads the status of each service once, when the form loads. The services list must
        /// already be filled by InitServices, or this throws.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            RefreshAllStatuses();
        }

        /// <summary>
        /// UpdateServiceStatusUI catches its own errors. A service that cannot be queried shows its
        /// own error box and the loop goes on with the rest.
        /// </summary>
        private void RefreshAllStatuses()
        {
            foreach (var service in services)
                UpdateServiceStatusUI(service);
        }

        /// <summary>
        /// ServiceHelper does the start or stop. The status is then read again so the label and
        /// button text match the new state. On failure the UI is left unchanged and the message
        /// names the service.
        /// </summary>
        private void ToggleService(ServiceUI service)
        {
            try
            {
                ServiceHelper.ToggleService(service.ServiceName);
                UpdateServiceStatusUI(service);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"無法切換服務 {service.ServiceName}：{ex.Message}");
            }
        }

        /// <summary>
        /// The combo box items come from the KeyValuePair list bound in InitServices, which is why
        /// the cast below is valid. With nothing selected the method returns without any message.
        /// </summary>
        private void ApplyStartMode(ServiceUI service)
        {
            try
            {
                // KeyValuePair.ToString gives "[key, value]", which is never empty. This test
                // therefore only checks that some item is selected. The same string is what
                // appears in the confirmation message.
                string selectedMode = service.StartModeComboBox.SelectedItem?.ToString();
                if (!string.IsNullOrEmpty(selectedMode))
                {
                    // The Value of the pair is passed to ServiceHelper. For example, picking the
                    // first row sends "Auto".
                    var selectedItem = (KeyValuePair<string, string>)service.StartModeComboBox.SelectedItem;
                    string modeValue = selectedItem.Value;
                    ServiceHelper.SetServiceStartMode(service.ServiceName, modeValue);
                    MessageBox.Show($"已設定 {service.ServiceName} 為 {selectedMode} 啟動模式");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"設定啟動模式失敗：{ex.Message}");
            }
        }

        /// <summary>
        /// The label shows the ServiceControllerStatus name, such as "Running". The button reads
        /// "stop" only for Running. Every other state, including StartPending and StopPending,
        /// shows "start".
        /// </summary>
        private void UpdateServiceStatusUI(ServiceUI service)
        {
            try
            {
                var status = ServiceHelper.GetServiceStatus(service.ServiceName);
                service.StatusLabel.Text = $"狀態：{status}";
                service.ToggleButton.Text = status == ServiceControllerStatus.Running ? "停止" : "啟動";
                // The combo box selection is set from whatever ServiceHelper reports as the
                // current start mode.
                service.StartModeComboBox.SelectedItem = ServiceHelper.GetServiceStartMode(service.ServiceName);
            }
            catch (Exception ex)
            {
                // On any query failure the label and button switch to the error text, so the UI
                // does not keep stale status.
                service.StatusLabel.Text = "狀態：錯誤";
                service.ToggleButton.Text = "錯誤";
                MessageBox.Show($"更新服務 {service.ServiceName} 狀態失敗：{ex.Message}");
            }
        }

        /// <summary>
        /// Unlike the delete handlers, this runs synchronously on the UI thread, without a login
        /// check or a loading overlay. The new global entry is keyed by the file name and the
        /// folder from column 1 of the selected protection folder.
        /// </summary>
        private void btnAddGlobalExcludeFile_Click(object sender, EventArgs e)
        {
            // 先驗證是否有選到防護資料夾
            if (ProtectFolderLV.SelectedItems.Count <= 0)
            {
                MessageBox.Show("請先選擇一個防護資料夾", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 驗證排除檔名稱是否已輸入
            if (string.IsNullOrWhiteSpace(TxtGlobalFileName.Text))
            {
                // IsNullOrWhiteSpace only rejects blank input. The name is stored as typed,
                // leading and trailing spaces included.
                MessageBox.Show("請輸入全域排除檔案名稱", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 取得選中的防護資料夾資訊
            string folder = ProtectFolderLV.Items[ProtectFolderLV.SelectedIndices[0]].SubItems[1].Text;    // 資料夾
            // The path from column 2 is not passed to the insert. The same column is read again
            // below for the list reload.
            string filePath = ProtectFolderLV.Items[ProtectFolderLV.SelectedIndices[0]].SubItems[2].Text;    // 檔案路徑（雖然這邊沒用到，但可以留著）
            string fileName = TxtGlobalFileName.Text;                              // 排除檔案名

            try
            {
                // 插入全域排除檔案（注意：不需要 filePath了）
                _excludePathRepo.InsertGlobalExcludeFiles(fileName, folder);

                // 重新載入排除清單
                GetData4ExcludeLV(
                    ProtectFolderLV.Items[ProtectFolderLV.SelectedIndices[0]].SubItems[1].Text,
                    ProtectFolderLV.Items[ProtectFolderLV.SelectedIndices[0]].SubItems[2].Text,
                    GlobalExcludeLV, ExcludeItemType.Global);

                // Reached only if both the insert and the reload of GlobalExcludeLV succeed.
                Utility.RestartServices();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            // Shown after the try block, so the reminder appears even when the insert failed and
            // its error was already shown.
            MessageBox.Show(" 設定完排除規則後，請務必重新產生數位指紋，以確保系統比對正確！");
        }

        /// <summary>
        /// Follows the same flow as the exclude-file delete but has no login step. It reads the
        /// folder and path from columns 1 and 2 of the first selected row in GlobalExcludeLV and
        /// calls the global delete on the repository.
        /// </summary>
        private async void btnDelGlobalExcludeFile_Click(object sender, EventArgs e)
        {
            if (GlobalExcludeLV.SelectedIndices.Count > 0)
            {
                var confirmResult = MessageBox.Show("確定刪除", "資訊", MessageBoxButtons.YesNo);
                if (confirmResult == DialogResult.Yes)
                {
                    try
                    {
                        await LoadingHelper.ShowLoadingAsync(async () =>
                        {
                            var folder = GlobalExcludeLV.Items[GlobalExcludeLV.SelectedIndices[0]].SubItems[1].Text;
                            var filePath = GlobalExcludeLV.Items[GlobalExcludeLV.SelectedIndices[0]].SubItems[2].Text;

                            await Task.Run(() =>
                            {
                                _excludePathRepo.DeleteGlobalExcludePath(folder, filePath);
                                EvnoRio.Utility.WriteLog(EventCode.ExcludeFileRemoved, "【刪除排除檔案】：" + filePath);
                            });

                            // Control.Invoke rethrows an exception raised in the delegate. If
                            // nothing is selected in ProtectFolderLV, SelectedIndices[0] throws,
                            // that exception reaches the catch below, and the service restart is
                            // skipped.
                            this.Invoke(new Action(() =>
                            {
                                GetData4ExcludeLV(
                                    ProtectFolderLV.Items[ProtectFolderLV.SelectedIndices[0]].SubItems[1].Text,
                                    ProtectFolderLV.Items[ProtectFolderLV.SelectedIndices[0]].SubItems[2].Text,
                                    GlobalExcludeLV, ExcludeItemType.Global);
                            }));

                            Utility.RestartServices();
                        }, parentForm: this);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }

                MessageBox.Show("設定完排除規則後，請務必重新產生數位指紋，以確保系統比對正確！");
            }
            else
                MessageBox.Show("請選擇要刪除的檔案");
        }

        /// <summary>
        /// The sync table is created first if needed, so reading on a new database does not fail.
        /// With no stored row the text boxes keep their current values. The enabled flag is still
        /// read separately.
        /// </summary>
        private void LoadSyncSetting()
        {
            try
            {
                _syncSettingRepo.EnsureTableExists();
                var setting = _syncSettingRepo.GetSyncSetting();
                if (setting != null)
                {
                    txtSyncApiUrl.Text = setting.ApiUrl;
                    txtSyncApiKey.Text = setting.ApiKey;
                    // Setting NumericUpDown.Value outside Minimum..Maximum throws, so the stored
                    // interval is clamped first. For example, with Minimum 1 and Maximum 60, a
                    // stored 0 shows as 1 and a stored 90 as 60.
                    numSyncInterval.Value = Math.Min(
                        Math.Max(setting.IntervalMinutes, (int)numSyncInterval.Minimum),
                        (int)numSyncInterval.Maximum);
                }
                // The enabled flag is read even when GetSyncSetting returned null.
                chkSyncEnabled.Checked = _syncSettingRepo.IsSyncEnabled();
            }
            catch (Exception ex)
            {
                MessageBox.Show("讀取中央同步設定失敗：" + ex.Message,
                    "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// If the license allows central sync, the method returns and the controls stay as they
        /// are. Otherwise the group box, the enable check box and the save button are disabled, and
        /// a red notice is added to the tab. The stored URL and key are not touched.
        /// </summary>
        private void ApplyCentralSyncLicense()
        {
            try
            {
                var license = ScanLicense.GetLicenseInfo("");
                if (EvnoRio.Licensing.LicenseFeatures.CentralSyncEnabled(license))
                    return;

                // This runs after the license check. An exception in GetLicenseInfo or
                // CentralSyncEnabled lands in the empty catch and leaves every control enabled.
                grpCentralSync.Enabled = false;
                chkSyncEnabled.Enabled = false;
                btnSyncSave.Enabled = false;

                tpCentralSync.Controls.Add(new Label
                {
                    Name = "lblSyncLicense",
                    AutoSize = true,
                    ForeColor = Color.Firebrick,
                    Location = new Point(33, 430),
                    Text = "中央同步（中控台）只提供訂閱方案，目前授權："
                        + EvnoRio.Licensing.LicenseFeatures.LicenseKindText(license)
                        + "。\r\n已儲存的網址與金鑰會保留，改為訂閱授權後即可使用。",
                });
            }
            catch (Exception)
            {
            }
        }

        private void btnSyncSave_Click(object sender, EventArgs e)
        {
            string url = txtSyncApiUrl.Text.Trim();
            if (!string.IsNullOrEmpty(url))
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri apiUri)
                    || (apiUri.Scheme != Uri.UriSchemeHttp && apiUri.Scheme != Uri.UriSchemeHttps))
                {
                    MessageBox.Show("API 網址格式不正確，請輸入 http:// 或 https:// 開頭的完整網址",
                        "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            try
            {
                _syncSettingRepo.EnsureTableExists();

                var old = _syncSettingRepo.GetSyncSetting();
                // A missing row counts as an empty key. The log only records whether the key
                // changed, never the key itself.
                bool keyChanged = (old?.ApiKey ?? "") != txtSyncApiKey.Text;

                // BatchSize cannot be edited on this tab. It keeps the stored value, or becomes
                // 100 when no row existed yet.
                _syncSettingRepo.UpsertSyncSetting(new SyncSetting
                {
                    ApiUrl = url,
                    ApiKey = txtSyncApiKey.Text,
                    IntervalMinutes = (int)numSyncInterval.Value,
                    BatchSize = old?.BatchSize ?? 100,
                });
                _syncSettingRepo.SetSyncEnabled(chkSyncEnabled.Checked);

                // 啟用/停用同步會直接調整同步服務（沒登錄就登錄、停用時改 manual 再停止）。
                string svcResult;
                // The service step has its own try block. A service failure still leaves the
                // settings saved, and its message becomes svcResult for the log entry and the
                // dialog.
                try
                {
                    svcResult = ApplyDataSyncServiceState(chkSyncEnabled.Checked);
                }
                catch (Exception svcEx)
                {
                    svcResult = "同步服務狀態調整失敗：" + svcEx.Message;
                }

                // The log entry records the URL, the interval, the enabled flag, whether the key
                // changed and the result of the service step.
                EvnoRio.Utility.WriteLog(EvnoRio.Enum.EventCode.SyncSettingChanged,
                    $"【異動中央同步設定】：網址={url}，間隔={(int)numSyncInterval.Value}分鐘，" +
                    $"啟用={chkSyncEnabled.Checked}，金鑰{(keyChanged ? "已變更" : "未變更")}，" + svcResult);

                MessageBox.Show("儲存完成，設定將於下一個同步週期自動生效。\n" + svcResult,
                    "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("儲存失敗：" + ex.Message,
                    "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the tab at runtime with an info label and a button that opens DbKeywordCheckForm
        /// as a modal dialog. The using block disposes the dialog once it closes.
        /// </summary>
        private void InitDbKeywordTab()
        {
            try
            {
                // 分頁本身保留（讓操作人員能從設定步驟找到功能、看到檢查說明），
                // 不需隨程式改版重跑 Designer —— 只在執行時動態建立。
                var tp = new TabPage("資料庫關鍵字檢查")
                {
                    Name = "tpDbKeyword",
                    UseVisualStyleBackColor = true,
                };

                var lblInfo = new Label
                {
                    Text = "定期掃描指定資料庫的文字欄位，偵測遭竄改植入（如 <script）與個資（如身分證字號）內容。\r\n"
                         + "檢查由 ZoneEyeLogs 服務執行，設定儲存後於下一個檢查週期自動生效。",
                    AutoSize = true,
                    ForeColor = Color.DimGray,
                    Location = new Point(30, 40),
                };

                var btnOpen = new Button
                {
                    Text = "開啟資料庫關鍵字檢查設定",
                    Location = new Point(33, 110),
                    Size = new Size(280, 44),
                };
                btnOpen.Click += (s, e) =>
                {
                    using (var dlg = new DbKeywordCheckForm())
                        dlg.ShowDialog(this);
                };

                tp.Controls.Add(lblInfo);
                tp.Controls.Add(btnOpen);

                // The tab is added last, so an exception in any earlier step leaves no half-built
                // tab on the control. The failure is only written to the log.
                tabControl1.TabPages.Add(tp);
            }
            catch (Exception ex)
            {
                EvnoRio.Utility.WriteLog(EventCode.DbKeywordInitFail, "初始化資料庫關鍵字檢查分頁失敗：" + ex.Message);
            }
        }

        /// <summary>
        /// Built the same way as the keyword tab, with an extra status label. That label shows
        /// whether any IIS log directory can be found.
        /// </summary>
        private void InitWebLogTab()
        {
            try
            {
                var tp = new TabPage("網站紀錄")
                {
                    Name = "tpWebLog",
                    UseVisualStyleBackColor = true,
                };

                var lblInfo = new Label
                {
                    Text = "讀取 IIS 網站存取紀錄：紀錄完整性檢查（紀錄檔被截短、修改、刪除時告警）"
                         + "與攻擊跡象偵測（SQL 注入、掃描工具、弱點掃描、暴力嘗試等）。\r\n"
                         + "只讀紀錄檔、不修改網站程式；由 ZoneEyeLogs 服務執行，設定儲存後最慢 1 分鐘內生效。",
                    AutoSize = true,
                    ForeColor = Color.DimGray,
                    Location = new Point(30, 40),
                };

                var btnOpen = new Button
                {
                    Text = "開啟網站紀錄設定",
                    Location = new Point(33, 110),
                    Size = new Size(280, 44),
                };

                var lblStatus = new Label
                {
                    AutoSize = true,
                    Location = new Point(33, 175),
                };

                btnOpen.Click += (s, e) =>
                {
                    using (var dlg = new WebLogCheckForm())
                        dlg.ShowDialog(this);
                };

                // A local function that captures lblStatus. No directories found gives an amber
                // warning, at least one gives a green confirmation, and an exception gives a gray
                // error message.
                void RefreshStatus()
                {
                    try
                    {
                        if (WebLogCheckForm.DiscoverIisLogDirs().Count == 0)
                        {
                            lblStatus.ForeColor = Color.FromArgb(180, 100, 0);
                            lblStatus.Text = "⚠ 系統上沒有偵測到 IIS 網站紀錄（C:\\inetpub\\logs\\LogFiles）—"
                                           + " 若是 IIS 網站，請到「開啟網站紀錄設定」手動指定紀錄檔目錄。";
                        }
                        else
                        {
                            lblStatus.ForeColor = Color.ForestGreen;
                            lblStatus.Text = "✓ 已偵測到 IIS 網站紀錄，檢查將於「開啟網站紀錄設定」啟用。";
                        }
                    }
                    catch (Exception ex)
                    {
                        lblStatus.ForeColor = Color.Gray;
                        lblStatus.Text = "無法讀取目前狀態：" + ex.Message;
                    }
                }

                // The status is checked again each time the tab is entered, so directories created
                // after the form opened still show up. Before the first visit the status label
                // stays empty.
                tp.Enter += (s, e) => RefreshStatus();

                tp.Controls.Add(lblInfo);
                tp.Controls.Add(btnOpen);
                tp.Controls.Add(lblStatus);

                tabControl1.TabPages.Add(tp);
            }
            catch (Exception ex)
            {
                // 分頁初始化失敗不應讓整個設定視窗開不起來，僅記錄
                try { Logger.ErrLog("初始化網站紀錄分頁失敗：" + ex.Message, "GUI"); } catch { }
            }
        }

        /// <summary>
        /// Hosts a RulePackUpdatePanel on a new tab and refreshes the panel's status each time the
        /// tab is entered. If setup fails, the tab is not added and the error is only logged.
        /// </summary>
        private void InitRulePackTab()
        {
            try
            {
                // 新增「規則更新」分頁。
                var tp = new TabPage("規則更新")
                {
                    Name = "tpRulePack",
                    UseVisualStyleBackColor = true,
                };

                var panel = new RulePackUpdatePanel();
                tp.Controls.Add(panel);

                tp.Enter += (s, e) => panel.RefreshStatus();

                tabControl1.TabPages.Add(tp);
            }
            catch (Exception ex)
            {
                try { Logger.ErrLog("初始化規則更新分頁失敗：" + ex.Message, "GUI"); } catch { }
            }
        }

        /// <summary>依啟用狀態登錄/停止/設為 manual 同步服務。
        /// 回傳給操作人員看的結果描述；任一步驟失敗會擲出例外由呼叫端接住並顯示。</summary>
        private string ApplyDataSyncServiceState(bool enabled)
        {
            // Registration is checked by listing all services and matching the exact name in
            // DataSyncServiceName.
            bool registered = ServiceController.GetServices()
                .Any(s => s.ServiceName == DataSyncServiceName);

            if (!enabled)
            {
                // 停用：設為 manual，再停止若在跑。
                if (!registered) return "同步服務尚未註冊，無須停止";

                // The start mode becomes manual before the stop. If the stop then fails, the
                // service is no longer set to start automatically.
                ServiceHelper.SetServiceStartMode(DataSyncServiceName, "manual");
                string stopError = null;
                // The callback stores any message SafeStopService reports. That message is
                // returned when present, and the fixed fallback text is used when it is not.
                if (ServiceHelper.SafeStopService(DataSyncServiceName, msg => stopError = msg))
                    return "同步服務已停止";
                return stopError ?? "同步服務停止失敗，請至服務管理員手動確認";
            }

            // 啟用：同步服務沒被登錄時以 DataSync 目錄下的執行檔向 SCM 登錄，之後啟動服務。
            if (!registered)
            {
                // Resolves to a DataSync folder next to the program's own folder. For example, a
                // base directory of C:\App\GUI\ gives C:\App\DataSync\ZoneEyeDataSync.exe.
                string exePath = System.IO.Path.GetFullPath(
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "DataSync", "ZoneEyeDataSync.exe"));
                if (!System.IO.File.Exists(exePath))
                    return $"找不到同步服務程式（{exePath}），無法註冊服務，請確認安裝是否完整";

                // sc.exe needs a space after "binPath=" and "start=". Its output and exit code are
                // not read, and the re-check below is what decides success.
                using (var p = System.Diagnostics.Process.Start("sc.exe",
                    $"create {DataSyncServiceName} binPath= \"{exePath}\" start= auto"))
                    p.WaitForExit();

                // GetServices is called again to confirm that the service now exists. Registration
                // through sc.exe needs administrator rights, which is what the failure message
                // asks for.
                if (!ServiceController.GetServices().Any(s => s.ServiceName == DataSyncServiceName))
                    return "同步服務註冊失敗，請以系統管理員身分執行後再試";
            }
            else
            {
                // An already registered service is switched back to automatic start before it is
                // started.
                ServiceHelper.SetServiceStartMode(DataSyncServiceName, "auto");
            }

            string startError = null;
            // Both paths reach this start attempt. A failure returns the callback's message, or
            // the fixed fallback text when SafeStartService gave none.
            return ServiceHelper.SafeStartService(DataSyncServiceName, msg => startError = msg)
                ? "同步服務已啟動"
                : (startError ?? "同步服務啟動失敗，請至服務管理員手動確認");
        }

        /// <summary>
        /// Validates the input, then calls the server with the key. It reports a wrong key, an
        /// unreachable endpoint, or a certificate that only the current user trusts. The button
        /// stays disabled until the finally block runs, which also covers the early returns inside
        /// the try.
        /// </summary>
        private async void btnSyncTest_Click(object sender, EventArgs e)
        {
            string apiUrl = txtSyncApiUrl.Text.Trim().TrimEnd('/');
            if (string.IsNullOrEmpty(apiUrl))
            {
                MessageBox.Show("請先填入 API 網址", "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out Uri baseUri)
                || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
            {
                MessageBox.Show("API 網址格式不正確，請輸入 http:// 或 https:// 開頭的完整網址",
                    "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The key is only checked for emptiness and is sent exactly as typed, surrounding
            // spaces included.
            if (string.IsNullOrEmpty(txtSyncApiKey.Text))
            {
                MessageBox.Show("請先填入 API 金鑰（需與中控台 appsettings.secrets.json 的 ApiSettings:ApiKey 相同）",
                    "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            btnSyncTest.Enabled = false;
            string machineTrustProblem = null;
            try
            {
                // 驗證憑證鏈時一併檢查「本機電腦」的信任（Chain Trust）。
                // 常見陷阱：中控台的 https 憑證只被目前登入的人信任（CurrentUser 憑證存放區），
                // 但 ZoneEyeDataSync 服務以 LocalSystem 執行 —— 連線測試成功，上傳卻一直
                // 出現 UntrustedRoot。
                var handler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (request, cert, chain, errors) =>
                    {
                        // The machine-store check runs only when the normal validation passed. The
                        // callback accepts exactly the certificates with no policy errors, so an
                        // untrusted certificate still fails the request.
                        if (errors == System.Net.Security.SslPolicyErrors.None && cert != null)
                            machineTrustProblem = CheckMachineCertificateTrust(cert, chain);
                        return errors == System.Net.Security.SslPolicyErrors.None;
                    },
                };
                // The handler is disposed together with the client. A 10-second timeout shows up
                // as a TaskCanceledException and is handled by the general catch.
                using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) })
                {
                    client.DefaultRequestHeaders.Add("X-API-Key", txtSyncApiKey.Text);
                    var resp = await client.GetAsync(apiUrl + "/api/DataReceive/auth-check");

                    var notes = new List<string>();
                    bool keyVerified = false;

                    // A 401 means the server was reached but the key was rejected, so the test
                    // stops here with an error.
                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        MessageBox.Show("可以連到中控台，但 API 金鑰不正確（中控台回應 401）。\n"
                            + "請確認與中控台 appsettings.secrets.json 的 ApiSettings:ApiKey 完全相同。",
                            "連線測試", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // If the health call also fails, its status code is the one reported by the
                    // failure check below. keyVerified stays false in this path.
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                    {
                        // 中控台版本較舊，沒有 auth-check 端點：退而求其次檢查 health，
                        // 並明確告知無法驗證金鑰。
                        resp = await client.GetAsync(apiUrl + "/api/DataReceive/health");
                        if (resp.IsSuccessStatusCode)
                            notes.Add("中控台版本較舊，無法在測試時驗證 API 金鑰；請啟用後到中控台首頁確認資料是否進來。");
                    }
                    else if (resp.IsSuccessStatusCode)
                    {
                        keyVerified = true;
                    }

                    // Covers any other failure from auth-check, such as a 500, and any failed
                    // health fallback. The code is shown as a number and a name, for example "503
                    // ServiceUnavailable".
                    if (!resp.IsSuccessStatusCode)
                    {
                        MessageBox.Show($"連線測試失敗，HTTP 狀態碼：{(int)resp.StatusCode} {resp.StatusCode}",
                            "連線測試", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    // This warning takes priority over the success message. It can only be set
                    // after a passed https handshake, so plain http never reaches it.
                    if (machineTrustProblem != null)
                    {
                        MessageBox.Show(
                            "可以連到中控台" + (keyVerified ? "，API 金鑰也正確" : "") + "，"
                            + "但背景同步服務很可能無法上傳：\n\n"
                            + "中控台的 https 憑證只被目前登入的帳號信任，這台電腦（本機電腦）不信任它"
                            + $"（{machineTrustProblem}）。"
                            + "ZoneEyeDataSync 服務以系統帳號（LocalSystem）執行，會因此出現「UntrustedRoot」而無法上傳。\n\n"
                            + "處理方式：中控台改用受信任憑證機構簽發、主機名稱相符的憑證；"
                            + "或將該憑證的根憑證匯入這台電腦的「本機電腦 → 受信任的根憑證授權單位」。",
                            "連線測試", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    if (baseUri.Scheme == Uri.UriSchemeHttp && !baseUri.IsLoopback)
                        notes.Add("目前使用 http，API 金鑰與資料會以明碼在網路上傳送，正式環境請改用 https。");

                    // Any collected note changes the success dialog's icon to a warning.
                    string msg = keyVerified
                        ? "連線測試成功：已連到中控台，API 金鑰正確。"
                        : "連線測試成功：已連到中控台。";
                    if (notes.Count > 0)
                        msg += "\n\n" + string.Join("\n", notes);
                    MessageBox.Show(msg, "連線測試", MessageBoxButtons.OK,
                        notes.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                }
            }
            catch (HttpRequestException exHttp) when (exHttp.InnerException is System.Security.Authentication.AuthenticationException)
            {
                // Https 但憑證不受信任（自簽等）或主機名稱不符：明確說明，
                // 否則操作者只會看到難懂的 SSL 錯誤訊息。
                MessageBox.Show(
                    "無法建立 https 安全連線：中控台的憑證不受信任或與網址的主機名稱不符。\n\n"
                    + "請確認中控台使用受信任憑證機構簽發的憑證，且網址中的主機名稱與憑證相同。\n\n"
                    + "詳細原因：" + exHttp.InnerException.Message,
                    "連線測試", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("連線測試失敗：" + ex.Message,
                    "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnSyncTest.Enabled = true;
            }
        }

        /// <summary>
        /// 以「本機電腦 → 信任的 CA 根憑證」重新驗證中控台送出的憑證鏈。
        /// 回傳 null = 本機電腦信任；否則回傳問題描述。
        /// 改用「本機電腦」存放區重新 build，
        /// 就等於模擬 ZoneEyeDataSync 服務看到的信任鏈。
        /// </summary>
        private static string CheckMachineCertificateTrust(
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert,
            System.Security.Cryptography.X509Certificates.X509Chain serverChain)
        {
            // Builds a fresh chain whose only trust anchors are the certificates in the local
            // machine's Root and AuthRoot stores, with revocation checks turned off. It returns
            // null when BuildTrusted succeeds. Otherwise it returns the distinct, non-empty status
            // texts joined by "；", or a fallback sentence when there are none.
            try
            {
                using (var chain = new System.Security.Cryptography.X509Certificates.X509Chain())
                {
                    var policy = chain.ChainPolicy;
                    policy.TrustMode = System.Security.Cryptography.X509Certificates.X509ChainTrustMode.CustomRootTrust;
                    // 不檢查撤銷（離線主機的撤銷錯誤不該誤報）。
                    policy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;

                    foreach (System.Security.Cryptography.X509Certificates.StoreName sn in new[]
                    { System.Security.Cryptography.X509Certificates.StoreName.Root,
                      System.Security.Cryptography.X509Certificates.StoreName.AuthRoot })
                    {
                        using (var store = new System.Security.Cryptography.X509Certificates.X509Store(
                            sn, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine))
                        {
                            store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                            // Both stores add to the same CustomTrustStore, so a root in either
                            // one is enough.
                            policy.CustomTrustStore.AddRange(store.Certificates);
                        }
                    }
                    if (serverChain != null)
                    {
                        // The certificates the server sent are only added as extra material for
                        // building the chain. Under CustomRootTrust they do not become trust
                        // anchors themselves.
                        foreach (var element in serverChain.ChainElements)
                            policy.ExtraStore.Add(element.Certificate);
                    }

                    var leaf = new System.Security.Cryptography.X509Certificates.X509Certificate2(cert);
                    if (chain.BuildTrusted(leaf))
                        return null;

                    // Several chain elements can report the same status text. Trimming, dropping
                    // empty entries and Distinct keep each message once.
                    var problems = chain.ChainStatus
                        .Select(s => s.StatusInformation.Trim())
                        .Where(s => s.Length > 0)
                        .Distinct();
                    string detail = string.Join("；", problems);
                    return detail.Length > 0 ? detail : "憑證鏈無法連到本機電腦信任的根憑證";
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreadable store, is returned as a problem text. The
                // caller then shows the trust warning instead of the success message.
                return "無法檢查本機電腦的憑證信任：" + ex.Message;
            }
        }

        /// <summary>顯示目前 zip 密碼的取得方式（經 DPAPI 加密存放 / 首次使用自動產生 / 待解密的舊格式等）。</summary>
        private void RefreshZipPwdStatus()
        {
            try
            {
                string text;
                // Three states have their own text. Any other value falls to the default "not yet
                // set" text.
                switch (ZipPassword.GetState())
                {
                    case ZipPasswordState.Configured:
                        text = "已設定（以 Windows DPAPI 加密存放於 config.ini，只有這台電腦能解開）。";
                        break;
                    case ZipPasswordState.Legacy:
                        text = "仍為舊版設定：第一次建立備份時會自動產生新密碼，並在背景把現有備份改用新密碼。";
                        break;
                    case ZipPasswordState.Unreadable:
                        text = "設定值在這台電腦無法解密（可能是從其他電腦複製的設定檔）：第一次建立備份時會自動產生新密碼。";
                        break;
                    default:
                        text = "尚未設定：第一次建立備份時會自動產生隨機密碼，之後可按「顯示目前密碼」查看。";
                        break;
                }

                // The background re-encryption line is added after whichever state text was
                // chosen.
                if (ZipPassword.IsReencryptPending())
                    text += "\n即時監控服務正在（或即將）於背景把現有備份改用目前密碼。";

                lblZipPwdStatus.Text = text;
            }
            catch (Exception ex)
            {
                // On an exception the label shows the error in place of the state text.
                lblZipPwdStatus.Text = "無法讀取密碼狀態：" + ex.Message;
            }
        }
    }
}
