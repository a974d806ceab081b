/*
 * Read-only dialog that shows one password passed in by the caller and copies it to the clipboard
 * on request. BtnCopy_Click sets the clipboard, reports the length on lblCopied and hands the same
 * string to ScheduleClipboardClear, whose one-shot timer later clears the clipboard only if it
 * still holds that string.
 */
using EvnoRio;

namespace ZoneEye;

/// <summary>
/// 「查看備份密碼」：以唯讀欄位顯示密碼、可複製；複製後 60 秒自動清剪貼簿
/// （改過剪貼簿就不碰）。Shown 時游標移到結尾並聚焦複製按鈕，Esc／關閉直接收掉。
/// </summary>
public class ZipPasswordRevealDialog : Form
{
    /// <summary>
    /// Used both for the timer interval, 60 × 1000 = 60000 ms, and in the message shown after
    /// copying.
    /// </summary>
    private const int ClipboardClearSeconds = 60;
    private readonly string _password;
    private readonly TextBox txtPwd = new TextBox();
    private readonly Label lblCopied = new Label();

    public ZipPasswordRevealDialog(string password)
    {
        _password = password;
        Text = "備份壓縮密碼";
        Font = new Font("微軟正黑體", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 210);

        var lbl = new Label { Location = new Point(16, 14), Size = new Size(490, 23), Text = "目前的備份壓縮密碼：" };

        txtPwd.Location = new Point(16, 42);
        txtPwd.Size = new Size(390, 29);
        txtPwd.Font = new Font("Consolas", 12F);
        txtPwd.ReadOnly = true;
        txtPwd.BackColor = SystemColors.Window;
        txtPwd.Text = password;

        var btnCopy = new Button { Text = "複製密碼", Location = new Point(414, 41), Size = new Size(92, 31) };
        btnCopy.Click += BtnCopy_Click;

        lblCopied.Location = new Point(16, 78);
        lblCopied.Size = new Size(490, 23);
        lblCopied.ForeColor = Color.SeaGreen;

        var lblInfo = new Label
        {
            Location = new Point(16, 106),
            Size = new Size(490, 48),
            Text = "人工開啟備份壓縮檔時，在解壓縮程式要求輸入密碼時貼上。建議使用 7-Zip 或 WinRAR。"
        };

        var btnClose = new Button { Text = "關閉", Location = new Point(421, 166), Size = new Size(85, 32), DialogResult = DialogResult.OK };
        AcceptButton = btnClose;
        CancelButton = btnClose;

        Controls.AddRange(new Control[] { lbl, txtPwd, btnCopy, lblCopied, lblInfo, btnClose });

        Shown += (s, e) =>
        {
            txtPwd.SelectionStart = txtPwd.TextLength;
            txtPwd.SelectionLength = 0;
            btnCopy.Focus();
        };
    }

    private void BtnCopy_Click(object sender, EventArgs e)
    {
        try
        {
            // Clipboard calls can throw while another program holds the clipboard; the catch turns
            // that into a red message so the user can retry.
            Clipboard.SetText(_password);
            lblCopied.Text = $"已複製密碼（{_password.Length} 個字元），{ClipboardClearSeconds} 秒後會自動從剪貼簿清除。";
            // Each click starts its own timer, so after two copies the first timer to expire
            // clears the clipboard if it still holds the password.
            ScheduleClipboardClear(_password, ClipboardClearSeconds);
        }
        catch (Exception ex)
        {
            lblCopied.ForeColor = Color.Firebrick;
            lblCopied.Text = "複製失敗（剪貼簿可能被其他程式佔用），請再試一次：" + ex.Message;
        }
    }

    /// <summary>到期後只在剪貼簿仍是這串密碼時才清空（你改過就不碰）。</summary>
    private static void ScheduleClipboardClear(string secret, int seconds)
    {
        // A WinForms timer ticks on the UI thread, which the clipboard calls need, and it is not
        // owned by this form, so it still fires after the dialog is closed.
        var timer = new System.Windows.Forms.Timer { Interval = seconds * 1000 };
        timer.Tick += (s, e) =>
        {
            // Stopping and disposing on the first tick makes the timer fire exactly once.
            timer.Stop();
            timer.Dispose();
            try
            {
                if (Clipboard.ContainsText() && Clipboard.GetText() == secret)
                    Clipboard.Clear();
            }
            catch
            {
                // 剪貼簿暫時被佔用就算了
            }
        };
        timer.Start();
    }
}
