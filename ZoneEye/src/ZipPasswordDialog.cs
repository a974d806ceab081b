/*
 * Modal form that collects a new archive password. The constructor lays out two masked text boxes,
 * a show-text toggle and OK/Cancel buttons; BtnOk_Click checks that both entries match and pass
 * ZipPassword.Validate before it stores NewPassword and closes with OK.
 */
using EvnoRio;

namespace ZoneEye;

/// <summary>
/// 變更備份／隔離壓縮密碼：輸入兩次新密碼（含顯示切換與格式驗證）。
/// 按確定時不符規則的密碼會被拒絕；成功後由呼叫端取用 NewPassword。
/// </summary>
public class ZipPasswordDialog : Form
{
    /// <summary>
    /// Stays empty unless the dialog closed through a successful OK, so callers should read it only
    /// when ShowDialog returns DialogResult.OK.
    /// </summary>
    public string NewPassword { get; private set; } = "";

    private readonly TextBox txtNew = new TextBox();
    private readonly TextBox txtConfirm = new TextBox();
    private readonly CheckBox chkShow = new CheckBox();

    public ZipPasswordDialog()
    {
        Text = "變更備份壓縮密碼";
        Font = new Font("微軟正黑體", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 270);

        var lblInfo = new Label
        {
            Location = new Point(16, 12),
            Size = new Size(490, 80),
            Text = "新密碼只用於之後建立的備份與隔離壓縮檔。變更後，即時監控服務會在背景把現有的備份壓縮檔改用新密碼；" +
                   "隔離壓縮檔是證據，維持原密碼（系統解壓時會自動嘗試歷史密碼）。\n" +
                   $"規則：{8}～{64} 個英文字母、數字或一般符號，不可含空白與中文。"
        };

        var lbl1 = new Label { Location = new Point(16, 104), Size = new Size(110, 23), Text = "新密碼：" };
        txtNew.Location = new Point(130, 101);
        txtNew.Size = new Size(370, 25);
        txtNew.UseSystemPasswordChar = true;

        var lbl2 = new Label { Location = new Point(16, 140), Size = new Size(110, 23), Text = "再輸入一次：" };
        txtConfirm.Location = new Point(130, 137);
        txtConfirm.Size = new Size(370, 25);
        txtConfirm.UseSystemPasswordChar = true;

        chkShow.Location = new Point(130, 170);
        chkShow.Size = new Size(200, 24);
        chkShow.Text = "顯示輸入內容";
        chkShow.CheckedChanged += (s, e) =>
        {
            // One toggle drives both boxes, so the two entries are always masked or shown
            // together.
            txtNew.UseSystemPasswordChar = txtConfirm.UseSystemPasswordChar = !chkShow.Checked;
        };

        var btnOk = new Button { Text = "確定", Location = new Point(320, 220), Size = new Size(85, 32) };
        // Cancel carries DialogResult.Cancel, so clicking it or pressing Esc closes the form
        // without any validation.
        var btnCancel = new Button { Text = "取消", Location = new Point(415, 220), Size = new Size(85, 32), DialogResult = DialogResult.Cancel };
        btnOk.Click += BtnOk_Click;
        // Enter runs BtnOk_Click and its checks rather than closing at once, because btnOk has no
        // DialogResult of its own.
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        Controls.AddRange(new Control[] { lblInfo, lbl1, txtNew, lbl2, txtConfirm, chkShow, btnOk, btnCancel });
    }

    private void BtnOk_Click(object sender, EventArgs e)
    {
        // Compared before validation, so a mismatch is reported even when both entries would also
        // be invalid.
        if (txtNew.Text != txtConfirm.Text)
        {
            MessageBox.Show(this, "兩次輸入的密碼不一致", "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Validate returns null for an acceptable password, otherwise a message that is shown as
        // it is.
        string problem = ZipPassword.Validate(txtNew.Text);
        if (problem != null)
        {
            MessageBox.Show(this, problem, "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        NewPassword = txtNew.Text;
        DialogResult = DialogResult.OK;
        Close();
    }
}
