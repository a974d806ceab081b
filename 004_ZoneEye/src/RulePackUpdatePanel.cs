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
            RefreshStatus();
        };
        Controls.Add(lblStatus);
        Controls.Add(btnImport);
    }

    public void RefreshStatus()
    {
        RulePackStatus st;
        try
        {
            st = RulePackStore.LoadCatalog(ScanLicense.GetLicenseInfo(""), new MelnerioRulePackRepository()).Status;
        }
        catch (Exception ex)
        {
            lblStatus.Text = "規則更新：讀取狀態失敗（" + ex.Message + "）";
            lblStatus.ForeColor = Color.Firebrick;
            return;
        }
        lblStatus.ForeColor = st.State == RulePackState.Active ? Color.DarkGreen
            : st.State == RulePackState.None ? SystemColors.ControlText : Color.Firebrick;
        lblStatus.Text = st.State switch
        {
            RulePackState.None => "規則更新：未匯入（只使用內建規則；規則更新為訂閱方案功能）",
            RulePackState.Active => $"規則更新：{st.PackId}（發行 {(st.IssuedAt?.Length >= 10 ? st.IssuedAt.Substring(0, 10) : st.IssuedAt)}，{st.RuleCount} 條）使用中",
            RulePackState.NotSubscribed => $"規則更新：{st.PackId} 暫停使用（授權非訂閱，只使用內建規則）",
            _ => "規則更新：" + st.Message,
        };
    }
}
