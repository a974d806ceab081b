/*
 * A tab page that launches the rule-pack import flow and then reloads the catalog status into its
 * label.
 */
using EvnoRio;
using EvnoRio.DbKeyword;
using EvnoRio.Repositories;

namespace ZoneEye;

/// <summary>
/// 「規則更新」分頁：顯示目前規則更新檔狀態，並啟動匯入流程。
/// </summary>
public sealed class RulePackUpdatePanel : UserControl
{
    private readonly Label lblStatus = new() { AutoSize = true, Location = new Point(16, 20) };

    public RulePackUpdatePanel()
    {
        Dock = DockStyle.Fill;
        var btnImport = new Button { Text = "匯入規則更新檔…", AutoSize = true, Location = new Point(16, 56) };
        btnImport.Click += (s, e) =>
        {
            RulePackImportFlow.Run(this);
            // Runs after the import flow returns, whether or not anything was imported.
            RefreshStatus();
        };
        Controls.Add(lblStatus);
        Controls.Add(btnImport);
    }

    public void RefreshStatus()
    {
        RulePackStatus st = null;
        try
        {
            // Any failure while loading the catalog leaves st null, and the label is still updated
            // with that null status.
            st = RulePackStore.LoadCatalog(ScanLicense.GetLicenseInfo(""), new MelnerioRulePackRepository()).Status;
        }
        catch (Exception)
        {
        }
        DbKeywordCheckForm.UpdateRulePackLabel(lblStatus, st);
    }
}
