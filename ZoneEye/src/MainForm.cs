/*
 * Builds the MDI main window with a vertical menu docked on the left. Each menu button opens a
 * child window under a fixed name through ShowChild, which reuses an open child of that name
 * instead of creating another. ShowPanel wraps result panels, which are UserControls, in a
 * borderless child form that updates the title bar when activated. The log-monitor button's
 * caption shows the unconfirmed count.
 */
using ZoneEye.Module;
using ZoneEye.Properties;

namespace ZoneEye;

/// <summary>
/// 主畫面（MDI 容器）：左側選單開啟各畫面，啟動時顯示防護監控資訊。
/// </summary>
public class MainForm : Form
{
    private const string ProductTitle = "ZoneEye";
    private readonly ToolStripButton btnWebLog;

    /// <summary>備份資料夾：基本設定中的路徑，未設定時為預設的 BackupFolder。</summary>
    public static string BackupPath
    {
        get
        {
            string path = new BasicInfo2().BackupPath;
            return string.IsNullOrWhiteSpace(path) ? EvnoRio.PathHelper.GetBackupPath() : path;
        }
    }

    public MainForm()
    {
        Name = "MainForm";
        Text = ProductTitle;
        IsMdiContainer = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1024, 768);
        Font = new Font("微軟正黑體", 10F);

        var menu = new ToolStrip
        {
            Dock = DockStyle.Left,
            LayoutStyle = ToolStripLayoutStyle.VerticalStackWithOverflow,
            GripStyle = ToolStripGripStyle.Hidden,
            ImageScalingSize = new Size(30, 30),
            BackColor = Color.FromArgb(250, 250, 250),
        };
        // Kept in a field so that ShowWebLogCount can rewrite its caption. The panel calls that
        // method through UnconfirmedChanged.
        btnWebLog = MenuButton("紀錄檔監控", null, (_, _) => ShowPanel("WebLogResultPanel", "紀錄檔監控", () =>
            new WebLogResultPanel { UnconfirmedChanged = ShowWebLogCount }));
        menu.Items.AddRange(new ToolStripItem[]
        {
            new ToolStripLabel(Resources.ZoneEyeLogo) { ImageScaling = ToolStripItemImageScaling.None, Padding = new Padding(0, 10, 0, 10) },
            MenuButton("防護監控資訊", Resources.protection, (_, _) => ShowChild("YMonitor", () => new YMonitor())),
            MenuButton("基本設定", Resources.protection1, (_, _) => ShowChild("SettingForm", () => new SettingForm())),
            MenuButton("資料庫關鍵字檢查結果", null, (_, _) => ShowPanel("DbKeywordResultPanel", "資料庫關鍵字檢查結果", () => new DbKeywordResultPanel())),
            btnWebLog,
            MenuButton("產品授權註冊", Resources.privacy_policy, (_, _) => { using var reg = new RegForm(); reg.ShowDialog(this); }),
        });
        Controls.Add(menu);

        Load += MainForm_Load;
    }

    public void UpdateTitleBar(string title)
    {
        Text = $"{ProductTitle} - {title}";
    }

    private void MainForm_Load(object sender, EventArgs e)
    {
        // 補註冊服務（sc.exe 可能較久，放到背景）；失敗只記錄，啟動照常。
        Task.Run(() => ServiceRegistrar.EnsureRegistered("主程式啟動"));

        // The count is set at load, so the caption is correct even if the log panel is never
        // opened.
        ShowWebLogCount(WebLogResultPanel.CountUnconfirmed());
        ShowChild("YMonitor", () => new YMonitor());
    }

    private static ToolStripButton MenuButton(string text, Image image, EventHandler onClick) =>
        new(text, image, onClick) { TextImageRelation = TextImageRelation.ImageAboveText, AutoSize = false, Size = new Size(180, 64) };

    private void ShowWebLogCount(int unconfirmed)
    {
        btnWebLog.Text = unconfirmed > 0 ? $"紀錄檔監控（{unconfirmed}）" : "紀錄檔監控";
    }

    /// <summary>每種畫面只開一個，已開啟則切到前景。</summary>
    private void ShowChild(string name, Func<Form> create)
    {
        // Lookup is by Form.Name, which ShowChild sets itself, so the name passed in identifies
        // the screen.
        Form child = MdiChildren.FirstOrDefault(f => f.Name == name);
        if (child == null)
        {
            child = create();
            child.Name = name;
            child.MdiParent = this;
            child.WindowState = FormWindowState.Maximized;
            child.Show();
        }
        // Activate runs for both new and reused children, which brings a reused child to the
        // front.
        child.Activate();
    }

    /// <summary>結果面板（UserControl）放在無框的 MDI 子視窗中。</summary>
    private void ShowPanel(string name, string title, Func<Control> create)
    {
        // create runs only when no child with this name exists, so each panel is built once and
        // kept while its form stays open.
        ShowChild(name, () =>
        {
            var form = new Form { Text = title, FormBorderStyle = FormBorderStyle.None, ControlBox = false };
            form.Controls.Add(create());
            form.Activated += (_, _) => UpdateTitleBar(title);
            return form;
        });
    }
}
