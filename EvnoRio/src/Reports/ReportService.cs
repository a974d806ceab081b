/*
 * Builds the weekly HTML report. GenerateWeeklyReportHtmlAsync turns the inclusive end date into
 * an exclusive query bound and pulls six data sets from ReportDataRepository. It then passes each
 * set to a static builder that fills one section of WeeklyReportViewModel, and
 * WeeklyReportHtml.Render turns the model into the page. The builders share no mutable state. Each
 * one produces totals, a per-day series spanning every calendar day from start to end, JSON
 * strings for chart data, and numbered detail rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvnoRio.Enum;
using EvnoRio.Repositories;
using EvnoRio.Reports.ViewModels;
using System.Text.Json;
using System.Globalization;

namespace EvnoRio.Reports
{
    /// <summary>
    /// 週報服務實作。
    /// </summary>
    public class ReportService : IReportService
    {
        private readonly ReportDataRepository _repo;
        /// <summary>
        /// Absolute path to the chart script, read on every report generation and embedded into the
        /// view model.
        /// </summary>
        private readonly string _chartJsPath;

        // 週期作業起訖與驗證成功的事件代碼文字，由 EventCodeCatalog 取得。
        private static readonly string CodeCycleStart = EventCodeCatalog.Lookup(EventCode.IntegrityCycleStart).CodeText;
        private static readonly string CodeCycleEnd = EventCodeCatalog.Lookup(EventCode.IntegrityCycleEnd).CodeText;
        private static readonly string CodeSuccess = EventCodeCatalog.Lookup(EventCode.IntegrityOk).CodeText;

        /// <summary>
        /// Convenience constructor that creates its own repository instance.
        /// </summary>
        public ReportService() : this(new ReportDataRepository())
        {
        }

        public ReportService(ReportDataRepository repo)
        {
            // A null repository is rejected here rather than failing later on the first query.
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
            var exeDir = AppContext.BaseDirectory;
            // Resolved against AppContext.BaseDirectory rather than the working directory, so the
            // script is found wherever the process was started from.
            _chartJsPath = Path.Combine(exeDir, "Reports", "Assets", "chart.umd.min.js");
        }

        public async Task<string> GenerateWeeklyReportHtmlAsync(DateTime periodStart, DateTime periodEndInclusive)
        {
            // Repository queries take an exclusive upper bound derived from the inclusive end
            // date, while the builders still receive the inclusive date for their day-by-day
            // loops.
            var queryEnd = ReportDateRangeHelper.ToQueryEndExclusive(periodEndInclusive);

            // If the chart script file is absent, ChartJsSource is an empty string and generation
            // continues.
            var vm = new WeeklyReportViewModel
            {
                GeneratedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                PeriodStart = periodStart.ToString("yyyy-MM-dd"),
                PeriodEnd = periodEndInclusive.ToString("yyyy-MM-dd"),
                IsoWeekNumber = ReportDateRangeHelper.GetIsoWeekNumber(periodEndInclusive),
                ChartJsSource = File.Exists(_chartJsPath) ? await File.ReadAllTextAsync(_chartJsPath) : ""
            };

            // 撈取各區塊需要的資料
            var eventLogs = _repo.GetEventLogs(periodStart, queryEnd).ToList();
            var disksLogs = _repo.GetDisksLogs(periodStart, queryEnd).ToList();
            var windowsLogs = _repo.GetWindowsLogs(periodStart, queryEnd).ToList();
            // Fire lines are not filtered by the period; every configured threshold is loaded.
            var fireLines = _repo.GetDiskFireLines().ToList();
            var dbLogs = _repo.GetDbKeywordLogs(periodStart, queryEnd).ToList();
            var dbRuns = _repo.GetDbKeywordRuns(periodStart, queryEnd).ToList();

            // Each builder works only on its own lists, so the order of these four calls does not
            // matter.
            vm.IntegrityVerify = BuildIntegrityVerify(eventLogs, periodStart, periodEndInclusive);
            vm.DiskSpace = BuildDiskSpace(disksLogs, fireLines, periodStart, periodEndInclusive);
            vm.HostStatus = BuildHostStatus(windowsLogs);
            vm.DbKeywordCheck = BuildDbKeywordCheck(dbLogs, dbRuns, periodStart, periodEndInclusive);

            return WeeklyReportHtml.Render(vm);
        }

        private static IntegrityVerifyViewModel BuildIntegrityVerify(List<ReportEventLogEntry> eventLogs, DateTime periodStart, DateTime end)
        {
            // Only the cycle-start, cycle-end and success codes count; every other event code is
            // ignored by this section.
            var cycleLogs = eventLogs
                .Where(r => r.No == CodeCycleStart || r.No == CodeCycleEnd || r.No == CodeSuccess)
                .ToList();

            // Inclusive day count: the 1st through the 7th gives 6 + 1 = 7. When end precedes
            // start it is clamped to 1, so the average below never divides by zero or a negative
            // number.
            var days = (end.Date - periodStart.Date).Days + 1;
            if (days < 1) days = 1;

            var vm = new IntegrityVerifyViewModel
            {
                TotalCount = cycleLogs.Count,
                SuccessCount = cycleLogs.Count(r => r.No == CodeSuccess),
                CycleCount = cycleLogs.Count(r => r.No == CodeCycleStart || r.No == CodeCycleEnd),
                CycleStartCount = cycleLogs.Count(r => r.No == CodeCycleStart),
                CycleEndCount = cycleLogs.Count(r => r.No == CodeCycleEnd)
            };
            // For example, 21 successes over 7 days gives 3.0.
            vm.DailyAverageSuccess = (double)vm.SuccessCount / days;

            // Successes are keyed by calendar date so the day loop below can look each date up
            // directly.
            var dailySuccess = cycleLogs.Where(r => r.No == CodeSuccess)
                .GroupBy(r => r.CreateDate.Date)
                .ToDictionary(g => g.Key, g => g.Count());

            var labels = new List<string>();
            var values = new List<int>();
            // Days without entries get 0, which keeps labels and values the same length. If end is
            // before start, both lists stay empty.
            for (var d = periodStart.Date; d <= end.Date; d = d.AddDays(1))
            {
                // March 4 produces "3/4", a line break, then the weekday character in parentheses.
                labels.Add($"{d.Month}/{d.Day}" + "\n" + "(" + GetWeekdayShort(d) + ")");
                values.Add(dailySuccess.TryGetValue(d, out var cnt) ? cnt : 0);
            }

            vm.DailyLabels = labels;
            vm.DailySuccessCounts = values;
            // The list forms feed server-side rendering, and the JSON forms are for the chart
            // script.
            vm.DailyLabelsJson = JsonSerializer.Serialize(labels);
            vm.DailySuccessJson = JsonSerializer.Serialize(values);

            // Keeps the 14 newest cycle entries, newest first, so Seq 1 is the latest. The badge
            // text falls back to a generic label when the catalog has no entry for the code.
            vm.Rows = cycleLogs.OrderByDescending(r => r.CreateDate).Take(14).Select((r, i) => new IntegrityRow
            {
                Seq = i + 1,
                TimeText = r.CreateDate.ToString("yyyy/MM/dd HH:mm:ss"),
                Code = r.No,
                BadgeClass = r.No == CodeSuccess ? "b-success" : "b-cycle",
                BadgeText = r.No + " " + (EventCodeCatalog.Lookup(r.No)?.Description ?? "週期作業"),
                Content = r.Content
            }).ToList();

            return vm;
        }

        private static DiskSpaceViewModel BuildDiskSpace(
            List<ReportDisksLogEntry> disksLogs,
            List<ReportDiskFireLineEntry> fireLines,
            DateTime start, DateTime end)
        {
            // ToDictionary throws if two fire-line entries share a Subject.
            var fireLineMap = fireLines.ToDictionary(f => f.Subject, f => f.FireLine);
            // Rows whose AvailableSpace does not parse are dropped entirely, so they appear in
            // neither the summary, the trend nor the detail rows.
            var parsed = disksLogs.Select(r => new { r.Subject, r.CreateDate, MB = TryParseSpace(r.AvailableSpace) })
                .Where(x => x.MB.HasValue).ToList();

            // Takes the most recent reading per disk. A disk is flagged when its space is at or
            // below its fire line, and a disk with no fire line is never flagged.
            var latestPerDisk = parsed.GroupBy(x => x.Subject)
                .Select(g => g.OrderByDescending(x => x.CreateDate).First())
                .OrderBy(x => x.Subject)
                .Select(x => new DiskLatestSummary
                {
                    Subject = x.Subject,
                    AvailableSpaceText = x.MB!.Value.ToString("N0"),
                    CreateDate = x.CreateDate,
                    IsBelowFireLine = fireLineMap.TryGetValue(x.Subject, out var fl) && x.MB.Value <= fl
                })
                .ToList();

            var trendLabels = new List<string>();
            // One label per day, without the weekday suffix used in the integrity section.
            for (var d = start.Date; d <= end.Date; d = d.AddDays(1)) trendLabels.Add($"{d.Month}/{d.Day}");

            // Colours repeat by index, so a seventh disk reuses the first colour.
            var palette = new[] { "#1a5182", "#27734a", "#8e44ad", "#c0392b", "#b35c00", "#16a085" };
            var subjects = parsed.Select(x => x.Subject).Distinct().OrderBy(s => s).ToList();
            var datasets = new List<object>();
            for (var i = 0; i < subjects.Count; i++)
            {
                var subject = subjects[i];
                // For each day, the last reading of that day is kept. Days without a reading
                // become null, which leaves a gap in that disk's line.
                var byDay = parsed.Where(x => x.Subject == subject)
                    .GroupBy(x => x.CreateDate.Date)
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.CreateDate).First().MB);
                var series = new List<double?>();
                for (var d = start.Date; d <= end.Date; d = d.AddDays(1))
                    series.Add(byDay.TryGetValue(d, out var v) ? v : null);
                var color = palette[i % palette.Length];
                // The anonymous object's lower-case property names are serialized as-is into the
                // chart dataset JSON.
                datasets.Add(new
                {
                    label = subject + " (MB)",
                    data = series,
                    borderColor = color,
                    backgroundColor = ToRgba(color, 0.08),
                    tension = 0.3,
                    pointRadius = 4,
                    fill = true
                });
            }

            var vm = new DiskSpaceViewModel
            {
                LatestPerDisk = latestPerDisk,
                TrendLabels = trendLabels,
                TrendLabelsJson = JsonSerializer.Serialize(trendLabels),
                TrendDatasetsJson = JsonSerializer.Serialize(datasets),
                Rows = parsed.OrderBy(x => x.CreateDate).Select((x, i) => new DiskDetailRow
                {
                    Seq = i + 1,
                    Subject = x.Subject,
                    AvailableSpaceText = x.MB!.Value.ToString("N0"),
                    CreateDateText = x.CreateDate.ToString("yyyy/MM/dd HH:mm:ss")
                }).ToList()
            };
            return vm;
        }

        private static HostStatusViewModel BuildHostStatus(List<ReportWindowsLogEntry> windowsLogs)
        {
            var vm = new HostStatusViewModel();
            // The early return also avoids Average and First, which throw on an empty sequence.
            if (windowsLogs.Count == 0)
            {
                vm.HasData = false;
                vm.MaxCpuAtText = "無資料";
                vm.MaxMemoryAtText = "無資料";
                return vm;
            }
            vm.HasData = true;

            // Ascending time order drives the trend labels, every series and the row numbering.
            var ordered = windowsLogs.OrderBy(r => r.CreateDate).ToList();
            vm.AvgCpu = ordered.Average(r => r.CPU);
            // OrderByDescending is stable, so when several samples tie for the maximum, the
            // earliest one supplies the timestamp.
            var maxCpu = ordered.OrderByDescending(r => r.CPU).First();
            vm.MaxCpu = maxCpu.CPU;
            vm.MaxCpuAtText = maxCpu.CreateDate.ToString("M/d HH:mm");
            vm.AvgMemory = ordered.Average(r => r.Memory);
            var maxMem = ordered.OrderByDescending(r => r.Memory).First();
            vm.MaxMemory = maxMem.Memory;
            vm.MaxMemoryAtText = maxMem.CreateDate.ToString("M/d HH:mm");
            vm.AvgNetworkSent = ordered.Average(r => r.NetworkSent);
            vm.AvgNetworkReceived = ordered.Average(r => r.NetworkReceived);

            // Each label carries date and time, because samples can occur several times a day.
            var labels = ordered.Select(r => $"{r.CreateDate.Month}/{r.CreateDate.Day}\n{r.CreateDate:HH:mm}").ToList();
            vm.TrendLabels = labels;
            vm.TrendLabelsJson = JsonSerializer.Serialize(labels);
            vm.CpuSeriesJson = JsonSerializer.Serialize(ordered.Select(r => r.CPU));
            vm.MemorySeriesJson = JsonSerializer.Serialize(ordered.Select(r => r.Memory));
            vm.SentSeriesJson = JsonSerializer.Serialize(ordered.Select(r => r.NetworkSent));
            vm.ReceivedSeriesJson = JsonSerializer.Serialize(ordered.Select(r => r.NetworkReceived));

            vm.Rows = ordered.Select((r, i) => new HostDetailRow
            {
                Seq = i + 1,
                Cpu = r.CPU,
                Memory = r.Memory,
                Sent = r.NetworkSent,
                Received = r.NetworkReceived,
                CreateDateText = r.CreateDate.ToString("yyyy/MM/dd HH:mm:ss")
            }).ToList();

            return vm;
        }

        private static DbKeywordCheckViewModel BuildDbKeywordCheck(
            List<ReportDbKeywordLogEntry> logs,
            List<ReportDbKeywordRunEntry> runs,
            DateTime start, DateTime end)
        {
            // Totals are computed before the HasData check, so they are simply 0 when there is no
            // data. Category matching is exact and case-sensitive.
            var vm = new DbKeywordCheckViewModel
            {
                RunCount = runs.Count,
                TotalTablesScanned = runs.Sum(r => r.TableCount),
                TamperHitCount = logs.Where(l => l.Category == "Tamper").Sum(l => l.HitCount),
                PiiHitCount = logs.Where(l => l.Category == "PII").Sum(l => l.HitCount)
            };
            // Hit logs without any run record still count as data.
            vm.HasData = runs.Count > 0 || logs.Count > 0;
            if (!vm.HasData)
            {
                vm.LastRunText = "未啟用或期間內無檢查";
                return vm;
            }

            // When only hit logs exist, a no-run text is shown instead of a time.
            vm.LastRunText = runs.Count > 0
                ? runs.Max(r => r.StartTime).ToString("yyyy/MM/dd HH:mm")
                : "無執行紀錄";

            // 每日命中數（依分類分組）。以 DateTime key，label 格式與其他區塊一致：{M}/{d}
            var tamperDaily = logs.Where(l => l.Category == "Tamper")
                .GroupBy(l => l.CreateDate.Date)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.HitCount));
            var piiDaily = logs.Where(l => l.Category == "PII")
                .GroupBy(l => l.CreateDate.Date)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.HitCount));

            var labels = new List<string>();
            var tamperArr = new List<int>();
            var piiArr = new List<int>();
            // Only the Tamper and PII categories feed the daily series and totals. Attack hits
            // appear only in the detail rows, where any unknown category is shown as its raw text.
            for (var d = start.Date; d <= end.Date; d = d.AddDays(1))
            {
                labels.Add($"{d.Month}/{d.Day}");
                tamperArr.Add(tamperDaily.TryGetValue(d, out var t) ? t : 0);
                piiArr.Add(piiDaily.TryGetValue(d, out var p) ? p : 0);
            }
            vm.DailyLabels = labels;
            vm.DailyLabelsJson = JsonSerializer.Serialize(labels);
            vm.DailyTamperJson = JsonSerializer.Serialize(tamperArr);
            // Three parallel JSON arrays share the same day indexes.
            vm.DailyPiiJson = JsonSerializer.Serialize(piiArr);

            // 最近 20 筆命中明細
            vm.Rows = logs.OrderByDescending(l => l.CreateDate).Take(20).Select((l, i) => new DbKeywordHitRow
            {
                Seq = i + 1,
                TimeText = l.CreateDate.ToString("yyyy/MM/dd HH:mm"),
                TableName = l.TableName + (l.IsSampledScan ? "（取樣）" : ""),
                ColumnName = l.ColumnName,
                RuleName = l.RuleName,
                CategoryText = l.Category == "PII" ? "個資" : l.Category == "Tamper" ? "竄改" : l.Category == "Attack" ? "攻擊特徵" : l.Category,
                BadgeClass = l.Category == "PII" ? "b-pii" : "b-tamper",
                HitCount = l.HitCount,
                Sample = l.Sample
            }).ToList();

            return vm;
        }

        private static double? TryParseSpace(string? s)
        {
            // Uses the invariant culture with NumberStyles.Any, so "1,234.5" parses to 1234.5.
            // Null or unparsable text yields null.
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : null;
        }

        private static string ToRgba(string hexColor, double alpha)
        {
            // Expects the "#RRGGBB" form: "#1a5182" gives 26, 81 and 130, which becomes
            // "rgba(26,81,130,0.08)".
            var r = Convert.ToInt32(hexColor.Substring(1, 2), 16);
            var g = Convert.ToInt32(hexColor.Substring(3, 2), 16);
            var b = Convert.ToInt32(hexColor.Substring(5, 2), 16);
            // Formatting the alpha with the invariant culture keeps a '.' decimal point under any
            // system locale.
            return $"rgba({r},{g},{b},{alpha.ToString(CultureInfo.InvariantCulture)})";
        }

        private static string GetWeekdayShort(DateTime d)
        {
            // DayOfWeek has Sunday as 0, which matches this array, whose first entry is the Sunday
            // character.
            return new[] { "日", "一", "二", "三", "四", "五", "六" }[(int)d.DayOfWeek];
        }
    }
}
