/*
 * Builds the weekly security report as one standalone HTML page. The page holds inline CSS, four
 * sections (integrity verification, disk space, host status, database keyword check), a footer,
 * and then the Chart.js source with the chart setup script. Render appends fixed markup from raw
 * string literals. Between those literals, loops emit one table row per model row, or a
 * placeholder row when a list is empty. Every displayed value passes through H for HTML encoding,
 * while the *Json fields and ChartJsSource are placed into script blocks unchanged.
 */
namespace EvnoRio.Reports;

public static class WeeklyReportHtml
{
    /// <summary>
    /// Only the model itself is null-checked. IntegrityVerify, DiskSpace, HostStatus,
    /// DbKeywordCheck and ChartJsSource are dereferenced directly, so each must be set. Segments
    /// are appended strictly in page order because each one closes tags opened by the one before
    /// it.
    /// </summary>
    public static string Render(ViewModels.WeeklyReportViewModel m)
    {
        ArgumentNullException.ThrowIfNull(m);

        // The capacity is only a starting size that leaves room for the inlined chart library, and
        // the builder still grows if the page is larger.
        var sb = new System.Text.StringBuilder(65536 + m.ChartJsSource.Length);

        // The $$ prefix keeps single braces literal so the CSS can be written as is, and values go
        // in through double braces. A raw string drops the newline before its closing quotes,
        // which is why each segment is followed by Append('\n').
        sb.Append($$"""
<!DOCTYPE html>
<html lang="zh-TW">
<head>
<meta charset="UTF-8">
<title>區域眼系統 安全監控報表</title>
<style>
* { box-sizing: border-box; margin: 0; padding: 0; }
body {
  font-family: 'Microsoft JhengHei', 'Segoe UI', Arial, sans-serif;
  background: #e8edf2;
  color: #333;
  font-size: 13px;
}
.page {
  width: 900px;
  margin: 28px auto;
  background: white;
  box-shadow: 0 2px 16px rgba(0,0,0,0.13);
}

/* ── Header ── */
.report-header {
  background: linear-gradient(135deg, #0d2d4e 0%, #1a5182 100%);
  color: white;
  padding: 28px 36px 22px;
  display: flex;
  justify-content: space-between;
  align-items: flex-start;
}
.report-header h1 { font-size: 20px; font-weight: 700; letter-spacing: 1px; }
.report-header .meta { margin-top: 8px; font-size: 12px; opacity: 0.75; line-height: 1.8; }
.logo-box {
  text-align: right;
  font-size: 18px;
  font-weight: 700;
  color: rgba(255,255,255,0.9);
  letter-spacing: 2px;
  border: 2px solid rgba(255,255,255,0.4);
  padding: 6px 14px;
  border-radius: 4px;
}
.report-period {
  background: #f0f5fa;
  border-left: 4px solid #1a5182;
  padding: 10px 36px;
  font-size: 12px;
  color: #555;
}

/* ── Section ── */
.section { padding: 24px 36px; border-bottom: 1px solid #eaeaea; }
.section:last-child { border-bottom: none; }
.section-title {
  font-size: 14px;
  font-weight: 700;
  color: #1a5182;
  border-bottom: 2px solid #1a5182;
  padding-bottom: 8px;
  margin-bottom: 16px;
  display: flex;
  align-items: center;
  gap: 8px;
}
.section-title .icon { font-size: 16px; }

/* ── Stats Cards ── */
.stats-row { display: flex; gap: 14px; margin-bottom: 20px; }
.stat-card {
  flex: 1;
  border: 1px solid #e0e8f0;
  border-radius: 8px;
  padding: 14px 18px;
  background: #f8fbff;
}
.stat-card .s-label { font-size: 11px; color: #888; margin-bottom: 6px; }
.stat-card .s-value { font-size: 26px; font-weight: 700; color: #1a5182; }
.stat-card .s-sub { font-size: 11px; color: #aaa; margin-top: 4px; }
.stat-card.green .s-value { color: #217a44; }
.stat-card.orange .s-value { color: #b35c00; }

/* ── Chart ── */
.chart-wrap {
  border: 1px solid #e8e8e8;
  border-radius: 8px;
  padding: 16px;
  margin-bottom: 20px;
  background: #fafafa;
}
.chart-title { font-size: 12px; color: #666; margin-bottom: 12px; font-weight: 600; }

/* ── Table ── */
.table-section-title {
  font-size: 12px;
  font-weight: 600;
  color: #444;
  margin-bottom: 8px;
  padding-left: 4px;
  border-left: 3px solid #1a5182;
  padding-left: 8px;
}
table {
  width: 100%;
  border-collapse: collapse;
  font-size: 12px;
  margin-bottom: 8px;
}
thead tr { background: #1a5182; color: white; }
thead th {
  padding: 9px 12px;
  text-align: left;
  font-weight: 600;
  font-size: 11px;
  letter-spacing: 0.3px;
}
tbody tr { border-bottom: 1px solid #f0f0f0; }
tbody tr:nth-child(even) { background: #f7f9fc; }
tbody tr:hover { background: #eef4fb; }
td { padding: 8px 12px; color: #444; }
td.seq { color: #999; font-size: 11px; }
td.num { text-align: right; font-variant-numeric: tabular-nums; }

/* Badge */
.badge {
  display: inline-block;
  padding: 2px 8px;
  border-radius: 20px;
  font-size: 10px;
  font-weight: 700;
}
.b-success { background: #d4edda; color: #155724; }
.b-cycle   { background: #fff3cd; color: #7a5800; }
.b-tamper  { background: #f8d7da; color: #842029; }
.b-pii     { background: #ffe8cc; color: #8a4b00; }

/* Status dot */
.dot { display: inline-block; width: 8px; height: 8px; border-radius: 50%; margin-right: 5px; }
.dot-green  { background: #28a745; }
.dot-yellow { background: #ffc107; }

/* ── Two column layout ── */
.two-col { display: flex; gap: 14px; margin-bottom: 20px; }
.col-6 { flex: 1; }

/* ── Disk summary ── */
.disk-bar-wrap { margin-bottom: 12px; }
.disk-bar-label { display: flex; justify-content: space-between; font-size: 11px; color: #555; margin-bottom: 4px; }

/* ── Footer ── */
.report-footer {
  background: #f5f7fa;
  border-top: 1px solid #dde3ea;
  padding: 12px 36px;
  display: flex;
  justify-content: space-between;
  font-size: 11px;
  color: #999;
}

/* ── Print ── */
@media print {
  body { background: white; }
  .page { width: 100%; margin: 0; box-shadow: none; }
  .section { page-break-inside: avoid; }
}
</style>
</head>
<body>
<div class="page">

  <!-- Header -->
  <div class="report-header">
    <div>
      <h1>區域眼系統 安全監控週報表</h1>
      <div class="meta">
        生成時間：{{H(m.GeneratedAt)}}<br>
        查詢期間：{{H(m.PeriodStart)}} ～ {{H(m.PeriodEnd)}}（第 {{H(m.IsoWeekNumber)}} 週）
      </div>
    </div>
    <div class="logo-box">區域眼</div>
  </div>
  <div class="report-period">
    ▸ 本報表包含：完整性驗證、磁碟空間紀錄、主機紀錄、資料庫關鍵字檢查
  </div>

  <!-- ══ Section 1: 完整性驗證 ══ -->
  <div class="section">
    <div class="section-title"><span class="icon">🛡️</span> 完整性驗證</div>

    <div class="stats-row">
      <div class="stat-card">
        <div class="s-label">總記錄筆數</div>
        <div class="s-value">{{H(m.IntegrityVerify.TotalCount.ToString("N0"))}}</div>
        <div class="s-sub">{{H(m.PeriodStart)}} ～ {{H(m.PeriodEnd)}}</div>
      </div>
      <div class="stat-card green">
        <div class="s-label">驗證成功 (250)</div>
        <div class="s-value">{{H(m.IntegrityVerify.SuccessCount.ToString("N0"))}}</div>
        <div class="s-sub">每日平均 {{H(m.IntegrityVerify.DailyAverageSuccess.ToString("F1"))}} 次</div>
      </div>
      <div class="stat-card orange">
        <div class="s-label">週期作業 (005)</div>
        <div class="s-value">{{H(m.IntegrityVerify.CycleCount.ToString("N0"))}}</div>
        <div class="s-sub">開始 {{H(m.IntegrityVerify.CycleStartCount.ToString("N0"))}} 次 ＋ 結束 {{H(m.IntegrityVerify.CycleEndCount.ToString("N0"))}} 次</div>
      </div>
    </div>

    <!-- Chart -->
    <div class="chart-wrap">
      <div class="chart-title">▸ 每日完整性驗證成功次數（{{H(m.PeriodStart)}} ～ {{H(m.PeriodEnd)}}）</div>
      <canvas id="verifyChart" height="90"></canvas>
    </div>

    <!-- Table -->
    <div class="table-section-title">最新驗證紀錄（最近 {{H(m.IntegrityVerify.Rows.Count)}} 筆）</div>
    <table>
      <thead>
        <tr>
          <th>SEQ</th>
          <th>時間</th>
          <th>事件代號</th>
          <th>事件說明</th>
        </tr>
      </thead>
      <tbody>
""").Append('\n');
        // Rows keep the model's order. BadgeClass colours the badge only when it names a class
        // defined in the stylesheet above, such as b-success or b-cycle.
        foreach (var r in m.IntegrityVerify.Rows)
            sb.Append($"        <tr><td class=\"seq\">{H(r.Seq)}</td><td>{H(r.TimeText)}</td><td><span class=\"badge {H(r.BadgeClass)}\">{H(r.BadgeText)}</span></td><td>{H(r.Content)}</td></tr>\n");
        // The colspan of 4 matches the four header columns, so change both together.
        if (m.IntegrityVerify.Rows.Count == 0)
            sb.Append("        <tr><td colspan=\"4\" style=\"text-align:center;color:#aaa;padding:20px;\">查詢期間內無資料</td></tr>\n");

        // Plain $ interpolation works for this segment because it contains no literal braces. It
        // closes section 1's table and opens section 2.
        sb.Append($"""
      </tbody>
    </table>
  </div>

  <!-- ══ Section 2: 磁碟空間紀錄 ══ -->
  <div class="section">
    <div class="section-title"><span class="icon">💾</span> 磁碟空間紀錄</div>

    <!-- Disk summary -->
    <div class="two-col">
      <div class="col-6">
        <div class="chart-wrap" style="margin-bottom:0">
          <div class="chart-title">▸ 磁碟可用空間概覽（最新一筆）</div>
""").Append('\n');
        // Each disk gets one label line. The dot is yellow when IsBelowFireLine is set and green
        // otherwise.
        foreach (var d in m.DiskSpace.LatestPerDisk)
        {
            sb.Append("          <div class=\"disk-bar-wrap\">\n");
            sb.Append("            <div class=\"disk-bar-label\">\n");
            sb.Append($"              <span><span class=\"dot {(d.IsBelowFireLine ? "dot-yellow" : "dot-green")}\"></span>{H(d.Subject)} 磁碟</span>\n");
            sb.Append($"              <span>{H(d.AvailableSpaceText)} MB 可用</span>\n");
            sb.Append("            </div>\n");
            sb.Append("          </div>\n");
        }
        // This placeholder takes the place of the disk lines inside the same summary box.
        if (m.DiskSpace.LatestPerDisk.Count == 0)
            sb.Append("          <div style=\"color:#aaa;padding:10px 0;\">查詢期間內無資料</div>\n");

        // Opens the diskChart canvas, whose id the script later looks up to draw the trend lines.
        sb.Append($"""
        </div>
      </div>
      <div class="col-6">
        <div class="chart-wrap" style="margin-bottom:0">
          <div class="chart-title">▸ 可用空間趨勢 (MB)</div>
          <canvas id="diskChart" height="80"></canvas>
        </div>
      </div>
    </div>

    <div style="margin-top:16px">
      <div class="table-section-title">磁碟空間紀錄明細（共 {H(m.DiskSpace.Rows.Count)} 筆）</div>
      <table>
        <thead>
          <tr>
            <th>SEQ</th>
            <th>磁碟</th>
            <th style="text-align:right">可用空間 (MB)</th>
            <th>建立時間</th>
          </tr>
        </thead>
        <tbody>
""").Append('\n');
        foreach (var r in m.DiskSpace.Rows)
            sb.Append($"          <tr><td class=\"seq\">{H(r.Seq)}</td><td>{H(r.Subject)}</td><td class=\"num\">{H(r.AvailableSpaceText)}</td><td>{H(r.CreateDateText)}</td></tr>\n");
        // The colspan of 4 matches the four header columns of the detail table.
        if (m.DiskSpace.Rows.Count == 0)
            sb.Append("          <tr><td colspan=\"4\" style=\"text-align:center;color:#aaa;padding:20px;\">查詢期間內無資料</td></tr>\n");

        // Host figures are formatted with the current culture before encoding. F1 keeps one
        // decimal, so 37.24 shows as 37.2, and F0 rounds traffic to a whole number.
        sb.Append($"""
        </tbody>
      </table>
    </div>
  </div>

  <!-- ══ Section 3: 主機紀錄 ══ -->
  <div class="section">
    <div class="section-title"><span class="icon">🖥️</span> 主機紀錄</div>

    <div class="stats-row">
      <div class="stat-card">
        <div class="s-label">平均 CPU 使用率</div>
        <div class="s-value">{H(m.HostStatus.AvgCpu.ToString("F1"))}<small style="font-size:14px">%</small></div>
        <div class="s-sub">最高：{H(m.HostStatus.MaxCpu.ToString("F1"))}%（{H(m.HostStatus.MaxCpuAtText)}）</div>
      </div>
      <div class="stat-card orange">
        <div class="s-label">平均記憶體使用率</div>
        <div class="s-value">{H(m.HostStatus.AvgMemory.ToString("F1"))}<small style="font-size:14px">%</small></div>
        <div class="s-sub">最高：{H(m.HostStatus.MaxMemory.ToString("F1"))}%（{H(m.HostStatus.MaxMemoryAtText)}）</div>
      </div>
      <div class="stat-card green">
        <div class="s-label">平均傳送流量</div>
        <div class="s-value">{H(m.HostStatus.AvgNetworkSent.ToString("F0"))}<small style="font-size:14px"> Kbps</small></div>
        <div class="s-sub">平均接收：{H(m.HostStatus.AvgNetworkReceived.ToString("F0"))} Kbps</div>
      </div>
    </div>

    <div class="chart-wrap">
      <div class="chart-title">▸ CPU(%) 與 記憶體(%) 使用率趨勢</div>
      <canvas id="hostChart" height="90"></canvas>
    </div>

    <div class="chart-wrap">
      <div class="chart-title">▸ 網路傳輸流量趨勢（Kbps/s）</div>
      <canvas id="netChart" height="90"></canvas>
    </div>

    <div class="table-section-title">主機紀錄明細（共 {H(m.HostStatus.Rows.Count)} 筆）</div>
    <table>
      <thead>
        <tr>
          <th>SEQ</th>
          <th style="text-align:right">CPU (%)</th>
          <th style="text-align:right">記憶體 (%)</th>
          <th style="text-align:right">傳送流量 (Kbps/s)</th>
          <th style="text-align:right">接收流量 (Kbps/s)</th>
          <th>建立時間</th>
        </tr>
      </thead>
      <tbody>
""").Append('\n');
        // CPU and memory use F1, while traffic uses N0 with group separators, so 12345.6 shows as
        // 12,346 under a culture such as zh-TW.
        foreach (var r in m.HostStatus.Rows)
            sb.Append($"        <tr><td class=\"seq\">{H(r.Seq)}</td><td class=\"num\">{H(r.Cpu.ToString("F1"))}</td><td class=\"num\">{H(r.Memory.ToString("F1"))}</td><td class=\"num\">{H(r.Sent.ToString("N0"))}</td><td class=\"num\">{H(r.Received.ToString("N0"))}</td><td>{H(r.CreateDateText)}</td></tr>\n");
        // The colspan of 6 matches the six header columns of the host table.
        if (m.HostStatus.Rows.Count == 0)
            sb.Append("        <tr><td colspan=\"6\" style=\"text-align:center;color:#aaa;padding:20px;\">查詢期間內無資料</td></tr>\n");

        // This segment needs no interpolation. It opens section 4's div, which stays open through
        // both branches below and is closed by the first line of the final segment.
        sb.Append("""
      </tbody>
    </table>
  </div>

  <!-- ══ Section 4: 資料庫關鍵字檢查 ══ -->
  <div class="section">
    <div class="section-title"><span class="icon">🔎</span> 資料庫關鍵字檢查</div>

""").Append('\n');
        // When HasData is false, only a message is written and no dbkwChart canvas is emitted,
        // which is why the script checks that canvas for null before drawing.
        if (!m.DbKeywordCheck.HasData)
        {
            sb.Append("    <div style=\"color:#aaa;padding:14px 0;\">此主機未啟用資料庫關鍵字檢查，或查詢期間內無檢查紀錄。</div>\n");
        }
        else
        {
            // The <script> text in the sub-label is already entity-encoded in the literal, so it
            // displays as text rather than starting an element.
            sb.Append($"""
    <div class="stats-row">
      <div class="stat-card">
        <div class="s-label">檢查執行輪數</div>
        <div class="s-value">{H(m.DbKeywordCheck.RunCount.ToString("N0"))}</div>
        <div class="s-sub">累計掃描 {H(m.DbKeywordCheck.TotalTablesScanned.ToString("N0"))} 個資料表・最後檢查 {H(m.DbKeywordCheck.LastRunText)}</div>
      </div>
      <div class="stat-card orange">
        <div class="s-label">竄改命中筆數</div>
        <div class="s-value">{H(m.DbKeywordCheck.TamperHitCount.ToString("N0"))}</div>
        <div class="s-sub">植入 &lt;script&gt; / iframe 等特徵</div>
      </div>
      <div class="stat-card orange">
        <div class="s-label">個資命中筆數</div>
        <div class="s-value">{H(m.DbKeywordCheck.PiiHitCount.ToString("N0"))}</div>
        <div class="s-sub">身分證 / 信用卡等格式（樣本已遮罩）</div>
      </div>
    </div>
    <div class="chart-wrap">
      <div class="chart-title">▸ 每日命中筆數（竄改 / 個資）</div>
      <canvas id="dbkwChart" height="90"></canvas>
    </div>
    <div class="table-section-title">命中明細（最近 {H(m.DbKeywordCheck.Rows.Count)} 筆）</div>
    <table>
      <thead>
        <tr>
          <th>SEQ</th>
          <th>時間</th>
          <th>資料表</th>
          <th>欄位</th>
          <th>規則</th>
          <th>分類</th>
          <th style="text-align:right">筆數</th>
          <th>樣本</th>
        </tr>
      </thead>
      <tbody>
""").Append('\n');
            // Sample is an empty string when there is no sample, which leaves an empty monospace
            // cell.
            foreach (var r in m.DbKeywordCheck.Rows)
                sb.Append($"        <tr><td class=\"seq\">{H(r.Seq)}</td><td>{H(r.TimeText)}</td><td>{H(r.TableName)}</td><td>{H(r.ColumnName)}</td><td>{H(r.RuleName)}</td><td><span class=\"badge {H(r.BadgeClass)}\">{H(r.CategoryText)}</span></td><td class=\"num\">{H(r.HitCount.ToString("N0"))}</td><td style=\"font-family:monospace;color:#666;\">{H(r.Sample)}</td></tr>\n");
            // This placeholder covers the case where HasData is true but no rows exist, meaning
            // checks ran without hits. The colspan of 8 matches the eight header columns.
            if (m.DbKeywordCheck.Rows.Count == 0)
                sb.Append("        <tr><td colspan=\"8\" style=\"text-align:center;color:#aaa;padding:20px;\">查詢期間內有檢查但無命中</td></tr>\n");

            // Only the table is closed here; the section div is closed by the next segment in both
            // branches.
            sb.Append("      </tbody>\n    </table>\n");
        }

        // This switches back to $$ because the script uses braces. ChartJsSource and every *Json
        // value go in without encoding, so each must already be valid JavaScript. The library must
        // define Chart before the second block calls it, and the canvas ids must match those
        // emitted above. netChart reuses hostLabels, so the traffic series line up by position
        // with the host timestamps. Its tick callback shortens values of 1000 or more, so 2500
        // becomes 2.5K.
        sb.Append($$"""
  </div>

  <!-- Footer -->
  <div class="report-footer">
    <span>區域眼系統</span>
    <span>本報表由系統產生，僅供內部管理使用</span>
    <span>產生時間：{{H(m.GeneratedAt)}}</span>
  </div>

</div><!-- /page -->

<script>
{{m.ChartJsSource}}
</script>
<script>
// ── 完整性驗證趨勢圖 ──
const verifyLabels = {{m.IntegrityVerify.DailyLabelsJson}};
const verifySuccess = {{m.IntegrityVerify.DailySuccessJson}};

new Chart(document.getElementById('verifyChart'), {
  type: 'bar',
  data: {
    labels: verifyLabels,
    datasets: [{
      label: '驗證成功次數',
      data: verifySuccess,
      backgroundColor: 'rgba(26,81,130,0.75)',
      borderColor: '#1a5182',
      borderWidth: 1,
      borderRadius: 3,
    }]
  },
  options: {
    plugins: { legend: { position: 'bottom', labels: { font: { size: 11 } } } },
    scales: {
      y: { beginAtZero: true, ticks: { font: { size: 10 } }, grid: { color: '#f0f0f0' } },
      x: { ticks: { font: { size: 10 } }, grid: { display: false } }
    }
  }
});

// ── 磁碟空間趨勢圖 ──
const diskLabels = {{m.DiskSpace.TrendLabelsJson}};
new Chart(document.getElementById('diskChart'), {
  type: 'line',
  data: {
    labels: diskLabels,
    datasets: {{m.DiskSpace.TrendDatasetsJson}}
  },
  options: {
    plugins: { legend: { position: 'bottom', labels: { font: { size: 10 } } } },
    scales: {
      y: { ticks: { font: { size: 9 } }, grid: { color: '#f0f0f0' } },
      x: { ticks: { font: { size: 9 } }, grid: { display: false } }
    }
  }
});

// ── 主機資源趨勢圖 ──
const hostLabels = {{m.HostStatus.TrendLabelsJson}};
const cpuData  = {{m.HostStatus.CpuSeriesJson}};
const memData  = {{m.HostStatus.MemorySeriesJson}};
const sendData = {{m.HostStatus.SentSeriesJson}};
const recvData = {{m.HostStatus.ReceivedSeriesJson}};

new Chart(document.getElementById('hostChart'), {
  type: 'line',
  data: {
    labels: hostLabels,
    datasets: [
      {
        label: 'CPU (%)',
        data: cpuData,
        borderColor: '#c0392b', backgroundColor: 'rgba(192,57,43,0.07)',
        tension: 0.3, pointRadius: 2, fill: true
      },
      {
        label: '記憶體 (%)',
        data: memData,
        borderColor: '#e67e22', backgroundColor: 'rgba(230,126,34,0.07)',
        tension: 0.3, pointRadius: 2, fill: true
      }
    ]
  },
  options: {
    plugins: { legend: { position: 'bottom', labels: { font: { size: 11 } } } },
    scales: {
      y: { beginAtZero: true, max: 100, ticks: { font: { size: 10 }, callback: v => v + '%' }, grid: { color: '#f0f0f0' } },
      x: { ticks: { font: { size: 9 }, maxRotation: 45 }, grid: { display: false } }
    }
  }
});

// ── 網路流量趨勢圖 ──
new Chart(document.getElementById('netChart'), {
  type: 'line',
  data: {
    labels: hostLabels,
    datasets: [
      {
        label: '傳送流量 (Kbps/s)',
        data: sendData,
        borderColor: '#8e44ad', backgroundColor: 'rgba(142,68,173,0.07)',
        tension: 0.3, pointRadius: 2, fill: true
      },
      {
        label: '接收流量 (Kbps/s)',
        data: recvData,
        borderColor: '#16a085', backgroundColor: 'rgba(22,160,133,0.07)',
        tension: 0.3, pointRadius: 2, fill: true
      }
    ]
  },
  options: {
    plugins: { legend: { position: 'bottom', labels: { font: { size: 11 } } } },
    scales: {
      y: {
        beginAtZero: true,
        ticks: { font: { size: 10 }, callback: v => v >= 1000 ? (v/1000).toFixed(1)+'K' : v },
        grid: { color: '#f0f0f0' }
      },
      x: { ticks: { font: { size: 9 }, maxRotation: 45 }, grid: { display: false } }
    }
  }
});

// ── 資料庫關鍵字檢查：每日命中筆數（堆疊）──
const dbkwCanvas = document.getElementById('dbkwChart');
if (dbkwCanvas) {
  new Chart(dbkwCanvas, {
    type: 'bar',
    data: {
      labels: {{m.DbKeywordCheck.DailyLabelsJson}},
      datasets: [
        {
          label: '竄改命中',
          data: {{m.DbKeywordCheck.DailyTamperJson}},
          backgroundColor: 'rgba(192,57,43,0.75)', borderColor: '#c0392b', borderWidth: 1, borderRadius: 3
        },
        {
          label: '個資命中',
          data: {{m.DbKeywordCheck.DailyPiiJson}},
          backgroundColor: 'rgba(179,92,0,0.75)', borderColor: '#b35c00', borderWidth: 1, borderRadius: 3
        }
      ]
    },
    options: {
      plugins: { legend: { position: 'bottom', labels: { font: { size: 11 } } } },
      scales: {
        y: { beginAtZero: true, stacked: true, ticks: { font: { size: 10 } }, grid: { color: '#f0f0f0' } },
        x: { stacked: true, ticks: { font: { size: 10 } }, grid: { display: false } }
      }
    }
  });
}
</script>
</body>
</html>
""").Append('\n');

        // Raw string literals take their line breaks from the source file, so a CRLF-saved file
        // would give the segments \r\n while the appended rows use \n. The replace makes the whole
        // page use \n.
        return sb.Replace("\r\n", "\n").ToString();
    }

    /// <summary>
    /// Null becomes an empty string, so missing text renders as nothing. HtmlEncoder.Default
    /// escapes markup characters such as &lt;, &amp; and quotes. It also turns characters outside
    /// its allowed ranges, such as Chinese text, into numeric character references that browsers
    /// display unchanged.
    /// </summary>
    private static string H(string? s) => Enc.Encode(s ?? "");
    /// <summary>
    /// This overload serves sequence numbers and row counts, formatting them with the current
    /// culture before encoding.
    /// </summary>
    private static string H(int v) => Enc.Encode(v.ToString(System.Globalization.CultureInfo.CurrentCulture));

    /// <summary>
    /// One shared encoder instance serves both H overloads.
    /// </summary>
    private static readonly System.Text.Encodings.Web.HtmlEncoder Enc = System.Text.Encodings.Web.HtmlEncoder.Default;
}
