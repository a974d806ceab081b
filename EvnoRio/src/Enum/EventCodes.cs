/*
 * Builds the catalog that turns event codes into display text and a severity. Every EventCode gets
 * one EventCodeInfo in All, and _byCode indexes those entries by their decimal string. LegacyMap
 * translates old three-digit codes into current codes, and a code's leading message text can pick
 * between several rules. Resolve is the usual entry point: it tries the string as a current code
 * through Lookup, then falls back to MapLegacy and looks up the mapped enum. Both tables are
 * static read-only data built on first use of the class. Validate reports mismatches between the
 * enum, All and LegacyMap as a list of messages instead of throwing.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvnoRio.Enum
{
    /// <summary>
    /// Immutable description of one event code. Everything except Description and Severity is
    /// computed from Code, so the category, name and lookup key can never disagree with the code
    /// itself.
    /// </summary>
    public sealed class EventCodeInfo
    {
        public EventCode Code { get; }
        // 千位 = 類別（Category = Code / 1000）。
        // CodeText 為代碼的十進位字串，作為查表鍵。
        public string CodeText => ((int)Code).ToString();
        /// <summary>
        /// Integer division drops the lower three digits: 3012 / 1000 = 3, so every code from 3000
        /// to 3999 shares category 3.
        /// </summary>
        public EventCategory Category => (EventCategory)((int)Code / 1000);
        /// <summary>
        /// This is the enum member name used in code, not the localized Description shown in the
        /// catalog.
        /// </summary>
        public string Name => Code.ToString();
        public string Description { get; }
        public EventSeverity Severity { get; }

        // 只允許本函式庫直接產生（EventCodeCatalog.All 為宣告來源）
        internal EventCodeInfo(EventCode code, string description, EventSeverity severity)
        {
            Code = code;
            Description = description;
            Severity = severity;
        }
    }

    // 舊三碼代碼依內容前綴對應新代碼。
    // ContentPrefix = null：該舊碼的預設規則；其餘有 ContentPrefix 的項目優先匹配內容前綴，
    // 內容不符任何前綴時沿用該 null 預設規則。
    public sealed class LegacyEventCodeMapping
    {
        /// <summary>
        /// MapLegacy compares this with ordinal equality against the trimmed caller input, so "001"
        /// matches but "1" or "0001" do not.
        /// </summary>
        public string OldCode { get; }
        /// <summary>
        /// MapLegacy tests this with an ordinal, case-sensitive StartsWith on the message content;
        /// null marks the default rule for this old code.
        /// </summary>
        public string ContentPrefix { get; }
        public EventCode NewCode { get; }

        internal LegacyEventCodeMapping(string oldCode, string contentPrefix, EventCode newCode)
        {
            OldCode = oldCode;
            ContentPrefix = contentPrefix;
            NewCode = newCode;
        }
    }

    // 事件代碼訊息對照表（GUI 顯示與除錯檢查工具共用）
    // 舊版三碼代碼透過 LegacyMap 轉成新代碼後顯示。
    public static class EventCodeCatalog
    {
        // ---- 代碼本體：每個 EventCode 對應一筆說明與嚴重度
        public static readonly IReadOnlyList<EventCodeInfo> All = new List<EventCodeInfo>
        {
            // ------------------------------------------------------------ 服務／監控
            new EventCodeInfo(EventCode.ServiceStart,        "服務啟動", EventSeverity.Info),
            new EventCodeInfo(EventCode.ServiceStop,         "服務停止", EventSeverity.Info),
            new EventCodeInfo(EventCode.LicenseFail,         "授權驗證失敗，服務不執行", EventSeverity.Critical),
            new EventCodeInfo(EventCode.DetectCreate,        "即時監控偵測到新建", EventSeverity.Warning),
            new EventCodeInfo(EventCode.DetectModify,        "即時監控偵測到修改", EventSeverity.Warning),
            new EventCodeInfo(EventCode.DetectDelete,        "即時監控偵測到刪除", EventSeverity.Warning),
            new EventCodeInfo(EventCode.DetectRename,        "即時監控偵測到改名", EventSeverity.Warning),
            new EventCodeInfo(EventCode.DetectOther,         "即時監控偵測到其他類型異動", EventSeverity.Warning),
            new EventCodeInfo(EventCode.DisposeStart,        "處置週期開始（本輪異動檔案數）", EventSeverity.Info),
            new EventCodeInfo(EventCode.DisposeEnd,          "處置週期結束（尚餘錯誤檔案數）", EventSeverity.Info),
            new EventCodeInfo(EventCode.AlertOnlySkipRestore,"僅告警模式，略過自動還原", EventSeverity.Info),

            // ------------------------------------------------------------ 檔案處置（隔離）
            new EventCodeInfo(EventCode.IsolateFile,        "隔離檔案成功", EventSeverity.Info),
            new EventCodeInfo(EventCode.IsolateFolder,      "隔離資料夾成功", EventSeverity.Info),
            new EventCodeInfo(EventCode.IsolateFolderCleanup,"刪除空隔離資料夾", EventSeverity.Info),
            new EventCodeInfo(EventCode.IsolateZipDone,     "隔離資料壓縮完成", EventSeverity.Info),

            // ------------------------------------------------------------ 檔案處置（還原）
            new EventCodeInfo(EventCode.RestoreFile,        "還原檔案成功", EventSeverity.Info),
            new EventCodeInfo(EventCode.RestoreFolder,      "還原資料夾成功", EventSeverity.Info),
            new EventCodeInfo(EventCode.RestoreRename,      "還原檔案名稱（程式目前已註解，保留）", EventSeverity.Info),

            // ------------------------------------------------------------ 完整性驗證
            new EventCodeInfo(EventCode.IntegrityCycleStart,      "完整性驗證開始", EventSeverity.Info),
            new EventCodeInfo(EventCode.IntegrityCycleEnd,        "完整性驗證結束", EventSeverity.Info),
            new EventCodeInfo(EventCode.IntegrityOk,              "完整性驗證成功", EventSeverity.Info),
            new EventCodeInfo(EventCode.IntegrityFail,            "完整性驗證失敗（內容不同／多餘／遺失）", EventSeverity.Critical),
            new EventCodeInfo(EventCode.StructureChanged,         "完整性驗證失敗：資料夾結構異動", EventSeverity.Critical),
            new EventCodeInfo(EventCode.IntegrityNoRestoreByDesign, "驗證失敗後依設計不還原，處置由即時監控負責", EventSeverity.Info),
            new EventCodeInfo(EventCode.IntegrityIsolateZip,      "完整性驗證後隔離壓縮檔（依設計不會發生，保留舊碼 253 對應）", EventSeverity.Info),

            // ------------------------------------------------------------ 登入
            new EventCodeInfo(EventCode.LoginSuccess,     "登入成功", EventSeverity.Info),
            new EventCodeInfo(EventCode.LoginFailPassword,"登入失敗：帳號密碼錯誤", EventSeverity.Warning),
            new EventCodeInfo(EventCode.LoginFailOther,   "登入失敗：其他原因", EventSeverity.Warning),

            // ------------------------------------------------------------ 備份產生、設定異動與網站／資料庫檢查
            new EventCodeInfo(EventCode.HashGenerate,           "產生數位指紋", EventSeverity.Info),
            new EventCodeInfo(EventCode.ProtectPathAdded,       "新增防護資料夾", EventSeverity.Info),
            new EventCodeInfo(EventCode.ProtectPathRemoved,     "刪除防護資料夾／排除項目", EventSeverity.Info),
            new EventCodeInfo(EventCode.ExcludeFolderAdded,     "新增排除資料夾", EventSeverity.Info),
            new EventCodeInfo(EventCode.ExcludeFolderRemoved,   "刪除排除資料夾", EventSeverity.Info),
            new EventCodeInfo(EventCode.ExcludeFileAdded,       "新增排除檔案（程式目前已註解，保留）", EventSeverity.Info),
            new EventCodeInfo(EventCode.ExcludeFileRemoved,     "刪除排除檔案", EventSeverity.Info),
            new EventCodeInfo(EventCode.ModeChanged,            "切換「僅告警／告警並自動還原」模式", EventSeverity.Info),
            new EventCodeInfo(EventCode.AlertSettingChanged,    "異動告警設定", EventSeverity.Info),
            new EventCodeInfo(EventCode.BackupIsolationSettingChanged, "異動備份與隔離設定", EventSeverity.Info),
            new EventCodeInfo(EventCode.SyncSettingChanged,     "異動中央同步設定", EventSeverity.Info),
            new EventCodeInfo(EventCode.DbKeywordSettingChanged,"異動資料庫關鍵字檢查設定", EventSeverity.Info),
            new EventCodeInfo(EventCode.DbKeywordScanSuspect,     "資料庫關鍵字檢查：疑似遭自動化弱點掃描", EventSeverity.Warning),
            new EventCodeInfo(EventCode.WebAttackSuspect,         "網站攻擊跡象：疑似針對性攻擊", EventSeverity.Warning),
            new EventCodeInfo(EventCode.WebTimeDelayInjection,    "網站攻擊跡象：疑似時間延遲型注入", EventSeverity.Warning),
            new EventCodeInfo(EventCode.WebLogTampered,           "網站紀錄檔疑似被竄改", EventSeverity.Critical),
            new EventCodeInfo(EventCode.WebLogAnalysisLagging,    "網站紀錄分析落後超過 60 分鐘", EventSeverity.Warning),
            new EventCodeInfo(EventCode.WebLogAnalysisThrottled,  "網站紀錄分析自動降速／恢復", EventSeverity.Info),

            // ------------------------------------------------------------ 告警／通知信送信結果
            new EventCodeInfo(EventCode.MailNotSent,        "告警／通知信未送出（寄送失敗或未設定收件者）", EventSeverity.Warning),

            // ------------------------------------------------------------ 錯誤
            new EventCodeInfo(EventCode.RealtimeError,      "即時監控處置流程例外", EventSeverity.Critical),
            new EventCodeInfo(EventCode.IsolateFail,        "隔離失敗", EventSeverity.Critical),
            new EventCodeInfo(EventCode.RestoreFail,        "還原失敗", EventSeverity.Critical),
            new EventCodeInfo(EventCode.BackupMissing,      "找不到備份 zip／檔案／資料夾", EventSeverity.Critical),
            new EventCodeInfo(EventCode.UnzipFail,          "備份解壓縮失敗", EventSeverity.Critical),
            new EventCodeInfo(EventCode.DeleteFail,         "刪除失敗", EventSeverity.Warning),
            new EventCodeInfo(EventCode.TempCleanupFail,    "清除暫存資料夾失敗", EventSeverity.Warning),
            new EventCodeInfo(EventCode.IsolateZipFail,     "隔離清理／壓縮失敗", EventSeverity.Warning),
            new EventCodeInfo(EventCode.IsolateZipPartial,  "隔離壓縮不完整，原資料夾已保留", EventSeverity.Warning),
            new EventCodeInfo(EventCode.BackupTampered,     "備份 zip 雜湊不符（可能遭竄改），未還原", EventSeverity.Critical),
            new EventCodeInfo(EventCode.HashBackupFail,         "結構備份與雜湊結構產生失敗（GUI）", EventSeverity.Critical),
            new EventCodeInfo(EventCode.DbKeywordInitFail,      "資料庫關鍵字檢查分頁初始化失敗（GUI）", EventSeverity.Warning),

            // ------------------------------------------------------------ 除錯
            new EventCodeInfo(EventCode.DebugFolderEvent, "除錯：資料夾異動事件", EventSeverity.Info),
            new EventCodeInfo(EventCode.DebugFileEvent,   "除錯：檔案異動事件", EventSeverity.Info),
        };

        /// <summary>
        /// Keyed by CodeText so a lookup by string needs no parsing. It is declared after All
        /// because static initializers run in text order and All must already exist. ToDictionary
        /// throws on a repeated key, so a duplicate code in All makes the first use of the class
        /// fail.
        /// </summary>
        private static readonly Dictionary<string, EventCodeInfo> _byCode =
            All.ToDictionary(i => i.CodeText);

        // ---- 舊三碼 → 新代碼 對照表 -----
        //
        // 同一舊碼內依表格順序比對內容前綴，先中先贏；
        // ContentPrefix = null 的預設規則排在該舊碼最後。
        public static readonly IReadOnlyList<LegacyEventCodeMapping> LegacyMap = new List<LegacyEventCodeMapping>
        {
            // 000／999 服務啟動／停止
            new LegacyEventCodeMapping("000", null,                                EventCode.ServiceStart),
            new LegacyEventCodeMapping("999", null,                                EventCode.ServiceStop),

            // 001：偵測類依內容前綴區分，其餘視為授權驗證失敗
            new LegacyEventCodeMapping("001", "【偵測新建】", EventCode.DetectCreate),
            new LegacyEventCodeMapping("001", "【偵測修改】", EventCode.DetectModify),
            new LegacyEventCodeMapping("001", "【偵測刪除】", EventCode.DetectDelete),
            new LegacyEventCodeMapping("001", "【偵測改名】", EventCode.DetectRename),
            new LegacyEventCodeMapping("001", null,                                 EventCode.LicenseFail),

            // 002 其他類型異動
            new LegacyEventCodeMapping("002", null,                                 EventCode.DetectOther),

            // 004 處置週期開始／結束
            new LegacyEventCodeMapping("004", "【週期作業】", EventCode.DisposeStart),
            new LegacyEventCodeMapping("004", "【結束週期】", EventCode.DisposeEnd),

            // 005 完整性驗證開始／結束（需排在 005 預設之前）
            new LegacyEventCodeMapping("005", "【週期作業】完整性驗證開始", EventCode.IntegrityCycleStart),
            new LegacyEventCodeMapping("005", "【週期作業】完整性驗證結束", EventCode.IntegrityCycleEnd),
            new LegacyEventCodeMapping("005", null,                                  EventCode.IntegrityCycleStart),

            // 100 登入
            new LegacyEventCodeMapping("100", null,                                  EventCode.LoginSuccess),

            // 150 / 199 登入失敗
            new LegacyEventCodeMapping("150", null,                                  EventCode.LoginFailPassword),
            new LegacyEventCodeMapping("199", null,                                  EventCode.LoginFailOther),

            // 200：各檔案處置（需排在 200 預設之前）
            new LegacyEventCodeMapping("200", "【隔離檔案】", EventCode.IsolateFile),
            new LegacyEventCodeMapping("200", "【還原檔案成功】", EventCode.RestoreFile),
            new LegacyEventCodeMapping("200", "【還原資料夾成功】", EventCode.RestoreFolder),
            new LegacyEventCodeMapping("200", null,                                 EventCode.IsolateFile),

            // 201–204 單一語意
            new LegacyEventCodeMapping("201", null,                                 EventCode.IsolateFolder),
            new LegacyEventCodeMapping("202", null,                                 EventCode.IsolateFolderCleanup),
            new LegacyEventCodeMapping("203", null,                                 EventCode.IsolateZipDone),
            new LegacyEventCodeMapping("204", null,                                 EventCode.RestoreRename),

            // 205 模式設定 vs 僅告警略過還原
            new LegacyEventCodeMapping("205", "模式設定", EventCode.ModeChanged),
            new LegacyEventCodeMapping("205", null,                                 EventCode.AlertOnlySkipRestore),

            // 250 完整性驗證成功
            new LegacyEventCodeMapping("250", null,                                 EventCode.IntegrityOk),

            // 251 完整性驗證失敗
            new LegacyEventCodeMapping("251", null,                                 EventCode.IntegrityFail),

            // 252 驗證失敗後依設計不還原
            new LegacyEventCodeMapping("252", null,                                 EventCode.IntegrityNoRestoreByDesign),

            // 253 驗證後隔離壓縮（保留供歷史日誌顯示）
            new LegacyEventCodeMapping("253", null,                                 EventCode.IntegrityIsolateZip),

            // 255 資料夾結構異動
            new LegacyEventCodeMapping("255", null,                                 EventCode.StructureChanged),

            // 300 產生指紋
            new LegacyEventCodeMapping("300", null,                                  EventCode.HashGenerate),

            // 310 告警設定
            new LegacyEventCodeMapping("310", null,                                  EventCode.AlertSettingChanged),

            // 320–327 防護／排除路徑增刪與設定異動
            new LegacyEventCodeMapping("320", null,                                  EventCode.ProtectPathAdded),
            new LegacyEventCodeMapping("321", null,                                  EventCode.ProtectPathRemoved),
            new LegacyEventCodeMapping("322", null,                                  EventCode.ExcludeFolderAdded),
            new LegacyEventCodeMapping("323", null,                                  EventCode.ExcludeFileAdded),
            new LegacyEventCodeMapping("324", null,                                  EventCode.ExcludeFolderRemoved),
            new LegacyEventCodeMapping("325", null,                                  EventCode.ExcludeFileRemoved),
            new LegacyEventCodeMapping("326", null,                                  EventCode.BackupIsolationSettingChanged),
            new LegacyEventCodeMapping("327", null,                                  EventCode.SyncSettingChanged),

            // 328 初始化失敗 vs 設定變更
            new LegacyEventCodeMapping("328", "初始化資料庫關鍵字檢查分頁失敗", EventCode.DbKeywordInitFail),
            new LegacyEventCodeMapping("328", null,                                  EventCode.DbKeywordSettingChanged),

            // 900 單一語意
            new LegacyEventCodeMapping("900", null,                                  EventCode.RealtimeError),

            // 901 各種異常（需排在預設之前）
            new LegacyEventCodeMapping("901", "【隔離失敗】", EventCode.IsolateFail),
            new LegacyEventCodeMapping("901", "【還原失敗】找不到備份檔", EventCode.BackupMissing),
            new LegacyEventCodeMapping("901", "【解壓縮失敗】", EventCode.UnzipFail),
            new LegacyEventCodeMapping("901", null,                                 EventCode.RestoreFail),

            // 902 備份遺失（單一語意）
            new LegacyEventCodeMapping("902", null,                                  EventCode.BackupMissing),

            // 903 刪除 / 904 清除暫存資料夾
            new LegacyEventCodeMapping("903", null,                                  EventCode.DeleteFail),
            new LegacyEventCodeMapping("904", null,                                  EventCode.TempCleanupFail),

            // 905 隔離壓縮：不完整優先於一般失敗
            new LegacyEventCodeMapping("905", "【隔離壓縮不完整】", EventCode.IsolateZipPartial),
            new LegacyEventCodeMapping("905", null,                                  EventCode.IsolateZipFail),

            // 906 單一語意（告警／通知信送信結果）
            new LegacyEventCodeMapping("906", null,                                  EventCode.MailNotSent),

            // 997 debug
            new LegacyEventCodeMapping("997", null,                                  EventCode.DebugFolderEvent),

            // 998 debug + 單一例外：內容前綴優先
            new LegacyEventCodeMapping("998", "【結構備份與雜湊結構產生失敗】", EventCode.HashBackupFail),
            new LegacyEventCodeMapping("998", null,                                 EventCode.DebugFileEvent),
        };

        // ------------------------------------------------------------
        // 公開工具
        // ------------------------------------------------------------

        /// <summary>依代碼字串查回 EventCodeInfo；查不到回 null。</summary>
        public static EventCodeInfo Lookup(string code)
        {
            // Null, empty or whitespace-only input returns null before the dictionary is touched.
            if (string.IsNullOrWhiteSpace(code)) return null;
            // Trimming lets " 3012 " find the same entry as "3012"; a miss yields null rather than
            // an exception.
            return _byCode.TryGetValue(code.Trim(), out var info) ? info : null;
        }

        /// <summary>依 enum 查回 EventCodeInfo；所有 enum 值都有對應定義。</summary>
        public static EventCodeInfo Lookup(EventCode code) => _byCode[((int)code).ToString()];

        /// <summary>列出某類別底下所有代碼的 CodeText。</summary>
        public static List<string> CodesOf(EventCategory category)
            => All.Where(i => i.Category == category).Select(i => i.CodeText).ToList();

        /// <summary>是否為舊版三碼代碼。</summary>
        public static bool IsLegacy(string code)
            => code != null && code.Trim().Length == 3;

        /// <summary>
        /// 把一個舊版三碼代碼依訊息內容前綴轉成對應的 EventCode。
        /// 查無對應回 null。
        /// </summary>
        public static EventCode? MapLegacy(string oldCode, string content)
        {
            // Without a usable old code there is nothing to match, so the content is ignored and
            // null is returned.
            if (string.IsNullOrWhiteSpace(oldCode)) return null;
            var c = oldCode.Trim();
            // Rows are scanned in declaration order, so within one old code the first matching
            // prefix wins. For example, ("001", "【偵測修改】...") skips the create rule, matches the
            // modify rule and returns DetectModify.
            foreach (var m in LegacyMap)
            {
                // Rows for other old codes are skipped without looking at content, so only rows
                // sharing the trimmed code take part.
                if (m.OldCode != c) continue;
                // ContentPrefix == null 為該舊碼的預設規則（Validate 檢查其排在最後），到達即回傳
                if (m.ContentPrefix == null) return m.NewCode;
                // Null content can only reach a default rule because every prefix rule is skipped.
                // For example, ("001", null) falls through to LicenseFail.
                if (content != null && content.StartsWith(m.ContentPrefix, System.StringComparison.Ordinal))
                    return m.NewCode;
            }
            // Returned when the old code is absent from the table. It is also returned when the
            // code has no default rule and the content matches none of its prefixes, as with "004"
            // and content that starts with neither of its two prefixes.
            return null;
        }

        /// <summary>
        /// 對 (code, content) 做完整解析：先試新碼、查不到就走舊碼對照、再查不到回 null。
        /// </summary>
        public static EventCodeInfo Resolve(string code, string content = null)
        {
            // Current codes are tried first, so any string that Lookup finds never reaches the
            // legacy table.
            var direct = Lookup(code);
            if (direct != null) return direct;
            // MapLegacy yields an enum, which is then expanded through the enum overload of Lookup
            // to get the description and severity.
            var legacy = MapLegacy(code, content);
            return legacy != null ? Lookup(legacy.Value) : null;
        }

        /// <summary>
        /// 自我一致性檢查：
        ///   - All 內無 code 重複
        ///   - 每個 EventCode enum 值都在 All 中有對應
        ///   - LegacyMap 內 OldCode 分組後，各組的預設規則（ContentPrefix == null）須排在最後且至多一筆
        /// 回傳 issue 列表；無問題回 0 筆。
        /// </summary>
        public static List<string> Validate()
        {
            // Every problem is collected rather than stopping at the first one, so a single run
            // reports all of them.
            var issues = new List<string>();

            // Grouping by the decimal string rather than by the enum mirrors the key used by
            // _byCode.
            foreach (var group in All.GroupBy(i => i.CodeText).Where(g => g.Count() > 1))
                issues.Add("代碼重複：" + group.Key);

            // Walks every defined enum value and flags any that is absent from All. These are
            // exactly the values for which the enum overload of Lookup would throw
            // KeyNotFoundException.
            foreach (EventCode c in System.Enum.GetValues(typeof(EventCode)))
                if (All.All(i => i.Code != c))
                    issues.Add("enum 值未列入對照表：" + c);

            // GroupBy keeps the source order inside each group, so positions within a group match
            // the order in which MapLegacy scans the rows.
            foreach (var g in LegacyMap.GroupBy(m => m.OldCode))
            {
                var items = g.ToList();
                // FindIndex returns the first null rule. If that rule is not the last item, the
                // prefix rules after it can never be reached, because MapLegacy returns as soon as
                // it meets a default.
                var nullIdx = items.FindIndex(m => m.ContentPrefix == null);
                if (nullIdx >= 0 && nullIdx != items.Count - 1)
                    issues.Add("舊碼 " + g.Key + " 的預設規則（null 前綴）必須排在最後");
                // This count is separate from the position check. A group whose last item is null
                // but which has another null earlier triggers both messages.
                if (items.Count(m => m.ContentPrefix == null) > 1)
                    issues.Add("舊碼 " + g.Key + " 有多個預設規則");
            }

            // An empty list means all three checks passed.
            return issues;
        }
    }
}
