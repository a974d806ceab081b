/*
 * Drives the real main window. Load leaves the dashboard as the only MDI child. The test forces
 * one tick of the dashboard's System.Threading.Timer and waits until the disk size appears. It
 * then clicks four menu buttons and checks the child windows. It also opens the modal registration
 * dialog, which an Application.Idle handler closes.
 */
using System.Reflection;
using System.Windows.Forms;
using ZoneEye;

public class MainFormTests
{
    [Fact]
    public void MainWindow_OpensEachScreenOfItsMenu()
    {
        TestDb.Create();
        using var main = new MainForm();
        main.Show(); // Load opens the dashboard
        var monitor = Assert.IsType<YMonitor>(Assert.Single(main.MdiChildren));

        // The info timer's tick shows the system drive's real size.
        var total = monitor.Controls.Find("labelTotalSpace", true).Single();
        // The label is cleared so the wait loop below can see when the tick writes to it.
        total.Text = "";
        ((System.Threading.Timer)typeof(YMonitor).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monitor)).Change(0, Timeout.Infinite);
        // DoEvents runs queued UI work while the loop waits, for up to 10 seconds.
        for (var until = DateTime.Now.AddSeconds(10); total.Text == "" && DateTime.Now < until;) Application.DoEvents();
        // Integer division truncates. For example, 500,107,862,016 bytes become 476,940 MB.
        Assert.Equal($"總空間: {new DriveInfo("/").TotalSize / 1024 / 1024} MB", total.Text);

        var menu = main.Controls.OfType<ToolStrip>().Single().Items.OfType<ToolStripButton>();
        foreach (var text in new[] { "基本設定", "資料庫關鍵字檢查結果", "紀錄檔監控", "防護監控資訊" })
            menu.Single(i => i.Text.StartsWith(text)).PerformClick();

        var open = main.MdiChildren;
        // The four windows are the dashboard and three other screens.
        Assert.Equal(4, open.Length); // the dashboard is brought back, not opened twice
        Assert.Single(open.OfType<SettingForm>());
        Assert.Single(open, f => f.Controls.OfType<DbKeywordResultPanel>().Any());
        Assert.Single(open, f => f.Controls.OfType<WebLogResultPanel>().Any());

        // The registration dialog is modal: close it as soon as it shows.
        bool registrationShown = false;
        // Idle fires inside the modal dialog's message loop. ToList copies OpenForms before Close
        // changes it.
        EventHandler close = (_, _) => { foreach (var f in Application.OpenForms.OfType<RegForm>().ToList()) { registrationShown = true; f.Close(); } };
        Application.Idle += close;
        // The finally block unhooks the handler even if the click throws.
        try { menu.Single(i => i.Text == "產品授權註冊").PerformClick(); }
        finally { Application.Idle -= close; }
        Assert.True(registrationShown);
        main.Close();
    }
}
