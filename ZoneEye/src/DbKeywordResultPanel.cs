/*
 * Shows the results of database keyword checks in three stacked lists: the findings that are still
 * open, the check runs in a chosen date range, and the hit log entries of whichever run is
 * selected. The constructor reads the license once. Without the result-view feature it only shows
 * an explanatory label, and none of the lists or loaders are ever created. Data loads lazily the
 * first time the panel becomes visible, and after that only through the refresh, query and
 * row-selection events. Each list can be exported to Excel as a string DataTable built from its
 * visible columns and cells.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EvnoRio;
using EvnoRio.DataAccess;
using EvnoRio.DbKeyword;
using EvnoRio.Licensing;
using EvnoRio.Repositories;
using ZoneEye.Module;

namespace ZoneEye
{
    /// <summary>
    /// 「資料庫關鍵字檢查」主頁籤內容，分兩個區塊：
    /// 1. 目前存在的問題；
    /// 2. 檢查歷史：每一輪檢查的時間、規模、結果，以及每一輪實際找到的明細。
    /// 並支援 Excel 匯出。
    /// </summary>
    public class DbKeywordResultPanel : UserControl
    {
        private readonly bool _enabled;        // 是否有查看查詢結果的授權
        private readonly string _licenseKind = "";
        /// <summary>
        /// Set once by the first visible load, so later visibility changes never reload
        /// automatically; the buttons and selection events take over from then on.
        /// </summary>
        private bool _loaded;

        /// <summary>
        /// These controls are only assigned in BuildUi, so they stay null on an unlicensed panel;
        /// every method that touches them is reached only through handlers wired when _enabled is
        /// true.
        /// </summary>
        private ListView lvOpen = null!;
        private Label lblOpenCount = null!;
        private ListView lvRuns = null!;
        private ListView lvHits = null!;
        private Label lblHitsTitle = null!;
        private DateTimePicker dtpSt = null!, dtpEd = null!;
        /// <summary>
        /// Holds the runs in the same order as the rows of lvRuns, so a selected row index maps
        /// straight to its run; LoadRuns clears and refills both together.
        /// </summary>
        private readonly List<DbKeywordCheckRun> _runs = [];

        /// <summary>
        /// Static fonts are shared by every instance of the panel and by every list built through
        /// NewListView.
        /// </summary>
        private static readonly Font UiFont = new Font("微軟正黑體", 10f);
        private static readonly Font TitleFont = new Font("微軟正黑體", 11f, FontStyle.Bold);

        public DbKeywordResultPanel()
        {
            Dock = DockStyle.Fill;
            Font = UiFont;

            // Any failure while reading the license counts as not enabled, and the label then
            // shows the reason text instead of a license kind.
            try
            {
                LicenseInfo li = ScanLicense.GetLicenseInfo("");
                _enabled = LicenseFeatures.DbKeywordResultViewEnabled(li);
                _licenseKind = LicenseFeatures.LicenseKindText(li);
            }
            catch
            {
                _enabled = false;
                _licenseKind = "無法讀取授權";
            }

            if (_enabled)
            {
                BuildUi();
            }
            else
            {
                BuildNotSubscribedUi();
            }

            // Deferring the load until the panel is shown keeps database queries out of
            // construction, so an unopened tab costs no query.
            VisibleChanged += (_, _) =>
            {
                if (_enabled && Visible && !_loaded)
                {
                    // The flag is set before loading, so a failed first load is not retried on the
                    // next show; both loaders report their own errors.
                    _loaded = true;
                    LoadOpenFindings();
                    LoadRuns();
                }
            };
        }

        private void BuildNotSubscribedUi()
        {
            // The notice fills the whole control and is the only child on an unlicensed panel.
            Label label = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("微軟正黑體", 12f),
                Text = "「資料庫關鍵字檢查」查詢（目前存在的問題、檢查歷史）為訂閱方案功能。\r\n\r\n目前授權：" + _licenseKind +
                    "\r\n\r\n資料庫關鍵字檢查本身仍照常執行，命中時會寄送告警信，週報也會列出命中明細。\r\n如需在主程式查詢，請洽範例科技訂閱方案。"
            };
            Controls.Add(label);
        }

        private void BuildUi()
        {
            // Three auto-sized title bars alternate with three lists, which share the remaining
            // height at 36, 30 and 34 percent.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                Padding = new Padding(6)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 標題列
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 36f)); // 問題清單
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 檢查歷史標題列
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 30f)); // 檢查輪次清單
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 命中明細標題列
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 34f)); // 命中明細
            Controls.Add(root);

            // ---- 1. 目前存在的問題 ----
            FlowLayoutPanel openBar = NewBar();
            openBar.Controls.Add(new Label
            {
                Text = "目前存在的問題",
                Font = TitleFont,
                AutoSize = true,
                Margin = new Padding(0, 6, 8, 0)
            });
            lblOpenCount = new Label { AutoSize = true, Margin = new Padding(0, 7, 16, 0), ForeColor = Color.DimGray };
            openBar.Controls.Add(lblOpenCount);
            Button btnRefreshOpen = NewButton("重新整理", 90);
            // Refresh reloads only the open findings; the run history is left untouched.
            btnRefreshOpen.Click += (_, _) => LoadOpenFindings();
            openBar.Controls.Add(btnRefreshOpen);
            Button btnExportOpen = NewButton("匯出Excel", 100);
            btnExportOpen.Click += (_, _) => ExportListView(lvOpen);
            openBar.Controls.Add(btnExportOpen);
            root.Controls.Add(openBar, 0, 0);

            lvOpen = NewListView(
                ("序", 40), ("分類", 70), ("伺服器", 110), ("資料庫", 100), ("資料表", 120), ("欄位", 100),
                ("規則", 120), ("命中數", 60), ("首次發現", 125), ("最後發現", 125), ("最後通知", 125));
            root.Controls.Add(lvOpen, 0, 1);

            // ---- 2. 檢查歷史 ----
            FlowLayoutPanel runBar = NewBar();
            runBar.Controls.Add(new Label
            {
                Text = "檢查歷史",
                Font = TitleFont,
                AutoSize = true,
                Margin = new Padding(0, 6, 12, 0)
            });
            // The default range covers seven calendar days including today; if today is the 10th,
            // it runs from the 4th to the 10th.
            dtpSt = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Width = 120,
                Value = DateTime.Today.AddDays(-6),
                Margin = new Padding(0, 3, 0, 0)
            };
            dtpEd = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Width = 120,
                Value = DateTime.Today,
                Margin = new Padding(0, 3, 0, 0)
            };
            runBar.Controls.Add(dtpSt);
            runBar.Controls.Add(new Label { Text = "～", AutoSize = true, Margin = new Padding(4, 7, 4, 0) });
            runBar.Controls.Add(dtpEd);
            Button btnRunQuery = NewButton("查詢", 70);
            btnRunQuery.Margin = new Padding(12, 0, 4, 0);
            // Querying rebuilds the run list and empties the hit details, because the old
            // selection no longer exists.
            btnRunQuery.Click += (_, _) => LoadRuns();
            runBar.Controls.Add(btnRunQuery);
            Button btnExportRuns = NewButton("匯出Excel", 100);
            btnExportRuns.Click += (_, _) => ExportListView(lvRuns);
            runBar.Controls.Add(btnExportRuns);
            root.Controls.Add(runBar, 0, 2);

            lvRuns = NewListView(
                ("序", 40), ("開始時間", 125), ("耗時", 60), ("資料庫數", 65), ("資料表數", 65),
                ("欄位數", 60), ("命中項數", 65), ("狀態", 70), ("訊息", 360));
            // This event also fires when a row is deselected. The handler ignores an empty
            // selection, so the previous details stay until another row is picked.
            lvRuns.SelectedIndexChanged += (_, _) => LoadHitsOfSelectedRun();
            root.Controls.Add(lvRuns, 0, 3);

            // ---- 3. 命中明細 ----
            lblHitsTitle = new Label
            {
                Text = "命中明細（請點選上方一輪檢查）",
                Font = TitleFont,
                AutoSize = true,
                Margin = new Padding(0, 6, 0, 4)
            };
            FlowLayoutPanel hitBar = NewBar();
            hitBar.Controls.Add(lblHitsTitle);
            Button btnExportHits = NewButton("匯出Excel", 100);
            btnExportHits.Click += (_, _) => ExportListView(lvHits);
            hitBar.Controls.Add(btnExportHits);
            root.Controls.Add(hitBar, 0, 4);

            lvHits = NewListView(
                ("序", 40), ("時間", 125), ("伺服器", 110), ("資料庫", 100), ("資料表", 120), ("欄位", 100),
                ("規則", 120), ("分類", 70), ("命中數", 60), ("取樣", 45), ("樣本", 260));
            root.Controls.Add(lvHits, 0, 5);
        }

        /// <summary>
        /// AutoSize without wrapping keeps each bar on one line, and its auto-sized table row grows
        /// to fit.
        /// </summary>
        private static FlowLayoutPanel NewBar() => new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 4, 0, 2)
        };

        private static Button NewButton(string text, int width) =>
            new Button { Text = text, Width = width, Height = 28, UseVisualStyleBackColor = true, Margin = new Padding(4, 0, 4, 0) };

        /// <summary>
        /// Single selection makes the first selected index the whole selection. HideSelection is
        /// off so the chosen run stays highlighted while the user works in another list.
        /// </summary>
        private static ListView NewListView(params (string Text, int Width)[] columns)
        {
            ListView lv = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = false,
                HideSelection = false,
                Font = UiFont
            };
            foreach ((string text, int width) in columns)
            {
                lv.Columns.Add(text, width);
            }
            return lv;
        }

        private static DbKeywordLogRepository NewRepo()
        {
            // A new provider is built on every call from the global database type and connection
            // string, so each load uses its own connection settings at that moment.
            DbKeywordLogRepository repo = new DbKeywordLogRepository(
                DatabaseFactory.CreateDatabaseProvider(EvnoRio.Utility.DatabaseType, EvnoRio.Utility.ConnectionString),
                EvnoRio.Utility.DatabaseType);
            // Tables are ensured before the repository is returned, so every caller queries only
            // after that step.
            repo.EnsureTablesExists();
            return repo;
        }

        /// <summary>目前存在的問題。</summary>
        private void LoadOpenFindings()
        {
            // BeginUpdate is paired with EndUpdate in finally, so repainting resumes even when the
            // query throws.
            lvOpen.BeginUpdate();
            try
            {
                lvOpen.Items.Clear();

                // Rows are ordered by the category's display text, then by location from server
                // down to column, then by rule.
                List<DbKeywordFinding> rows = NewRepo().GetOpenFindings()
                    .OrderBy(f => DbKeywordFindingTracker.CategoryText(f.Category))
                    .ThenBy(f => f.TargetServer)
                    .ThenBy(f => f.TargetDatabase)
                    .ThenBy(f => f.TableName)
                    .ThenBy(f => f.ColumnName)
                    .ThenBy(f => f.RuleName)
                    .ToList();

                int seq = 1;
                foreach (DbKeywordFinding f in rows)
                {
                    // The sequence number is only a display counter starting at 1; it has no link
                    // to any stored id.
                    lvOpen.Items.Add(NewItem(seq++,
                        DbKeywordFindingTracker.CategoryText(f.Category),
                        f.TargetServer,
                        f.TargetDatabase,
                        f.TableName,
                        f.ColumnName,
                        f.RuleName,
                        f.LastHitCount.ToString("N0"),
                        Dt(f.FirstSeen),
                        Dt(f.LastSeen),
                        f.LastNotified.HasValue ? Dt(f.LastNotified.Value) : ""));
                }

                // The count label doubles as the status line and is overwritten with the error
                // text on failure.
                lblOpenCount.Text = rows.Count == 0
                    ? "（目前沒有存在中的問題）"
                    : $"共 {rows.Count} 項（處理後，下一輪完整檢查確認已清除即不再列出）";
            }
            catch (Exception ex)
            {
                lblOpenCount.Text = "讀取失敗：" + ex.Message;
            }
            finally
            {
                lvOpen.EndUpdate();
            }
        }

        private void LoadRuns()
        {
            lvRuns.BeginUpdate();
            try
            {
                lvRuns.Items.Clear();
                lvHits.Items.Clear();
                lblHitsTitle.Text = "命中明細（請點選上方一輪檢查）";
                _runs.Clear();

                // The end date is made exclusive by adding a day, so the whole last day is
                // included. For example, 4th to 10th queries from the 4th at 00:00 up to the 11th
                // at 00:00.
                DateTime st = dtpSt.Value.Date;
                DateTime ed = dtpEd.Value.Date.AddDays(1);
                // Picking the same day for both ends is valid, since ed is still a day after st.
                // An end of the 9th with a start of the 10th gives ed equal to st, which is
                // rejected.
                if (ed <= st)
                {
                    MessageBox.Show("結束日期不可早於開始日期", "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Returning here still runs the finally block, and the lists were already
                    // cleared above.
                    return;
                }

                // Runs are shown in the order the repository returns them; nothing here sorts
                // them.
                _runs.AddRange(NewRepo().GetRuns(st, ed));

                int seq = 1;
                foreach (DbKeywordCheckRun r in _runs)
                {
                    (string label, Color? backColor) = RunStatus(r);
                    ListViewItem item = NewItem(seq++,
                        Dt(r.StartTime),
                        Duration(r.EndTime - r.StartTime),
                        r.TargetCount.ToString(),
                        r.TableCount.ToString("N0"),
                        r.ColumnCount.ToString("N0"),
                        r.HitRuleCount.ToString("N0"),
                        label,
                        Clean(r.Message, 300));
                    // Only runs that are not plainly normal get a background tint, as chosen by
                    // RunStatus.
                    if (backColor.HasValue)
                    {
                        item.BackColor = backColor.Value;
                    }
                    lvRuns.Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("查詢檢查歷史失敗：" + ex.Message, "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                lvRuns.EndUpdate();
            }
        }

        private void LoadHitsOfSelectedRun()
        {
            if (lvRuns.SelectedIndices.Count == 0)
            {
                return;
            }
            int idx = lvRuns.SelectedIndices[0];
            // This guards against a row index that has no matching entry in _runs.
            if (idx < 0 || idx >= _runs.Count)
            {
                return;
            }

            DbKeywordCheckRun run = _runs[idx];
            lvHits.BeginUpdate();
            try
            {
                lvHits.Items.Clear();

                // Hits are found by the run's time window, not by a run key, and the window is
                // widened one second past EndTime to take in entries stamped during its final
                // second.
                List<DbKeywordLogEntry> rows = NewRepo()
                    .GetLogs(run.StartTime, run.EndTime.AddSeconds(1))
                    .OrderBy(h => h.TargetServer)
                    .ThenBy(h => h.TargetDatabase)
                    .ThenBy(h => h.TableName)
                    .ThenBy(h => h.ColumnName)
                    .ThenBy(h => h.RuleName)
                    .ToList();

                int seq = 1;
                foreach (DbKeywordLogEntry h in rows)
                {
                    lvHits.Items.Add(NewItem(seq++,
                        Dt(h.CreateDate),
                        h.TargetServer,
                        h.TargetDatabase,
                        h.TableName,
                        h.ColumnName,
                        h.RuleName,
                        DbKeywordFindingTracker.CategoryText(h.Category),
                        h.HitCount.ToString("N0"),
                        h.IsSampledScan ? "是" : "",
                        Clean(h.Sample, 200)));
                }

                // The title names the run by its start time, since runs have no other visible
                // identifier.
                lblHitsTitle.Text = $"命中明細（{Dt(run.StartTime)} 這一輪，共 {rows.Count} 項）";
            }
            catch (Exception ex)
            {
                lblHitsTitle.Text = "讀取命中明細失敗：" + ex.Message;
            }
            finally
            {
                lvHits.EndUpdate();
            }
        }

        /// <summary>
        /// A status of OK with hits is tinted as a hit, and OK without hits is normal and untinted.
        /// Warning counts as a partial failure only if at least one table was scanned. Everything
        /// else is a failure, including a null status and a Warning with zero tables.
        /// </summary>
        private static (string label, Color? backColor) RunStatus(DbKeywordCheckRun r)
        {
            if (string.Equals(r.Status, "OK", StringComparison.OrdinalIgnoreCase))
            {
                return r.HitRuleCount > 0 ? ("有命中", Color.FromArgb(255, 248, 225)) : ("正常", null);
            }
            if (string.Equals(r.Status, "Warning", StringComparison.OrdinalIgnoreCase) && r.TableCount > 0)
            {
                return ("部分失敗", Color.FromArgb(255, 243, 205));
            }
            return ("失敗", Color.FromArgb(253, 226, 226));
        }

        /// <summary>
        /// The sequence number becomes the first column, and null values become empty cells so
        /// every row keeps the full column count.
        /// </summary>
        private static ListViewItem NewItem(int seq, params string?[] values)
        {
            ListViewItem item = new ListViewItem(seq.ToString());
            foreach (string? v in values)
            {
                item.SubItems.Add(v ?? "");
            }
            return item;
        }

        /// <summary>
        /// Uses a 24-hour clock; in a custom format string, "/" is replaced by the current
        /// culture's date separator.
        /// </summary>
        private static string Dt(DateTime d) => d.ToString("yyyy/MM/dd HH:mm:ss");

        /// <summary>
        /// A negative span, when EndTime is before StartTime, shows blank. For example, 125.7 s
        /// gives "2 分 5 秒" and 42.9 s gives "42 秒". Minutes are not rolled into hours, so 3725 s
        /// gives "62 分 5 秒".
        /// </summary>
        private static string Duration(TimeSpan ts) =>
            ts.TotalSeconds < 0 ? "" :
            ts.TotalMinutes >= 1 ? $"{(int)ts.TotalMinutes} 分 {ts.Seconds} 秒" :
            $"{(int)ts.TotalSeconds} 秒";

        /// <summary>
        /// Control characters such as line breaks and tabs become spaces so each cell stays on one
        /// line. Text longer than max is cut and marked with "…"; for example, "ab\ncd" with max 3
        /// becomes "ab …".
        /// </summary>
        private static string Clean(string? s, int max)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            // The capacity never exceeds max, because the loop stops once max characters are kept.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(Math.Min(s.Length, max));
            foreach (char ch in s)
            {
                if (sb.Length >= max)
                {
                    break;
                }
                sb.Append(char.IsControl(ch) ? ' ' : ch);
            }
            return sb.Length < s.Length ? sb.ToString() + "…" : sb.ToString();
        }

        /// <summary>
        /// The exported table uses header texts as string column names and copies the displayed,
        /// already formatted cell text, including the sequence column.
        /// </summary>
        private static void ExportListView(ListView lv)
        {
            if (lv.Items.Count <= 0)
            {
                MessageBox.Show("沒有資料可匯出", "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DataTable dt = new DataTable();
            foreach (ColumnHeader col in lv.Columns)
            {
                dt.Columns.Add(col.Text, typeof(string));
            }
            foreach (ListViewItem item in lv.Items)
            {
                DataRow row = dt.NewRow();
                // Both bounds are checked so an item with fewer subitems than headers leaves its
                // remaining cells empty.
                for (int c = 0; c < lv.Columns.Count && c < item.SubItems.Count; c++)
                {
                    row[c] = item.SubItems[c].Text;
                }
                dt.Rows.Add(row);
            }
            // Writing the file is left entirely to the shared Excel export helper.
            Module.Utility.ExportDataToExcel(dt);
        }
    }
}
