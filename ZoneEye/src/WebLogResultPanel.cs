/*
 * Shows three lists read from the local WebLogRepository: open attack findings, log-tampering
 * alerts and per-run records for a date range. Nothing is read until the panel first becomes
 * visible; after that, data reloads only from its buttons, the check box or a confirmation. Each
 * load creates a fresh repository, clears its ListView inside BeginUpdate/EndUpdate and refills it
 * row by row. The alert load also reports the unconfirmed count through UnconfirmedChanged.
 * Confirming reads the alert stored in the selected row's Tag, then reloads the alerts. Any list
 * can be exported by copying its headers and cell text into a DataTable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EvnoRio.DbKeyword;
using EvnoRio.Repositories;
using EvnoRio.WebLog;

namespace ZoneEye
{
    /// <summary>
    /// 「紀錄檔監控」頁的「查詢結果」面板（Dock=Fill）。
    /// 給客戶看：
    ///   1. 是否存在應該處理的攻擊／掃描跡象（ACTIVE 項目，明顯標出）；
    ///   2. 是否有紀錄檔被竄改的告警（沒確認者會紅字強調，確認者／時間留底）；
    ///   3. 每輪執行紀錄與匯出 Excel。
    /// 讀取一律走 WebLogRepository（本機 DB，快）；右上「重新整理」才查。
    /// </summary>
    public class WebLogResultPanel : UserControl
    {
        private static readonly Font UiFont = new Font("微軟正黑體", 10F);
        private static readonly Font TitleFont = new Font("微軟正黑體", 11F, FontStyle.Bold);

        /// <summary>
        /// Set once, on the first visible change, so hiding and showing the panel again does not
        /// re-query.
        /// </summary>
        private bool _loaded;

        private ListView lvFindings = null!;
        private ListView lvAlerts = null!;
        private ListView lvRuns = null!;
        private Label lblFindings = null!;
        private Label lblAlerts = null!; // 標題列顯示「未確認 N 筆」
        private CheckBox chkUnconfirmedOnly = null!;
        private DateTimePicker dtpSt = null!, dtpEd = null!;

        /// <summary>
        /// Holds exactly the alerts listed in lvAlerts; LoadAlerts clears and refills it together
        /// with the list.
        /// </summary>
        private readonly List<WebLogIntegrityAlert> _alerts = new();

        /// <summary>「紀錄檔監控」按鈕右上角角標用：目前未確認的告警數（面板自己重算後通知）。</summary>
        public Action<int>? UnconfirmedChanged { get; set; }

        public WebLogResultPanel()
        {
            Dock = DockStyle.Fill;
            Font = UiFont;
            BuildUi();
            // _loaded is set before LoadAll runs, so even a failed first load is not retried here;
            // the reload button is the only way to try again.
            VisibleChanged += (_, _) => { if (Visible && !_loaded) { _loaded = true; LoadAll(); } };
        }

        /// <summary>全站未確認告警數（給「紀錄檔監控」按鈕角落標數；失敗回傳 0、不影響畫面）。</summary>
        public static int CountUnconfirmed()
        {
            // Builds its own repository and counts across all sites, so it works without a panel
            // instance; any failure, including table creation, yields 0.
            try { return NewRepo().GetIntegrityAlerts(unconfirmedOnly: true).Count; }
            catch { return 0; }
        }

        // ==================== 建立畫面 ====================

        private void BuildUi()
        {
            // Rows alternate between auto-sized toolbars and lists, and the three lists split the
            // remaining height 36/28/36 percent.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(6) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 36f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 28f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 36f));
            Controls.Add(root);

            // ①攻擊跡象
            var barF = NewBar();
            barF.Controls.Add(new Label { Text = "目前存在的攻擊跡象", Font = TitleFont, AutoSize = true, Margin = new Padding(0, 6, 8, 0) });
            lblFindings = new Label { AutoSize = true, Margin = new Padding(0, 7, 16, 0), ForeColor = Color.DimGray };
            barF.Controls.Add(lblFindings);
            var btnReloadF = NewButton("重新整理", 90);
            btnReloadF.Click += (_, _) => LoadAll();
            barF.Controls.Add(btnReloadF);
            var btnExpF = NewButton("匯出Excel", 100);
            btnExpF.Click += (_, _) => ExportListView(lvFindings);
            barF.Controls.Add(btnExpF);
            root.Controls.Add(barF, 0, 0);
            // Column order must match NewItem in LoadFindings: "序" is the sequence number and the
            // other ten columns take the ten values passed there, in order.
            lvFindings = NewListView(
                ("序", 40), ("等級", 50), ("規則", 230), ("站台", 120), ("來源 IP", 120), ("次數", 70),
                ("首次", 125), ("最後", 125), ("弱掃期間", 70), ("通知", 170), ("樣本", 300));
            root.Controls.Add(lvFindings, 0, 1);

            // ②竄改告警
            var barA = NewBar();
            barA.Controls.Add(new Label { Text = "紀錄檔竄改告警", Font = TitleFont, AutoSize = true, Margin = new Padding(0, 6, 8, 0) });
            lblAlerts = new Label { AutoSize = true, Margin = new Padding(0, 7, 16, 0) };
            barA.Controls.Add(lblAlerts);
            chkUnconfirmedOnly = new CheckBox { Text = "只顯示未確認", AutoSize = true, Margin = new Padding(0, 6, 12, 0) };
            chkUnconfirmedOnly.CheckedChanged += (_, _) => LoadAlerts();
            barA.Controls.Add(chkUnconfirmedOnly);
            var btnConfirm = NewButton("已確認", 90);
            btnConfirm.Click += (_, _) => ConfirmSelected();
            barA.Controls.Add(btnConfirm);
            var btnExpA = NewButton("匯出Excel", 100);
            btnExpA.Click += (_, _) => ExportListView(lvAlerts);
            barA.Controls.Add(btnExpA);
            root.Controls.Add(barA, 0, 2);
            // "編號" is the item text (alert Id) and the nine columns after it take the nine strings
            // built in LoadAlerts, in that order.
            lvAlerts = NewListView(
                ("編號", 55), ("偵測時間", 140), ("站台", 120), ("檔案", 140), ("類型", 120), ("說明", 330),
                ("狀態", 70), ("告警信", 125), ("確認者", 140), ("確認時間", 140));
            root.Controls.Add(lvAlerts, 0, 3);

            // ③每輪執行紀錄
            var barR = NewBar();
            barR.Controls.Add(new Label { Text = "每輪執行紀錄", Font = TitleFont, AutoSize = true, Margin = new Padding(0, 6, 12, 0) });
            // Both pickers start on today; LoadRuns makes the end date exclusive at the next
            // midnight, so the default query covers all of today.
            dtpSt = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today, Margin = new Padding(0, 3, 0, 0) };
            dtpEd = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today, Margin = new Padding(0, 3, 0, 0) };
            barR.Controls.Add(dtpSt);
            barR.Controls.Add(new Label { Text = "～", AutoSize = true, Margin = new Padding(4, 7, 4, 0) });
            barR.Controls.Add(dtpEd);
            var btnQueryR = NewButton("查詢", 70);
            btnQueryR.Margin = new Padding(12, 0, 4, 0);
            btnQueryR.Click += (_, _) => LoadRuns();
            barR.Controls.Add(btnQueryR);
            var btnExpR = NewButton("匯出Excel", 100);
            btnExpR.Click += (_, _) => ExportListView(lvRuns);
            barR.Controls.Add(btnExpR);
            root.Controls.Add(barR, 0, 4);
            // Sixteen columns: the sequence number plus the fifteen values LoadRuns passes to
            // NewItem.
            lvRuns = NewListView(
                ("序", 40), ("開始時間", 140), ("站台", 120), ("狀態", 80), ("行數", 70), ("請求數", 70),
                ("404", 55), ("5xx", 55), ("讀取", 80), ("檢查碼", 80), ("CPU(ms)", 70), ("落後(分)", 65),
                ("新增或增加", 80), ("竄改告警", 70), ("停止原因", 160), ("訊息", 420));
            root.Controls.Add(lvRuns, 0, 5);
        }

        /// <summary>
        /// WrapContents=false keeps each toolbar on a single row; AutoSize lets the AutoSize table
        /// row size itself to the toolbar.
        /// </summary>
        private static FlowLayoutPanel NewBar() => new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, WrapContents = false,
            Margin = new Padding(0, 4, 0, 2),
        };

        private static Button NewButton(string text, int width)
        {
            var b = new Button { Text = text, Width = width, Height = 28, UseVisualStyleBackColor = true };
            b.Margin = new Padding(4, 0, 4, 0);
            return b;
        }

        /// <summary>
        /// MultiSelect is off, so ConfirmSelected only needs SelectedItems[0].
        /// </summary>
        private static ListView NewListView(params (string text, int width)[] columns)
        {
            var lv = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true,
                MultiSelect = false, HideSelection = false, Font = UiFont,
            };
            foreach (var (text, width) in columns)
                lv.Columns.Add(text, width);
            return lv;
        }

        private static WebLogRepository NewRepo()
        {
            // Every load and count goes through here, so the tables are ensured before any query
            // runs.
            var repo = new WebLogRepository();
            repo.EnsureTables();
            return repo;
        }

        // ==================== 載入 ====================

        private void LoadAll()
        {
            // Each loader catches its own errors, so a failure in one list does not stop the other
            // two from loading.
            LoadFindings();
            LoadAlerts();
            LoadRuns();
        }

        private void LoadFindings()
        {
            // EndUpdate sits in finally so the list redraws even when the query throws.
            lvFindings.BeginUpdate();
            try
            {
                lvFindings.Items.Clear();
                // Highest severity rank comes first; within the same rank, the most recently seen
                // finding comes first.
                var items = NewRepo().GetOpenFindings() // ACTIVE = 24 小時內看過、還有人在嘗試
                    .OrderByDescending(f => BuiltinAttackRules.SeverityRank(f.Severity))
                    .ThenByDescending(f => f.LastTime)
                    .ToList();
                int seq = 1;
                foreach (var f in items)
                {
                    // With a notification, shows its time and the count at that moment; otherwise
                    // findings inside the scan window show "不寄", and the rest show "尚未通知".
                    var notified = f.LastNotifiedAt.HasValue
                        ? $"{f.LastNotifiedAt:MM/dd HH:mm}（當時 {f.NotifiedCount:N0} 次）"
                        : (f.InScanWindow ? "不寄（弱掃期間）" : "尚未通知");
                    // Keeps the first non-blank line of Samples; null gives "". For example "\n
                    // \nGET /x" yields "GET /x". Trim is used only for the test, so the kept line
                    // is not trimmed.
                    var sample = (f.Samples ?? "").Split('\n').FirstOrDefault(x => x.Trim().Length > 0) ?? "";
                    var it = NewItem(seq++, f.Severity, f.RuleName, f.SiteName, f.ClientIp,
                        f.Count.ToString("N0"), Dt(f.FirstTime), Dt(f.LastTime),
                        f.InScanWindow ? "是" : "", notified, Clean(sample, 200));
                    // Only the exact string "高" turns the row red; sorting still uses
                    // SeverityRank.
                    if (f.Severity == "高")
                        it.ForeColor = Color.Firebrick;
                    lvFindings.Items.Add(it);
                }
                lblFindings.Text = items.Count == 0 ? "（目前沒有攻擊跡象）"
                    : $"共 {items.Count} 項（超過 24 小時沒再出現即視為已消失、不再列出）";
            }
            catch (Exception ex) { lblFindings.Text = "讀取失敗：" + ex.Message; }
            finally { lvFindings.EndUpdate(); }
        }

        private void LoadAlerts()
        {
            lvAlerts.BeginUpdate();
            try
            {
                lvAlerts.Items.Clear();
                _alerts.Clear();
                var repo = NewRepo();
                var setting = repo.GetSetting();
                // Lists at most 500 alerts. The label count below comes from its own query, so it
                // is neither capped nor affected by the check box.
                var alerts = repo.GetIntegrityAlerts(chkUnconfirmedOnly.Checked).Take(500).ToList();
                _alerts.AddRange(alerts);
                foreach (var a in alerts)
                {
                    // Exact, case-sensitive match on "Unconfirmed"; any other status is shown as
                    // "已確認".
                    bool open = a.Status == "Unconfirmed";
                    // 站台代碼換成設定中的站台名稱
                    var siteName = string.Equals(a.SiteKey, setting.SiteKey, StringComparison.OrdinalIgnoreCase)
                        ? setting.SiteName : a.SiteKey;
                    // Null fields become "" when added, because SubItems.Add would otherwise
                    // receive null text.
                    var it = new ListViewItem(a.Id.ToString());
                    foreach (var s in new[]
                    {
                        Dt(a.DetectedAt), siteName, a.FileName,
                        WebLogAlertMail.KindText(a.Kind),
                        Clean(a.Detail, 300), open ? "未確認" : "已確認",
                        a.NotifiedAt.HasValue ? Dt(a.NotifiedAt.Value) : "尚未寄出",
                        a.ConfirmedBy ?? "", a.ConfirmedAt.HasValue ? Dt(a.ConfirmedAt.Value) : "",
                    })
                        it.SubItems.Add(s ?? "");
                    // ConfirmSelected reads the alert back from Tag, not from the row text.
                    it.Tag = a;
                    if (open)
                    {
                        it.ForeColor = Color.Firebrick;
                        // Each unconfirmed row gets its own bold Font built from UiFont.
                        it.Font = new Font(UiFont, FontStyle.Bold);
                    }
                    lvAlerts.Items.Add(it);
                }
                // A second query over all unconfirmed alerts keeps the label and the button badge
                // correct while the list is filtered or capped.
                int unconfirmed = repo.GetIntegrityAlerts(unconfirmedOnly: true).Count;
                lblAlerts.Text = unconfirmed > 0
                    ? $"未確認 {unconfirmed} 筆（請確認是否為已知操作後按「已確認」）" : "（沒有未確認的告警）";
                lblAlerts.ForeColor = unconfirmed > 0 ? Color.Firebrick : Color.DimGray;
                UnconfirmedChanged?.Invoke(unconfirmed);
            }
            catch (Exception ex)
            {
                lblAlerts.Text = "讀取失敗：" + ex.Message;
                lblAlerts.ForeColor = Color.Firebrick;
            }
            finally { lvAlerts.EndUpdate(); }
        }

        private void ConfirmSelected()
        {
            // One pattern test checks both that a row is selected and that it carries an alert.
            if (lvAlerts.SelectedItems.Count == 0 || lvAlerts.SelectedItems[0].Tag is not WebLogIntegrityAlert a)
            {
                MessageBox.Show("請先點選一筆竄改告警", "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Status comes from the last load. If the alert was confirmed elsewhere since then,
            // the repository call below reports it by returning false.
            if (a.Status != "Unconfirmed")
            {
                MessageBox.Show($"這筆告警已由 {a.ConfirmedBy} 於 {a.ConfirmedAt:yyyy/MM/dd HH:mm:ss} 確認", "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The default button is the second one (No), so pressing Enter does not confirm.
            var confirm = MessageBox.Show(
                $"確認竄改告警 #{a.Id}？\r\n\r\n" +
                $"檔案：{a.FileName}\r\n類型：{WebLogAlertMail.KindText(a.Kind)}\r\n說明：{a.Detail}\r\n\r\n" +
                "請先確認是否為已知操作（管理者清理、備份或清理排程、IIS 設定變更）；" +
                "若不是，請保全主機並檢查同時段的登入紀錄。\r\n" +
                "確認後會記錄確認者（目前的 Windows 帳號）與時間，且無法復原。",
                "確認竄改告警", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return;
            try
            {
                // A false return means another session confirmed it first; that is only reported,
                // not treated as an error.
                if (!WebLogAdmin.ConfirmIntegrityAlert(NewRepo(), a, operatorLabel: "主程式監控紀錄查詢"))
                    MessageBox.Show("這筆告警已被確認過（可能由其他人或其他視窗確認）", "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show("確認失敗：" + ex.Message, "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            // Reloads whatever the outcome, so the row colours, the label and the badge all
            // reflect the stored state.
            LoadAlerts();
        }

        private void LoadRuns()
        {
            lvRuns.BeginUpdate();
            try
            {
                lvRuns.Items.Clear();
                // Half-open range [st, ed). With start=end=today, the range is today 00:00 to
                // tomorrow 00:00. With end one day before start, ed equals st and is rejected.
                DateTime st = dtpSt.Value.Date, ed = dtpEd.Value.Date.AddDays(1);
                if (ed <= st)
                {
                    MessageBox.Show("結束日期不可早於開始日期", "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Returning inside try still runs the finally EndUpdate, and the list stays
                    // cleared.
                    return;
                }
                int seq = 1;
                // At most 2000 runs are listed, and the sequence number counts only the rows
                // shown.
                foreach (var r in NewRepo().GetRuns(st, ed).Take(2000))
                {
                    // Nullable counters go through N, so missing values show a dash instead of 0.
                    // LagSeconds is divided by 60 for the minutes column.
                    var it = NewItem(seq++, Dt(r.StartTime), r.SiteName, WebLogCheckForm.RunStatusText(r.Status), r.Lines.ToString("N0"),
                        N(r.Requests), N(r.NotFound), N(r.ServerErrors), SizeText(r.BytesRead), SizeText(r.BytesHashed),
                        r.CpuMs.ToString("N0"), (r.LagSeconds / 60).ToString("N0"),
                        r.Findings.ToString(), r.IntegrityAlerts.ToString(), r.StopReason, Clean(r.Message, 400));
                    // Alert/Error/SiteMissing rows are pink and Warning rows are yellow; any other
                    // status with findings is pale amber, and the rest keep the list colour.
                    it.BackColor = r.Status switch
                    {
                        "Alert" or "Error" or "SiteMissing" => Color.FromArgb(253, 226, 226),
                        "Warning" => Color.FromArgb(255, 243, 205),
                        _ when r.Findings > 0 => Color.FromArgb(255, 248, 225),
                        _ => lvRuns.BackColor,
                    };
                    lvRuns.Items.Add(it);
                }
            }
            catch (Exception ex) { MessageBox.Show("查詢執行紀錄失敗：" + ex.Message, "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { lvRuns.EndUpdate(); }
        }

        // ==================== 共用 ====================

        private static ListViewItem NewItem(int seq, params string[] values)
        {
            // The sequence number becomes the item text, i.e. the first column; values fill the
            // columns after it.
            var it = new ListViewItem(seq.ToString());
            foreach (var v in values)
                it.SubItems.Add(v ?? "");
            return it;
        }

        private static string Dt(DateTime d) => d.ToString("yyyy/MM/dd HH:mm:ss");

        /// <summary>
        /// A null count shows "—" so a missing value is not mistaken for zero.
        /// </summary>
        private static string N(long? v) => v.HasValue ? v.Value.ToString("N0") : "—";

        private static string SizeText(long bytes)
            => bytes < 1 << 20 ? $"{bytes / 1024.0:N1} KB" : $"{bytes / 1024.0 / 1024.0:N1} MB";

        /// <summary>樣本內容可能含換行／控制字元（Excel 變亂碼）：替換成空白並截斷。</summary>
        private static string Clean(string? s, int max)
        {
            // Null and empty input both give "", so the appended ellipsis can only follow real
            // text.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(Math.Min(s.Length, max));
            foreach (char c in s)
            {
                // Copies at most max characters and turns control characters such as CR, LF and
                // tab into spaces.
                if (sb.Length >= max) break;
                sb.Append(char.IsControl(c) ? ' ' : c);
            }
            // Appends "…" only when characters were dropped. For example, "ab\ncd" with max 3
            // gives "ab …".
            return sb.Length < s.Length
                ? sb.ToString() + "…" : sb.ToString();
        }

        private static void ExportListView(ListView lv)
        {
            // An empty list shows a message and returns before anything is handed to the export
            // utility.
            if (lv.Items.Count == 0)
            {
                MessageBox.Show("沒有資料可匯出", "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var dt = new DataTable();
            // DataTable column names come from the header texts, and every column is typed as
            // string.
            foreach (ColumnHeader col in lv.Columns)
                dt.Columns.Add(col.Text, typeof(string));
            foreach (ListViewItem it in lv.Items)
            {
                var row = dt.NewRow();
                // SubItems[0] is the item text, so column i maps directly to SubItems[i]; the
                // bound guards against rows with fewer cells than columns.
                for (int i = 0; i < lv.Columns.Count && i < it.SubItems.Count; i++)
                    row[i] = it.SubItems[i].Text;
                dt.Rows.Add(row);
            }
            // The finished table is passed to the shared export utility, which performs the Excel
            // output.
            Module.Utility.ExportDataToExcel(dt);
        }
    }
}
