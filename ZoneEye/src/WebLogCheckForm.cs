using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EvnoRio;
using EvnoRio.Repositories;
using EvnoRio.WebLog;

namespace ZoneEye
{
    /// <summary>
    /// 網站紀錄監控設定：選擇要保護的站台（IIS 設定中的站台或手動指定的紀錄資料夾），
    /// 設定檢查項目、間隔、保留天數、白名單、路徑排除與弱點掃描期間；儲存前以 WebLogSettingValidator 驗證。
    /// </summary>
    public class WebLogCheckForm : Form
    {
        /// <summary>
        /// Row model stored in each list item's Tag. Every manually chosen folder shares
        /// WebLogSetting.ManualKey, so for those rows Directory is what tells them apart.
        /// </summary>
        private sealed class SiteRow
        {
            public string Key = "", Name = "", Directory = "", Status = "";
            public long SiteId;
        }

        private readonly WebLogRepository _repo;
        private Label lblIis;
        private ListView lvSites, lvWindows;
        private CheckBox chkEnabled, chkIntegrity, chkAttack;
        private NumericUpDown numInterval, numRetention;
        private TextBox txtWhitelist, txtExclusions, txtWinIps, txtWinNote;
        private DateTimePicker dtpWinStart, dtpWinEnd;

        public WebLogCheckForm()
        {
            // EnsureTables must run before LoadAll, which reads the setting and the scan windows.
            // BuildUi must also come first, because LoadAll fills its controls.
            _repo = new WebLogRepository();
            _repo.EnsureTables();
            BuildUi();
            LoadAll();
        }

        /// <summary>IIS 設定中各站台（或集中紀錄）實際存在的紀錄資料夾。</summary>
        public static List<string> DiscoverIisLogDirs() =>
            IisLogConfigReader.Read().Sources.Select(s => s.Directory)
                .Where(d => d.Length > 0 && Directory.Exists(d)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>每輪執行紀錄狀態的顯示文字。</summary>
        public static string RunStatusText(string status) => status switch
        {
            "OK" => "正常",
            "Skipped" => "略過",
            "Warning" => "警告",
            "Alert" => "竄改告警",
            "Error" => "錯誤",
            "SiteMissing" => "站台不存在",
            _ => status ?? "",
        };

        /// <summary>驗證後儲存設定；有問題時不儲存，回傳問題清單。</summary>
        public static List<string> SaveSetting(IWebLogStore store, WebLogSetting s)
        {
            // Nothing is stamped or written unless validation passes. An empty list means the
            // setting was saved.
            var problems = WebLogSettingValidator.Validate(s);
            if (problems.Count > 0) return problems;
            // Stamped only on success, so a rejected setting object keeps its old UpdatedAt and
            // UpdatedBy.
            s.UpdatedAt = DateTime.Now;
            s.UpdatedBy = ActionLogger.CurrentOperator;
            store.SaveSetting(s);
            return problems;
        }

        /// <summary>驗證後新增弱點掃描期間；有問題時不新增，回傳問題清單。</summary>
        public static List<string> AddScanWindow(IWebLogStore store, WebLogScanWindow w)
        {
            // An empty list means the window was added; otherwise the store is never touched.
            var problems = WebLogSettingValidator.ValidateScanWindow(w);
            if (problems.Count == 0) store.AddScanWindow(w);
            return problems;
        }

        // ==================== 畫面 ====================

        private void BuildUi()
        {
            Text = "網站紀錄監控設定";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(900, 780);
            MinimumSize = new Size(760, 640);
            Font = new Font("Microsoft JhengHei UI", 10f);

            // Rows in order: IIS label, sites (40%), settings (auto), scan windows (60%), buttons
            // (auto). The row index passed to each Controls.Add below must match this order.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(10) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            lblIis = new Label { AutoSize = true, Margin = new Padding(3, 3, 3, 6) };
            root.Controls.Add(lblIis, 0, 0);

            // ① 站台
            var gbSites = new GroupBox { Text = "要保護的站台（選一個）", Dock = DockStyle.Fill, Padding = new Padding(8) };
            // NewList turns MultiSelect off, so OnSave and the selection loop in LoadAll only ever
            // deal with one selected site.
            lvSites = NewList(("站台", 220), ("紀錄資料夾", 380), ("狀態", 220));
            var btnAddDir = new Button { Text = "手動指定紀錄資料夾…", AutoSize = true, Dock = DockStyle.Bottom };
            btnAddDir.Click += (s, e) =>
            {
                using var dlg = new FolderBrowserDialog { Description = "選擇 IIS 紀錄資料夾（通常為 W3SVC{站台 ID}）" };
                if (dlg.ShowDialog(this) == DialogResult.OK) AddManualFolder(dlg.SelectedPath);
            };
            gbSites.Controls.Add(lvSites);
            gbSites.Controls.Add(btnAddDir);
            root.Controls.Add(gbSites, 0, 1);

            // ② 檢查設定
            var gbSet = new GroupBox { Text = "檢查設定", Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(8) };
            var tl = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2 };
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            chkEnabled = new CheckBox { Text = "啟用網站紀錄監控", AutoSize = true, Margin = new Padding(3, 6, 16, 3) };
            chkIntegrity = new CheckBox { Text = "紀錄完整性檢查", AutoSize = true, Margin = new Padding(3, 6, 16, 3) };
            chkAttack = new CheckBox { Text = "攻擊跡象偵測", AutoSize = true, Margin = new Padding(3, 6, 16, 3) };
            // Ranges are 1–60 minutes and 0–3650 days. LoadAll clamps stored values into them, and
            // the casts in OnSave rely on them.
            numInterval = new NumericUpDown { Minimum = 1, Maximum = 60, Width = 60 };
            numRetention = new NumericUpDown { Minimum = 0, Maximum = 3650, Width = 70 };
            flow.Controls.AddRange(new Control[]
            {
                chkEnabled, chkIntegrity, chkAttack,
                Caption("檢查間隔（分鐘）："), numInterval,
                Caption("IIS 紀錄保留天數（0＝所有刪除都告警）："), numRetention,
            });
            tl.Controls.Add(flow, 0, 0);
            tl.SetColumnSpan(flow, 2);
            tl.Controls.Add(Caption("白名單 IP／網段（每行一筆，不分析）："), 0, 1);
            tl.Controls.Add(Caption("路徑排除（每行一筆，以 / 開頭）："), 1, 1);
            txtWhitelist = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 70, Dock = DockStyle.Fill };
            txtExclusions = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 70, Dock = DockStyle.Fill };
            tl.Controls.Add(txtWhitelist, 0, 2);
            tl.Controls.Add(txtExclusions, 1, 2);
            gbSet.Controls.Add(tl);
            root.Controls.Add(gbSet, 0, 2);

