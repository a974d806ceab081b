/*
 * Entry point: shows the login dialog first and starts the main window's message loop only when
 * login returns OK.
 */
namespace ZoneEye;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // 先登入；取消（關閉登入視窗）即結束程式。
        using (var login = new LoginForm(IsExitWhileCancel: true))
        {
            if (login.ShowDialog() != DialogResult.OK) return;
        }

        Application.Run(new MainForm());
    }
}
