/*
 * Declares the storage contract behind web log scanning. It covers settings and site details, scan
 * windows, per-site source state, saved rounds, findings, integrity alerts with their notification
 * and confirmation marks, and rule parameter overrides.
 */
namespace EvnoRio.WebLog;

public interface IWebLogStore
{
    void EnsureTables();

    WebLogSetting GetSetting();
    void SaveSetting(WebLogSetting setting);
    void UpdateSiteInfo(string siteKey, string? siteName, string? directory);

    IReadOnlyList<WebLogScanWindow> GetScanWindows();
    IReadOnlyList<string> GetStateSiteKeys();

    WebLogSourceState LoadSourceState(string siteKey);
    void ClearSourceState(string siteKey);

    long SaveRound(WebLogRoundRecord record);
    int ResolveStaleFindings(DateTime before, DateTime now);
    int PurgeResolvedFindings(DateTime before);

    IReadOnlyList<WebAccessFinding> GetOpenFindings();
    IReadOnlyList<WebLogCheckRun> GetRuns(DateTime periodStart, DateTime periodEndExclusive);
    IReadOnlyList<WebAccessLogEntry> GetAccessLogs(DateTime periodStart, DateTime periodEndExclusive);
    IReadOnlyList<WebLogIntegrityAlert> GetIntegrityAlerts(bool unconfirmedOnly);
    /// <summary>
    /// Findings are marked notified by passing the finding objects, while integrity alerts are
    /// marked by passing their ids.
    /// </summary>
    void MarkFindingsNotified(IEnumerable<WebAccessFinding> findings, DateTime at);
    IReadOnlyList<WebLogIntegrityAlert> GetUnnotifiedIntegrityAlerts();
    void MarkIntegrityAlertsNotified(IEnumerable<long> ids, DateTime at);
    bool ConfirmIntegrityAlert(long id, string confirmedBy, DateTime at);

    long AddScanWindow(WebLogScanWindow window);
    int DeleteScanWindow(long id);

    /// <summary>
    /// Overrides are string-keyed doubles, and saving takes the whole dictionary at once.
    /// </summary>
    IReadOnlyDictionary<string, double> GetRuleParameterOverrides();
    void SaveRuleParameterOverrides(IReadOnlyDictionary<string, double> overrides);
}