            // ③ 弱點掃描期間
            var gbWin = new GroupBox { Text = "弱點掃描期間（期間內的跡象照記，但不寄信）", Dock = DockStyle.Fill, Padding = new Padding(8) };
            lvWindows = NewList(("開始", 150), ("結束", 150), ("來源 IP（空＝全部）", 250), ("說明", 250));
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            // The default window runs from today 00:00 to tomorrow 00:00, one full day.
            dtpWinStart = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy/MM/dd HH:mm", Width = 150, Value = DateTime.Now.Date };
            dtpWinEnd = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy/MM/dd HH:mm", Width = 150, Value = DateTime.Now.Date.AddDays(1) };
            txtWinIps = new TextBox { Width = 150 };
            txtWinNote = new TextBox { Width = 120 };
            var btnAddWin = new Button { Text = "新增", AutoSize = true };
            btnAddWin.Click += (s, e) => OnAddWindow();
            var btnDelWin = new Button { Text = "刪除", AutoSize = true };
            btnDelWin.Click += (s, e) =>
            {
                // Tag holds the WebLogScanWindow stored by LoadWindows. The delete goes by Id and
                // the list is then reloaded from the repository.
                if (lvWindows.SelectedItems.Count == 0 || lvWindows.SelectedItems[0].Tag is not WebLogScanWindow w) return;
                _repo.DeleteScanWindow(w.Id);
                LoadWindows();
            };
            bar.Controls.AddRange(new Control[]
            {
                dtpWinStart, Caption("～"), dtpWinEnd, Caption("IP："), txtWinIps, Caption("說明："), txtWinNote, btnAddWin, btnDelWin,
            });
            gbWin.Controls.Add(lvWindows);
            gbWin.Controls.Add(bar);
            root.Controls.Add(gbWin, 0, 3);

