/*
 * Runs the rule-pack import as a chain of dialogs: pick a file, inspect it against the current
 * license and repository, confirm a summary, then install. A cancelled or failing step shows a
 * message and returns false. Only a completed install returns true.
 */
using EvnoRio;
using EvnoRio.DbKeyword;
using EvnoRio.Repositories;

namespace ZoneEye;

/// <summary>
/// 「匯入規則更新檔」流程：挑 .ydsr 檔 → 檢查 → 確認摘要 → 安裝。
/// </summary>
internal static class RulePackImportFlow
{
    /// <summary>
    /// 執行一次匯入流程；回傳 true 表示規則已更新（於下個檢查週期生效）。
    /// </summary>
    public static bool Run(IWin32Window owner)
    {
        using OpenFileDialog picker = new OpenFileDialog
        {
            Title = "選擇 MELNERIO 規則更新檔",
            Filter = "MELNERIO 規則更新檔 (*.ydsr)|*.ydsr|所有檔案 (*.*)|*.*",
        };
        // Cancelling the picker ends the flow before any license or repository work.
        if (picker.ShowDialog(owner) != DialogResult.OK)
        {
            return false;
        }

        LicenseInfo license = ScanLicense.GetLicenseInfo(string.Empty);
        // The same license and repository are passed to both Inspect and Install, so the confirmed
        // inspection is installed against what it was checked with.
        MelnerioRulePackRepository repository = new MelnerioRulePackRepository();

        RulePackInspection inspection;
        try
        {
            inspection = RulePackStore.Inspect(picker.FileName, license, repository);
        }
        catch (RulePackImportException ex)
        {
            // RulePackImportException messages are shown as they are, as warnings. Any other
            // exception gets a prefix and is shown as an error.
            MessageBox.Show(owner, ex.Message, "無法匯入規則更新檔", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "匯入失敗：" + ex.Message, "無法匯入規則更新檔", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        // Any answer other than Yes ends the flow with nothing installed.
        if (MessageBox.Show(owner, Summary(inspection), "匯入規則更新檔", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
            != DialogResult.Yes)
        {
            return false;
        }

        try
        {
            RulePackStore.Install(inspection, license, repository);
            MessageBox.Show(
                owner,
                $"已匯入 {inspection.Pack.Header.PackId}，將於下一個檢查週期生效。",
                "提示訊息",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            // True tells the caller the rules were updated. The message says they take effect from
            // the next check cycle.
            return true;
        }
        catch (RulePackImportException ex)
        {
            MessageBox.Show(owner, ex.Message, "無法匯入規則更新檔", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "匯入失敗：" + ex.Message, "無法匯入規則更新檔", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Reached only after an install failure.
        return false;
    }

    /// <summary>
    /// Builds the confirmation text from the inspection's header and counts.
    /// </summary>
    internal static string Summary(RulePackInspection insp)
    {
        var header = insp.Pack.Header;
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append($"規則包：{header.PackId}\n");
        sb.Append($"發行：{header.IssuedAt:yyyy-MM-dd}（{header.Issuer}）\n");
        // A null installed version is shown as not installed.
        sb.Append($"目前版本：{insp.InstalledVersion ?? "未安裝"}\n\n");
        // With a web-record count of zero, one line of add, update and retire counts is shown.
        // Otherwise the database counts and the web-record counts go on separate lines.
        if (insp.WebCount == 0)
        {
            sb.Append($"新增 {insp.AddCount} 條、修改 {insp.UpdateCount} 條、下架 {insp.RetireCount} 條");
        }
        else
        {
            sb.Append($"資料庫內容檢查：新增 {insp.AddCount} 條、修改 {insp.UpdateCount} 條、下架 {insp.RetireCount} 條\n");
            sb.Append($"網站紀錄分析：新增 {insp.WebAddCount} 條、修改 {insp.WebUpdateCount} 條、下架 {insp.WebRetireCount} 條");
        }
        // Rules for other products are mentioned as skipped only when there are any.
        if (insp.OtherDomainCount > 0)
        {
            sb.Append($"（另有 {insp.OtherDomainCount} 條供其他產品使用，略過）");
        }

        // A blank or whitespace-only note is left out.
        if (!string.IsNullOrWhiteSpace(header.Note))
        {
            sb.Append("\n\n說明：").Append(header.Note);
        }
        sb.Append("\n\n確定要匯入嗎？匯入後於下一個檢查週期生效（版本只能往上，匯入後無法退回）。");
        return sb.ToString();
    }
}
