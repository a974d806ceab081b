/*
 * Edits the settings for the database keyword check: the on/off switch, the check period, an
 * optional run window, large-table handling and alert options, plus grids of scan targets and
 * match rules. Every read and write goes through one DbKeywordCheckConfigRepository that the
 * constructor creates. BuildUi must create all controls before LoadAll fills them from the
 * repository. Target and rule edits are written as soon as their dialog returns OK, and the grid
 * is then reloaded. The global settings are written only when the save button runs SaveGlobal.
 * Attack-rule and rule-pack status labels are refreshed after the related dialogs close.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using EvnoRio;
using EvnoRio.DataAccess;
using EvnoRio.Enum;
using EvnoRio.Licensing;
using EvnoRio.Repositories;
using MELNERIO.Security.RulePack;

namespace ZoneEye
{
    /// <summary>
    /// 資料庫關鍵字檢查設定。
    /// 啟用開關、檢查週期、掃描目標、規則清單的 CRUD；儲存後下次檢查週期生效。
    /// </summary>
    public class DbKeywordCheckForm : Form
    {
        /// <summary>
        /// Shared by every load, save, delete and dialog in this form, and passed to the built-in
        /// attack rules dialog so both edit the same store.
        /// </summary>
        private readonly DbKeywordCheckConfigRepository _repo;

        // 全域設定
        private CheckBox chkEnabled;
        private ComboBox cboPeriod;
        private CheckBox chkScanWindow;
        private DateTimePicker dtpWindowStart;
        private DateTimePicker dtpWindowEnd;
        private NumericUpDown numMaxRows;
        private ComboBox cboBigTableMode;
        private NumericUpDown numTableDelay;
        private NumericUpDown numReminderDays;
        private CheckBox chkNotifyResolved;
        private Label lblBuiltinAttack;
        private Label lblRulePack;

        // 目標 / 規則
        private DataGridView gridTargets;
        private GroupBox grpTargets;
        private Label lblTargetLimitHint;
        /// <summary>
        /// Title shown when the license reports no target limit; UpdateTargetLimitUi swaps in a
        /// limit-specific title and restores this one when the limit goes away.
        /// </summary>
        private const string TargetsGroupTitleDefault = "檢查目標（可設定多個資料庫）";
        private DataGridView gridRules;

        /// <summary>
        /// Display text paired with the stored period in minutes. cboPeriod items are added in this
        /// order, so an index found here with FindIndex is also the combo box index.
        /// </summary>
        private static readonly (string Text, int Minutes)[] PeriodOptions =
        {
            ("每 2 小時", 120),
            ("每 6 小時", 360),
            ("每 12 小時", 720),
            ("每 24 小時", 1440)
        };

        /// <summary>
        /// The provider is built from the application-wide database type and connection string, so
        /// the settings live in the program's own database, not in the scanned targets.
        /// </summary>
        public DbKeywordCheckForm()
        {
            var provider = DatabaseFactory.CreateDatabaseProvider(Utility.DatabaseType, Utility.ConnectionString);
            _repo = new DbKeywordCheckConfigRepository(provider, Utility.DatabaseType);
            // BuildUi has to run first, because LoadAll writes straight into the controls it
            // creates.
            BuildUi();
            LoadAll();
        }

        private void BuildUi()
        {
            Text = "資料庫關鍵字檢查設定";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(960, 720);
            Font = new Font("Microsoft JhengHei UI", 10f);
            MinimumSize = new Size(820, 600);

            // Single-column layout: the global settings and bottom bar take their natural height,
            // and the targets and rules grids share the rest at 42 and 58 percent.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(12)
            };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));        // 全域設定
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 42));     // 目標
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 58));     // 規則
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));        // 關閉 / 儲存
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(root);

            // Each group goes into the row whose RowStyle was set for it above, so changing this
            // order without changing the styles would give the wrong sizes.
            root.Controls.Add(BuildGlobalGroup(), 0, 0);
            root.Controls.Add(BuildTargetsGroup(), 0, 1);
            root.Controls.Add(BuildRulesGroup(), 0, 2);
            root.Controls.Add(BuildBottomBar(), 0, 3);
        }

        // ---------------- 全域設定群組 ----------------
        private Control BuildGlobalGroup()
        {
            var gb = new GroupBox
            {
                Text = "檢查排程",
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                AutoSize = true
            };

            // Controls wrap left to right, and SetFlowBreak calls below force new lines so that
            // related options stay together on one line.
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = true
            };
            gb.Controls.Add(panel);

            chkEnabled = new CheckBox { Text = "啟用資料庫關鍵字檢查", AutoSize = true, Margin = new Padding(3, 8, 20, 8) };
            panel.Controls.Add(chkEnabled);

            panel.Controls.Add(new Label { Text = "檢查頻率：", AutoSize = true, Margin = new Padding(3, 11, 0, 8) });
            // DropDownList means the user can only pick the fixed PeriodOptions texts; a custom
            // value can only appear through LoadGlobal.
            cboPeriod = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, Margin = new Padding(3, 7, 20, 8) };
            foreach (var o in PeriodOptions)
            {
                cboPeriod.Items.Add(o.Text);
            }
            panel.Controls.Add(cboPeriod);

            chkScanWindow = new CheckBox { Text = "限定執行時段", AutoSize = true, Margin = new Padding(3, 8, 6, 8) };
            // Keeps the two time pickers usable only while the window option is ticked; LoadGlobal
            // also calls the toggle because setting Checked to its current value raises no event.
            chkScanWindow.CheckedChanged += (s, e) => ToggleWindowControls();
            panel.Controls.Add(chkScanWindow);

            dtpWindowStart = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "HH:mm",
                ShowUpDown = true,
                Width = 80,
                Margin = new Padding(3, 7, 3, 8)
            };
            panel.Controls.Add(dtpWindowStart);
            panel.Controls.Add(new Label { Text = "～", AutoSize = true, Margin = new Padding(0, 11, 0, 8) });
            dtpWindowEnd = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "HH:mm",
                ShowUpDown = true,
                Width = 80,
                Margin = new Padding(3, 7, 20, 8)
            };
            panel.Controls.Add(dtpWindowEnd);
            panel.SetFlowBreak(dtpWindowEnd, true);

            panel.Controls.Add(new Label { Text = "大表門檻(列數)：", AutoSize = true, Margin = new Padding(3, 11, 0, 8) });
            // Upper bound of two billion rows with a step of one million; LoadGlobal clamps stored
            // values into this range before assigning.
            numMaxRows = new NumericUpDown { Minimum = 0, Maximum = 2000000000, Increment = 1000000, ThousandsSeparator = true, Width = 130, Margin = new Padding(3, 7, 20, 8) };
            panel.Controls.Add(numMaxRows);

            panel.Controls.Add(new Label { Text = "超過門檻：", AutoSize = true, Margin = new Padding(3, 11, 0, 8) });
            cboBigTableMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150, Margin = new Padding(3, 7, 20, 8) };
            // Index 0 is stored as "Sample" and index 1 as "Skip"; SaveGlobal and LoadGlobal rely
            // on this order.
            cboBigTableMode.Items.AddRange(new object[] { "取樣掃描(10%)", "跳過並記錄" });
            panel.Controls.Add(cboBigTableMode);

            panel.Controls.Add(new Label { Text = "逐表喘息(秒)：", AutoSize = true, Margin = new Padding(3, 11, 0, 8) });
            numTableDelay = new NumericUpDown { Minimum = 0, Maximum = 300, Width = 70, Margin = new Padding(3, 7, 3, 8) };
            panel.Controls.Add(numTableDelay);
            panel.SetFlowBreak(numTableDelay, true);

            panel.Controls.Add(new Label { Text = "告警：持續存在的項目每隔(天)彙整提醒：", AutoSize = true, Margin = new Padding(3, 11, 0, 8) });
            // Defaults to 7 days, but LoadGlobal overwrites it with the stored value; 0 turns the
            // reminder off, as the label beside it says.
            numReminderDays = new NumericUpDown { Minimum = 0, Maximum = 90, Value = 7, Width = 60, Margin = new Padding(3, 7, 3, 8) };
            panel.Controls.Add(numReminderDays);
            panel.Controls.Add(new Label { Text = "（0＝不提醒）", AutoSize = true, Margin = new Padding(0, 11, 20, 8) });
            chkNotifyResolved = new CheckBox { Text = "項目消失時寄「已清除」通知", AutoSize = true, Checked = true, Margin = new Padding(3, 8, 3, 8) };
            panel.Controls.Add(chkNotifyResolved);
            panel.SetFlowBreak(chkNotifyResolved, true);

            // 內建攻擊特徵規則（v2.2.0）：摘要 + 設定對話窗
            lblBuiltinAttack = new Label { AutoSize = true, Margin = new Padding(3, 11, 6, 8) };
            panel.Controls.Add(lblBuiltinAttack);
            var btnBuiltin = new Button
            {
                Text = "內建攻擊特徵設定…",
                AutoSize = true,
                Margin = new Padding(3, 5, 3, 8)
            };
            // The dialog works on the shared repository. The label is refreshed after any close,
            // OK or not, so it shows whatever the dialog wrote.
            btnBuiltin.Click += (s, e) =>
            {
                using (var dlg = new BuiltinAttackRulesDialog(_repo))
                {
                    dlg.ShowDialog(this);
                    UpdateBuiltinAttackLabel();
                }
            };
            panel.Controls.Add(btnBuiltin);
            panel.SetFlowBreak(btnBuiltin, true);

            // 規則更新檔（v2.3.0）：狀態 + 匯入更新檔
            lblRulePack = new Label { AutoSize = true, Margin = new Padding(3, 11, 6, 8) };
            panel.Controls.Add(lblRulePack);
            var btnImport = new Button
            {
                Text = "匯入規則更新檔…",
                AutoSize = true,
                Margin = new Padding(3, 5, 3, 8)
            };
            // The import can change the effective rule catalog, so both the attack-rule count and
            // the rule-pack status label are refreshed afterwards.
            btnImport.Click += (s, e) =>
            {
                ImportRulePack();
                UpdateBuiltinAttackLabel();
            };
            panel.Controls.Add(btnImport);

            return gb;
        }

        /// <summary>
        /// Ties the enabled state of both time pickers to the window checkbox; SaveGlobal writes
        /// the times only while the box is ticked.
        /// </summary>
        private void ToggleWindowControls()
        {
            dtpWindowStart.Enabled = chkScanWindow.Checked;
            dtpWindowEnd.Enabled = chkScanWindow.Checked;
        }

        // ---------------- 目標群組 ----------------
        private Control BuildTargetsGroup()
        {
            var gb = new GroupBox
            {
                // 若非訂閱授權（目標數上限=1），必須能在 Text 上呈現，
                // 不然客戶會以為「檢查目標（可設定多個資料庫）」這句話是叫他新增。
                Text = TargetsGroupTitleDefault,
                Dock = DockStyle.Fill,
                Padding = new Padding(10)
            };
            // Kept as a field so UpdateTargetLimitUi can rewrite the group title after every
            // target reload.
            grpTargets = gb;

            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2
            };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            gb.Controls.Add(panel);

            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            var btnAdd = new Button { Text = "新增", AutoSize = true };
            var btnEdit = new Button { Text = "編輯", AutoSize = true };
            var btnDel = new Button { Text = "刪除", AutoSize = true };
            var btnTest = new Button { Text = "測試連線", AutoSize = true };
            btnAdd.Click += (s, e) => AddTarget();
            btnEdit.Click += (s, e) => EditSelectedTarget();
            btnDel.Click += (s, e) => DeleteSelectedTarget();
            btnTest.Click += (s, e) => TestSelectedTarget();
            toolbar.Controls.AddRange(new Control[] { btnAdd, btnEdit, btnDel, btnTest });
            // Hidden until UpdateTargetLimitUi finds more targets configured than the license
            // allows.
            lblTargetLimitHint = new Label
            {
                AutoSize = true,
                ForeColor = Color.Firebrick,
                Margin = new Padding(12, 8, 3, 3),
                Visible = false
            };
            toolbar.Controls.Add(lblTargetLimitHint);
            panel.Controls.Add(toolbar, 0, 0);

            gridTargets = NewGrid();
            // 主鍵以隱藏欄保留
            gridTargets.Columns.Add(new DataGridViewTextBoxColumn { Name = "TargetId", Visible = false });
            // Column Names are the keys GetSelectedTarget and UpdateTargetLimitUi use to read
            // cells, and LoadTargets adds values by position in this same column order.
            gridTargets.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "啟用", Name = "IsEnabled", Width = 50 });
            gridTargets.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "類型", Name = "DbType", Width = 70 });
            gridTargets.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "伺服器", Name = "TargetServer", Width = 160 });
            gridTargets.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "資料庫", Name = "TargetDatabase", Width = 140 });
            gridTargets.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "帳號", Name = "TargetUser", Width = 100 });
            gridTargets.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "排除資料表", Name = "ExcludeTables", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            // RowIndex is -1 for a header double-click, which would otherwise open the editor for
            // whatever row is current.
            gridTargets.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditSelectedTarget(); };
            panel.Controls.Add(gridTargets, 0, 1);

            return gb;
        }

        // ---------------- 規則群組 ----------------
        private Control BuildRulesGroup()
        {
            var gb = new GroupBox
            {
                Text = "檢查規則（Keyword＝關鍵字比對；Regex＝正則，需填 SQL 粗篩樣式）",
                Dock = DockStyle.Fill,
                Padding = new Padding(10)
            };

            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2
            };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            gb.Controls.Add(panel);

            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            var btnAdd = new Button { Text = "新增", AutoSize = true };
            var btnEdit = new Button { Text = "編輯", AutoSize = true };
            var btnDel = new Button { Text = "刪除", AutoSize = true };
            var btnTest = new Button { Text = "測試規則", AutoSize = true };
            var btnDefault = new Button { Text = "還原預設規則", AutoSize = true };
            // Passing null makes the dialog create a new rule instead of editing one.
            btnAdd.Click += (s, e) => EditRule(null);
            btnEdit.Click += (s, e) => EditSelectedRule();
            btnDel.Click += (s, e) => DeleteSelectedRule();
            btnTest.Click += (s, e) => TestSelectedRule();
            btnDefault.Click += (s, e) => RestoreDefaultRules();
            toolbar.Controls.AddRange(new Control[] { btnAdd, btnEdit, btnDel, btnTest, btnDefault });
            panel.Controls.Add(toolbar, 0, 0);

            gridRules = NewGrid();
            // Hidden key column read by GetSelectedRule for edit and delete; like the targets
            // grid, LoadRules fills cells by position in this order.
            gridRules.Columns.Add(new DataGridViewTextBoxColumn { Name = "RuleId", Visible = false });
            gridRules.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "啟用", Name = "IsEnabled", Width = 50 });
            gridRules.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "名稱", Name = "RuleName", Width = 140 });
            gridRules.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "型別", Name = "RuleType", Width = 80 });
            gridRules.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "分類", Name = "Category", Width = 70 });
            gridRules.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "樣式", Name = "Pattern", Width = 180 });
            gridRules.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "SQL粗篩", Name = "SqlPrefilter", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            gridRules.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "來源", Name = "Source", Width = 70 });
            gridRules.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditSelectedRule(); };
            panel.Controls.Add(gridRules, 0, 1);

            return gb;
        }

        // ---------------- 底部儲存/關閉 ----------------
        private Control BuildBottomBar()
        {
            // Right-to-left flow puts the first-added Close button at the far right, with Save to
            // its left.
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Padding = new Padding(0, 8, 0, 0)
            };
            var btnClose = new Button { Text = "關閉", AutoSize = true, Margin = new Padding(6, 0, 0, 0) };
            var btnSave = new Button { Text = "儲存設定", AutoSize = true, Margin = new Padding(6, 0, 0, 0) };
            btnClose.Click += (s, e) => Close();
            btnSave.Click += (s, e) => SaveGlobal();
            panel.Controls.Add(btnClose);
            panel.Controls.Add(btnSave);
            return panel;
        }

        /// <summary>
        /// Read-only, single full-row selection, so CurrentRow is always the one row the edit,
        /// delete and test actions work on; the checkbox columns only display state.
        /// </summary>
        private static DataGridView NewGrid()
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };
        }

        // ---------------- 資料載入 / 儲存 ----------------
        private void LoadAll()
        {
            // Makes sure the storage tables exist before any read. The first failure shows one
            // error and skips the remaining loads, so later grids may stay empty.
            try
            {
                _repo.EnsureTablesExists();
                LoadGlobal();
                LoadTargets();
                LoadRules();
            }
            catch (Exception ex)
            {
                MessageBox.Show("讀取設定失敗：" + ex.Message, "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Copies the stored setting into the controls. Values outside a control's range are
        /// clamped, because assigning them directly would throw.
        /// </summary>
        private void LoadGlobal()
        {
            chkEnabled.Checked = _repo.IsCheckerEnabled();
            var s = _repo.GetSetting();
            // An exact minute match selects the preset; any other stored period becomes an extra
            // custom item, so it is not lost on save.
            int idx = Array.FindIndex(PeriodOptions, o => o.Minutes == s.CheckPeriodMinutes);
            if (idx < 0)
            {
                // For example, 90 minutes becomes the item "自訂（90 分鐘）". SaveGlobal later takes the
                // first run of digits back out of that text. The Contains check stops a second
                // load from adding the item twice.
                string custom = $"自訂（{s.CheckPeriodMinutes} 分鐘）";
                if (!cboPeriod.Items.Contains(custom))
                    cboPeriod.Items.Add(custom);
                cboPeriod.SelectedItem = custom;
            }
            else cboPeriod.SelectedIndex = idx;

            // The window counts as set only if both ends are non-blank; a half-filled window shows
            // as unchecked.
            bool windowSet = !string.IsNullOrWhiteSpace(s.ScanWindowStart) && !string.IsNullOrWhiteSpace(s.ScanWindowEnd);
            chkScanWindow.Checked = windowSet;
            // The pickers still get a value when no window is stored, defaulting to 02:00 and
            // 05:00 today, so ticking the box shows a sensible range.
            dtpWindowStart.Value = ParseTimeOrDefault(s.ScanWindowStart, 2);
            dtpWindowEnd.Value = ParseTimeOrDefault(s.ScanWindowEnd, 5);
            ToggleWindowControls();

            // A negative count becomes 0 and anything above the control's two-billion maximum is
            // capped before it is assigned.
            numMaxRows.Value = Math.Min((decimal)Math.Max(s.MaxRowsPerTable, 0L), numMaxRows.Maximum);
            // Only "Skip" in any casing selects the skip mode; null, empty or any other text falls
            // back to sampling.
            cboBigTableMode.SelectedIndex = string.Equals(s.BigTableMode, "Skip", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            numTableDelay.Value = Math.Min(Math.Max(s.TableDelaySeconds, 0), numTableDelay.Maximum);
            // Clamped to 0..90 days to match the control range.
            numReminderDays.Value = Math.Min(Math.Max(s.ReminderDays, 0), (int)numReminderDays.Maximum);
            chkNotifyResolved.Checked = s.NotifyResolved;
            UpdateBuiltinAttackLabel();
        }

        /// <summary>
        /// Loads the merged catalog of built-in and imported rules, then applies the global switch
        /// and per-rule overrides to count the rules actually in use. If the catalog call throws,
        /// packStatus stays null and the rule-pack label shows its failure text.
        /// </summary>
        private void UpdateBuiltinAttackLabel()
        {
            // 內建＋使用者更新檔合併後的實際使用組數。
            EvnoRio.DbKeyword.RulePackStatus packStatus = null;
            try
            {
                // The catalog call returns a pair: Item1 is the effective rule list, Item2 is the
                // rule-pack status shown in the second label.
                var cat = EvnoRio.DbKeyword.RulePackStore.LoadCatalog(
                    EvnoRio.ScanLicense.GetLicenseInfo(""), new EvnoRio.Repositories.MelnerioRulePackRepository());
                var effective = cat.Item1;
                packStatus = cat.Item2;
                var settingForLabel = _repo.GetSetting();
                var overrides = _repo.GetAttackRuleOverrides();
                // ResolveEnabled takes the stored overrides and the switch, so the label shows the
                // number of enabled rules out of the whole catalog.
                var effectiveRules = EvnoRio.DbKeyword.BuiltinAttackRules.ResolveEnabled(
                    effective, settingForLabel.BuiltinAttackEnabled, overrides);
                lblBuiltinAttack.Text = settingForLabel.BuiltinAttackEnabled
                    ? $"攻擊特徵檢查：已啟用（{effectiveRules.Count}／{effective.Count} 組，內建 v{"2.2.0"}）"
                    : "攻擊特徵檢查：已停用";
            }
            catch (Exception ex)
            {
                lblBuiltinAttack.Text = "攻擊特徵檢查：讀取設定失敗（" + ex.Message + "）";
            }
            // Runs even after an exception, so the rule-pack label is updated in every case.
            UpdateRulePackLabel(lblRulePack, packStatus);
        }

        /// <summary>攻擊偵測規則更新檔狀態顯示。</summary>
        internal static void UpdateRulePackLabel(Label lblRulePack, EvnoRio.DbKeyword.RulePackStatus st)
        {
            lblRulePack.ForeColor = SystemColors.ControlText;
            if (st == null)
            {
                lblRulePack.Text = "規則更新：讀取狀態失敗";
                lblRulePack.ForeColor = Color.Firebrick;
                return;
            }
            // A timestamp longer than ten characters keeps only its first ten, which is the date
            // part of an ISO-style value. Shorter text is shown as is and null becomes empty.
            var issued = (st.IssuedAt != null && st.IssuedAt.Length >= 10) ? st.IssuedAt.Substring(0, 10) : (st.IssuedAt ?? "");
            switch (st.State)
            {
                case EvnoRio.DbKeyword.RulePackState.None:
                    lblRulePack.Text = "規則更新：未匯入（只使用內建規則；規則更新為訂閱方案功能）";
                    break;
                case EvnoRio.DbKeyword.RulePackState.Active:
                    lblRulePack.Text = $"規則更新：{st.PackId}（發行 {issued}，{st.RuleCount} 條）使用中";
                    lblRulePack.ForeColor = Color.DarkGreen;
                    break;
                case EvnoRio.DbKeyword.RulePackState.NotSubscribed:
                    lblRulePack.Text = $"規則更新：{st.PackId} 暫停使用（授權非訂閱，只使用內建規則）";
                    lblRulePack.ForeColor = Color.Firebrick;
                    break;
                default:
                    lblRulePack.Text = "規則更新：" + st.Message;
                    lblRulePack.ForeColor = Color.Firebrick;
                    break;
            }
        }

        /// <summary>
        /// Hands the whole import to RulePackImportFlow with this form as owner; the caller
        /// refreshes the labels afterwards.
        /// </summary>
        private void ImportRulePack()
        {
            RulePackImportFlow.Run(this);
        }

        /// <summary>
        /// Parses a stored time such as "02:30" into today at that time. Null, empty or unparsable
        /// text gives today plus defaultHour, for example 2 giving 02:00.
        /// </summary>
        private static DateTime ParseTimeOrDefault(string hhmm, int defaultHour)
        {
            var today = DateTime.Today;
            if (TimeSpan.TryParse(hhmm, out var ts)) return today.Add(ts);
            return today.AddHours(defaultHour);
        }

        /// <summary>
        /// Rebuilds the grid from every stored target. GetTargets(false) is also used when looking
        /// targets up by id in the edit and test actions.
        /// </summary>
        private void LoadTargets()
        {
            gridTargets.Rows.Clear();
            foreach (var t in _repo.GetTargets(false))
            {
                gridTargets.Rows.Add(
                    t.TargetId, t.IsEnabled, t.DbType, t.TargetServer, t.TargetDatabase, t.TargetUser, t.ExcludeTables);
            }
            // Refreshed after every reload, so the title and the over-limit hint follow the
            // current row count.
            UpdateTargetLimitUi();
        }

        /// <summary>
        /// Checks the license limit before opening the editor. An unreadable license blocks adding
        /// completely instead of letting the limit be skipped.
        /// </summary>
        private void AddTarget()
        {
            try
            {
                var lic = ScanLicense.GetLicenseInfo("");
                int? limit = LicenseFeatures.DbKeywordTargetLimit(lic);
                // A null limit means no cap. With a limit of 1 and one row already shown, the
                // count reaches the limit and the dialog is not opened.
                if (limit.HasValue && gridTargets.Rows.Count >= limit.Value)
                {
                    var kind = LicenseFeatures.LicenseKindText(lic);
                    MessageBox.Show(
                        $"目前授權（{kind}）可設定 {limit.Value} 組檢查目標（伺服器＋資料庫）。\n" +
                        "如需檢查多個資料庫，請洽悅鼎軟體訂閱方案。",
                        "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("讀取授權失敗，無法新增檢查目標：" + ex.Message, "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            EditTarget(null);
        }

        /// <summary>依目前授權刷新群組標題與上限提示（非訂閱授權以 Text 告知列數，別只靠新增時丟錯誤）。</summary>
        private void UpdateTargetLimitUi()
        {
            // Both controls are created in BuildTargetsGroup; the guard only matters if a reload
            // ever runs before the UI is built.
            if (grpTargets == null || lblTargetLimitHint == null) return;
            try
            {
                var lic = ScanLicense.GetLicenseInfo("");
                int? limit = LicenseFeatures.DbKeywordTargetLimit(lic);
                // With no limit the default title is restored and the hint hidden, undoing any
                // earlier limited state.
                if (!limit.HasValue)
                {
                    grpTargets.Text = TargetsGroupTitleDefault;
                    lblTargetLimitHint.Visible = false;
                    return;
                }

                var kind = LicenseFeatures.LicenseKindText(lic);
                grpTargets.Text = $"檢查目標（目前授權：{kind}，可設定 {limit.Value} 組伺服器＋資料庫）";
                // 明確告知其餘目標不會被檢查，避免客戶以為只是少顯示。
                if (gridTargets.Rows.Count > limit.Value)
                {
                    // Finds the first grid row, in display order, whose IsEnabled cell converts to
                    // true; a null cell converts to false. That row is named in the hint text.
                    var firstEnabled = System.Linq.Enumerable.FirstOrDefault(
                        System.Linq.Enumerable.Cast<DataGridViewRow>(gridTargets.Rows),
                        r => System.Convert.ToBoolean(r.Cells["IsEnabled"].Value));
                    string active = firstEnabled != null
                        ? $"{firstEnabled.Cells["TargetServer"].Value}/{firstEnabled.Cells["TargetDatabase"].Value}"
                        : "目前沒有啟用的目標";
                    // For example, with a limit of 1 and three rows, the hint reports 3 configured
                    // and names the first enabled server/database as the only one checked.
                    lblTargetLimitHint.Text =
                        $"已設定 {gridTargets.Rows.Count} 組，依授權只檢查第 1 組啟用中的目標（{active}），其餘不會檢查";
                    lblTargetLimitHint.Visible = true;
                }
                else
                {
                    lblTargetLimitHint.Visible = false;
                }
            }
            catch
            {
                // Any failure while reading the license or grid only hides the hint; the title
                // keeps whatever it had.
                lblTargetLimitHint.Visible = false;
            }
        }

        /// <summary>
        /// Rebuilds the rules grid in the column order defined in BuildRulesGroup.
        /// </summary>
        private void LoadRules()
        {
            gridRules.Rows.Clear();
            foreach (var r in _repo.GetRules(false))
            {
                gridRules.Rows.Add(
                    r.RuleId, r.IsEnabled, r.RuleName, r.RuleType, r.Category, r.Pattern, r.SqlPrefilter, r.Source);
            }
        }

        // ---------------- 事件：儲存全域設定 ----------------
        private void SaveGlobal()
        {
            // Turns the selected period text back into minutes, writes the settings, the enabled
            // flag and the alert options in that order, then logs. There is no rollback here, so
            // if a later call throws, the earlier writes stay.
            try
            {
                string selected = cboPeriod.SelectedItem?.ToString() ?? "";
                int minutes;
                // FirstOrDefault on this value-tuple array returns a default tuple with a null
                // Text when nothing matches, which is what the null check below tests.
                var found = PeriodOptions.FirstOrDefault(o => o.Text == selected);
                if (found.Text != null)
                {
                    minutes = found.Minutes;
                }
                else
                {
                    // 自訂：沿用原本值
                    var m = System.Text.RegularExpressions.Regex.Match(selected, @"(\d+)");
                    // The custom text from LoadGlobal keeps its minutes as digits, so "自訂（90 分鐘）"
                    // gives 90. With no selection the text is empty and the period falls back to
                    // 1440.
                    minutes = m.Success ? int.Parse(m.Value) : 1440;
                }

                // When the window box is unticked, both times are stored as empty strings, which
                // LoadGlobal reads as no window. Reminder days and resolved-notice are not in this
                // object; UpdateAlertSetting writes them below.
                _repo.UpsertSetting(new DbKeywordCheckSetting
                {
                    CheckPeriodMinutes = minutes,
                    ScanWindowStart = chkScanWindow.Checked ? dtpWindowStart.Value.ToString("HH:mm") : "",
                    ScanWindowEnd = chkScanWindow.Checked ? dtpWindowEnd.Value.ToString("HH:mm") : "",
                    MaxRowsPerTable = (long)numMaxRows.Value,
                    BigTableMode = cboBigTableMode.SelectedIndex == 1 ? "Skip" : "Sample",
                    TableDelaySeconds = (int)numTableDelay.Value
                });

                _repo.SetCheckerEnabled(chkEnabled.Checked);
                _repo.UpdateAlertSetting((int)numReminderDays.Value, chkNotifyResolved.Checked);

                // The event code is given as a raw number cast to the enum; the log line records
                // the switch, the period and the window, or "不限" when no window is set.
                var code = (EvnoRio.Enum.EventCode)5204;
                Utility.WriteLog(code, $"【異動資料庫關鍵字檢查設定】：啟用={chkEnabled.Checked}，頻率={minutes}分鐘，" +
                    $"時段={(chkScanWindow.Checked ? $"{dtpWindowStart.Value:HH:mm}-{dtpWindowEnd.Value:HH:mm}" : "不限")}");

                MessageBox.Show("設定已儲存，將於下一個檢查週期生效", "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("儲存失敗：" + ex.Message, "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ---------------- 事件：目標 ----------------
        private DbKeywordCheckTarget GetSelectedTarget()
        {
            // Builds a target from the grid cells only, so it has no password. Callers that need
            // the password look the target up again in the repository by TargetId.
            if (gridTargets.CurrentRow == null) return null;
            var row = gridTargets.CurrentRow;
            return new DbKeywordCheckTarget
            {
                TargetId = Convert.ToInt32(row.Cells["TargetId"].Value),
                IsEnabled = Convert.ToBoolean(row.Cells["IsEnabled"].Value),
                DbType = row.Cells["DbType"].Value?.ToString() ?? "MSSQL",
                TargetServer = row.Cells["TargetServer"].Value?.ToString() ?? "",
                TargetDatabase = row.Cells["TargetDatabase"].Value?.ToString() ?? "",
                TargetUser = row.Cells["TargetUser"].Value?.ToString() ?? "",
                ExcludeTables = row.Cells["ExcludeTables"].Value?.ToString() ?? ""
            };
        }

        private void EditSelectedTarget()
        {
            // Edit reloads the stored target by id so the dialog gets fields the grid does not
            // show, such as the password.
            var sel = GetSelectedTarget();
            if (sel == null)
            {
                MessageBox.Show("請先選取一個目標");
                return;
            }
            // 重新取含密碼的完整資料
            var full = _repo.GetTargets(false).FirstOrDefault(x => x.TargetId == sel.TargetId);
            EditTarget(full);
        }

        /// <summary>
        /// Serves both add (null) and edit. The target is written and the grid reloaded only on OK.
        /// A write failure shows an error and leaves the grid as it was.
        /// </summary>
        private void EditTarget(DbKeywordCheckTarget target)
        {
            using (var dlg = new TargetEditDialog(target))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // Upsert uses the dialog's Result, so whether a row is inserted or updated
                        // depends on the target id it carries.
                        _repo.UpsertTarget(dlg.Result);
                        LoadTargets();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("儲存目標失敗：" + ex.Message, "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Asks for confirmation showing server/database, then deletes by the hidden TargetId and
        /// reloads so the limit hint is recomputed.
        /// </summary>
        private void DeleteSelectedTarget()
        {
            var sel = GetSelectedTarget();
            if (sel == null)
            {
                MessageBox.Show("請先選取一個目標");
                return;
            }
            if (MessageBox.Show($"確定刪除目標 {sel.TargetServer}/{sel.TargetDatabase}？", "確認", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                _repo.DeleteTarget(sel.TargetId);
                LoadTargets();
            }
        }

        /// <summary>
        /// Opens a SQL Server connection with the stored credentials of the selected target and
        /// reports how many base tables it can see; any failure, including login or timeout, is
        /// shown as a connection error.
        /// </summary>
        private void TestSelectedTarget()
        {
            var sel = GetSelectedTarget();
            if (sel == null)
            {
                MessageBox.Show("請先選取一個目標");
                return;
            }
            // The stored record supplies the password. If no stored target has this id, the test
            // silently does nothing.
            var full = _repo.GetTargets(false).FirstOrDefault(x => x.TargetId == sel.TargetId);
            if (full == null) return;

            // The wait cursor is reset in finally, so it also comes back after a failed
            // connection.
            Cursor = Cursors.WaitCursor;
            try
            {
                // Built with SqlConnectionStringBuilder, so server, database, user and password
                // are escaped into the connection string instead of being concatenated; the
                // connect timeout is 15 seconds.
                var csb = new SqlConnectionStringBuilder
                {
                    DataSource = full.TargetServer ?? "",
                    InitialCatalog = full.TargetDatabase ?? "",
                    UserID = full.TargetUser ?? "",
                    Password = full.TargetPassword ?? "",
                    TrustServerCertificate = true,
                    ConnectTimeout = 15
                };
                using (var conn = new SqlConnection(csb.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // Counts only BASE TABLE rows visible to this login, so views are excluded
                        // from the reported count.
                        cmd.CommandText = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE'";
                        int tables = Convert.ToInt32(cmd.ExecuteScalar());
                        MessageBox.Show($"連線成功，可掃描 {tables} 張資料表", "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("連線失敗：" + ex.Message, "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        // ---------------- 事件：規則 ----------------
        private DbKeywordCheckRule GetSelectedRule()
        {
            // Reads the rule back from grid cells. Missing cells default to "Keyword", "Tamper"
            // and "Local", so a blank type is treated as a keyword rule.
            if (gridRules.CurrentRow == null) return null;
            var row = gridRules.CurrentRow;
            return new DbKeywordCheckRule
            {
                RuleId = Convert.ToInt32(row.Cells["RuleId"].Value),
                IsEnabled = Convert.ToBoolean(row.Cells["IsEnabled"].Value),
                RuleName = row.Cells["RuleName"].Value?.ToString() ?? "",
                RuleType = row.Cells["RuleType"].Value?.ToString() ?? "Keyword",
                Category = row.Cells["Category"].Value?.ToString() ?? "Tamper",
                Pattern = row.Cells["Pattern"].Value?.ToString() ?? "",
                SqlPrefilter = row.Cells["SqlPrefilter"].Value?.ToString() ?? "",
                Source = row.Cells["Source"].Value?.ToString() ?? "Local"
            };
        }

        /// <summary>
        /// Editing works from the grid copy; unlike targets, rules are not reloaded from the
        /// repository first.
        /// </summary>
        private void EditSelectedRule()
        {
            var sel = GetSelectedRule();
            if (sel == null)
            {
                MessageBox.Show("請先選取一條規則");
                return;
            }
            EditRule(sel);
        }

        /// <summary>
        /// Null opens the dialog for a new rule. On OK the dialog's result is upserted and the grid
        /// reloaded; a failure shows an error.
        /// </summary>
        private void EditRule(DbKeywordCheckRule rule)
        {
            using (var dlg = new RuleEditDialog(rule))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        _repo.UpsertRule(dlg.Result);
                        LoadRules();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("儲存規則失敗：" + ex.Message, "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Confirms by rule name, then deletes by the hidden RuleId and reloads the grid.
        /// </summary>
        private void DeleteSelectedRule()
        {
            var sel = GetSelectedRule();
            if (sel == null)
            {
                MessageBox.Show("請先選取一條規則");
                return;
            }
            if (MessageBox.Show("確定刪除規則「" + sel.RuleName + "」？", "確認", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                _repo.DeleteRule(sel.RuleId);
                LoadRules();
            }
        }

        /// <summary>
        /// Matches user-typed sample text against the selected rule locally; nothing is sent to any
        /// target database.
        /// </summary>
        private void TestSelectedRule()
        {
            var sel = GetSelectedRule();
            if (sel == null)
            {
                MessageBox.Show("請先選取一條規則");
                return;
            }
            // InputBox returns an empty string when cancelled, so cancel and empty input both end
            // the test with no message.
            string input = Microsoft.VisualBasic.Interaction.InputBox(
                "輸入一段文字，測試是否被規則「" + sel.RuleName + "」命中：", "測試規則", "");
            if (string.IsNullOrEmpty(input)) return;

            bool hit;
            try
            {
                // Only the exact, case-sensitive type "Regex" uses a regular expression; every
                // other type value falls through to substring matching.
                if (sel.RuleType == "Regex")
                {
                    var timeout = TimeSpan.FromSeconds(2);
                    // The two-second timeout makes a runaway pattern throw instead of hanging the
                    // UI; that exception, like a syntax error, lands in the catch below.
                    hit = Regex.IsMatch(input, sel.Pattern, RegexOptions.None, timeout);
                }
                else
                {
                    // Keyword rules are a case-insensitive substring check, so pattern "drop"
                    // matches "DROP TABLE".
                    hit = input.IndexOf(sel.Pattern, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("規則測試失敗（正則語法可能有誤）：" + ex.Message, "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // A hit shows a warning icon, a miss an information icon.
            MessageBox.Show(hit ? "✔ 命中" : "✘ 未命中", "測試結果", MessageBoxButtons.OK, hit ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        /// <summary>
        /// Adds back only the default rules whose names are missing; existing rules, including
        /// edited defaults with the same name, are left alone.
        /// </summary>
        private void RestoreDefaultRules()
        {
            if (MessageBox.Show("將把內建預設規則加回清單（不會刪除現有規則），確定嗎？", "確認", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                // Names are compared case-insensitively, so a stored rule whose name differs from
                // a default only in casing counts as present and is not duplicated.
                var existing = _repo.GetRules(false).Select(r => r.RuleName).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var d in DbKeywordCheckConfigRepository.GetDefaultRules())
                {
                    if (!existing.Contains(d.RuleName))
                    {
                        // Each missing default is written on its own, so a failure partway leaves
                        // the earlier ones stored; the grid is reloaded only if the whole loop
                        // succeeds.
                        _repo.UpsertRule(d);
                    }
                }
                LoadRules();
            }
            catch (Exception ex)
            {
                MessageBox.Show("還原預設規則失敗：" + ex.Message, "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