            // 儲存／關閉
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            var btnClose = new Button { Text = "關閉", Width = 100, Height = 32 };
            btnClose.Click += (s, e) => Close();
            var btnSave = new Button { Text = "儲存", Width = 100, Height = 32 };
            btnSave.Click += (s, e) => OnSave();
            bottom.Controls.Add(btnClose);
            bottom.Controls.Add(btnSave);
            root.Controls.Add(bottom, 0, 4);
        }

        private static Label Caption(string text) => new Label { Text = text, AutoSize = true, Margin = new Padding(3, 7, 3, 3) };

        private static ListView NewList(params (string Text, int Width)[] cols)
        {
            var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, GridLines = true };
            foreach (var (text, width) in cols) lv.Columns.Add(text, width);
            return lv;
        }

        // ==================== 載入 ====================

        private void LoadAll()
        {
            var s = _repo.GetSetting();
            var iis = IisLogConfigReader.Read();
            lblIis.Text = iis.IisFound
                ? iis.Message
                : iis.Message + "。若是 IIS 網站，請按「手動指定紀錄資料夾…」。";
            // Grey only when IIS was found and it listed at least one source. IIS found with zero
            // sources still shows the amber colour, but without the manual-folder hint.
            lblIis.ForeColor = iis.IisFound && iis.Sources.Count > 0 ? Color.DimGray : Color.FromArgb(180, 100, 0);

            lvSites.Items.Clear();
            // Either central mode name counts, compared case-insensitively. Any other value, null
            // included, takes the per-site branch.
            bool central = string.Equals(iis.CentralLogFileMode, "CentralW3C", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(iis.CentralLogFileMode, "CentralBinary", StringComparison.OrdinalIgnoreCase);
            // Central mode needs at least one source. Every site then gets Sources[0]'s folder and
            // status, and its key comes from SiteKeyFor(site ID). With no sources the else branch
            // runs and adds no rows.
            if (central && iis.Sources.Count > 0)
            {
                // 集中紀錄：一個紀錄資料夾，以站台 ID 區分各站台。
                var src = iis.Sources[0];
                foreach (var kv in iis.SiteNames)
                    AddRow(new SiteRow { Key = WebLogSetting.SiteKeyFor(kv.Key), SiteId = kv.Key, Name = $"{kv.Value}（站台 {kv.Key}）", Directory = src.Directory, Status = StatusOf(src) });
            }
            else
            {
                foreach (var src in iis.Sources)
                    AddRow(new SiteRow { Key = src.Key, SiteId = src.SiteId, Name = src.DisplayName, Directory = src.Directory, Status = StatusOf(src) });
            }
            // The saved manual folder is listed again even if another site is selected.
            // select:false leaves the choice to the matching loop below.
            if (!string.IsNullOrWhiteSpace(s.ManualDirectory)) AddManualFolder(s.ManualDirectory, select: false);

            foreach (ListViewItem it in lvSites.Items)
            {
                var row = (SiteRow)it.Tag;
                // Keys match case-insensitively. Since all manual rows share one key, a manual row
                // must also match ManualDirectory. If nothing matches, nothing is selected, and
                // OnSave then keeps the stored site fields.
                if (string.Equals(row.Key, s.SiteKey, StringComparison.OrdinalIgnoreCase)
                    && (!WebLogSetting.IsManualKey(row.Key) || string.Equals(row.Directory, s.ManualDirectory, StringComparison.OrdinalIgnoreCase)))
                    it.Selected = true;
            }

            chkEnabled.Checked = s.Enabled;
            chkIntegrity.Checked = s.IntegrityEnabled;
            chkAttack.Checked = s.AttackEnabled;
            // Assigning a NumericUpDown value outside Minimum/Maximum throws, so stored values are
            // clamped. For example, a stored interval of 0 shows as 1, and retention 5000 shows as
            // 3650. Saving writes the clamped value back.
            numInterval.Value = Math.Max(numInterval.Minimum, Math.Min(numInterval.Maximum, s.IntervalMinutes));
            numRetention.Value = Math.Max(numRetention.Minimum, Math.Min(numRetention.Maximum, s.RetentionDays));
            // Shown one per line with CRLF for the multiline TextBox, and stored joined with "\n"
            // (see OnSave).
            txtWhitelist.Text = string.Join("\r\n", WebLogSetting.SplitList(s.Whitelist));
            txtExclusions.Text = string.Join("\r\n", WebLogSetting.SplitList(s.PathExclusions));
            LoadWindows();
        }

        private static string StatusOf(IisLogSource src) => src.CanAnalyze ? "可分析" : string.Join("；", src.Problems);

        private void AddRow(SiteRow row) =>
            lvSites.Items.Add(new ListViewItem(new[] { row.Name, row.Directory, row.Status }) { Tag = row });

        /// <summary>加入手動指定的紀錄資料夾（同一資料夾只列一次）並選取。</summary>
        private void AddManualFolder(string dir, bool select = true)
        {
            // Trimmed, and then compared case-insensitively, so the same folder is never listed
            // twice.
            dir = dir.Trim();
            var it = lvSites.Items.Cast<ListViewItem>().FirstOrDefault(i =>
                WebLogSetting.IsManualKey(((SiteRow)i.Tag).Key) && string.Equals(((SiteRow)i.Tag).Directory, dir, StringComparison.OrdinalIgnoreCase));
            if (it == null)
            {
                var src = IisLogConfigReader.Manual(dir);
                AddRow(new SiteRow { Key = WebLogSetting.ManualKey, Name = src.DisplayName, Directory = dir, Status = StatusOf(src) });
                // AddRow appends, so the new row is the last item.
                it = lvSites.Items[lvSites.Items.Count - 1];
            }
            if (select) it.Selected = true;
        }

        private void LoadWindows()
        {
            lvWindows.Items.Clear();
            foreach (var w in _repo.GetScanWindows())
                lvWindows.Items.Add(new ListViewItem(new[] { $"{w.StartTime:yyyy/MM/dd HH:mm}", $"{w.EndTime:yyyy/MM/dd HH:mm}", w.Ips, w.Note }) { Tag = w });
        }

        // ==================== 儲存 ====================

        private void OnAddWindow()
        {
            // IPs are normalised to a comma-separated list. Blank input gives an empty Ips, which
            // the column header describes as all sources.
            var w = new WebLogScanWindow
            {
                StartTime = dtpWinStart.Value, EndTime = dtpWinEnd.Value,
                Ips = string.Join(",", WebLogSetting.SplitList(txtWinIps.Text)), Note = txtWinNote.Text.Trim(),
            };
            var problems = AddScanWindow(_repo, w);
            if (problems.Count > 0)
            {
                MessageBox.Show(this, string.Join("\r\n", problems), "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The inputs are cleared only after a successful add. On failure they stay so the
            // entry can be corrected, and the dates are always kept.
            txtWinIps.Clear();
            txtWinNote.Clear();
            LoadWindows();
        }

        private void OnSave()
        {
            // Re-read from the repository so that fields this form does not edit keep their stored
            // values.
            var s = _repo.GetSetting();
            // With no site selected, every site field stays as stored.
            if (lvSites.SelectedItems.Count > 0)
            {
                var row = (SiteRow)lvSites.SelectedItems[0].Tag;
                // 換站台時清空紀錄資料夾，由監控服務重新記錄；同站台的資料夾變更由服務自己偵測。
                if (!string.Equals(row.Key, s.SiteKey, StringComparison.OrdinalIgnoreCase)) s.SiteDirectory = "";
                s.SiteKey = row.Key;
                s.SiteId = row.SiteId;
                bool manual = WebLogSetting.IsManualKey(row.Key);
                // Only a manual row overwrites ManualDirectory. Picking an IIS site leaves the old
                // folder stored, so LoadAll lists it again.
                if (manual) s.ManualDirectory = row.Directory;
                s.SiteName = manual ? "" : row.Name;
            }
            s.Enabled = chkEnabled.Checked;
            s.IntegrityEnabled = chkIntegrity.Checked;
            s.AttackEnabled = chkAttack.Checked;
            // The casts cannot overflow because the controls cap values at 60 and 3650.
            s.IntervalMinutes = (int)numInterval.Value;
            s.RetentionDays = (int)numRetention.Value;
            s.Whitelist = string.Join("\n", WebLogSetting.SplitList(txtWhitelist.Text));
            s.PathExclusions = string.Join("\n", WebLogSetting.SplitList(txtExclusions.Text));
            // Repository exceptions are reported and the form stays open. Validation problems also
            // keep it open, with nothing written.
            try
            {
                var problems = SaveSetting(_repo, s);
                if (problems.Count > 0)
                {
                    MessageBox.Show(this, string.Join("\r\n", problems), "設定有誤", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                MessageBox.Show(this, "設定已儲存，最慢 1 分鐘內生效。", "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "儲存失敗：" + ex.Message, "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
