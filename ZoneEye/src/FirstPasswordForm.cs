/*
 * Modal dialog, built in code without a designer file, that makes the user replace the
 * factory-default login password before entering the system. The caller passes the repository and
 * the stored value the login matched. The OK handler first checks that the two entries agree and
 * meet the shared length and character rules. It then rejects a password whose SHA-256 equals that
 * stored value or a factory default, saves the new password through the repository and confirms
 * the save by logging in again with it. The dialog ends with DialogResult.OK only after that
 * re-login succeeds; each rejection leaves it open for another try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EvnoRio;
using ZoneEye.Module.Repositories;

namespace ZoneEye
{
    /// <summary>
    /// 首次登入時強制設定登入密碼頁面。
    /// </summary>
    public class FirstPasswordForm : Form
    {
        /// <summary>
        /// Used by the notice text, the rule-violation message and the IsPasswordValid call, so
        /// changing a bound updates all three together.
        /// </summary>
        private const int MinLength = 12;
        private const int MaxLength = 64;

        private readonly SettingRepository _settingRepo;
        /// <summary>
        /// Compared case-insensitively against the new hash, then handed unchanged to
        /// ChangePwdFirstLogin.
        /// </summary>
        private readonly string _currentPwdHash;
        private readonly TextBox txtNew = new();
        private readonly TextBox txtConfirm = new();
        private readonly CheckBox chkShow = new();

        public FirstPasswordForm(SettingRepository settingRepo, string currentPwdHash)
        {
            _settingRepo = settingRepo;
            _currentPwdHash = currentPwdHash;

            Text = "設定登入密碼";
            Font = new Font("微軟正黑體", 10);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 290);

            var lblNotice = new Label
            {
                Location = new Point(16, 12),
                Size = new Size(490, 100),
                Text =
                    "目前使用的是出廠預設密碼。為了安全，請先設定新的登入密碼，才能進入系統。\n" +
                    $"規則：{MinLength}～{MaxLength} 碼，須同時包含英文大寫、英文小寫、數字及符號，不可含空白與中文；不可與出廠密碼相同。\n" +
                    "請妥善保管新密碼。"
            };

            var lblNew = new Label { Location = new Point(16, 124), Size = new Size(110, 23), Text = "新密碼：" };
            txtNew.Location = new Point(130, 121);
            txtNew.Size = new Size(370, 25);
            txtNew.UseSystemPasswordChar = true;

            var lblConfirm = new Label { Location = new Point(16, 160), Size = new Size(110, 23), Text = "再輸入一次：" };
            txtConfirm.Location = new Point(130, 157);
            txtConfirm.Size = new Size(370, 25);
            txtConfirm.UseSystemPasswordChar = true;

            chkShow.Location = new Point(130, 190);
            chkShow.Size = new Size(200, 24);
            chkShow.Text = "顯示輸入內容";
            // Chained assignment: checking the box unmasks both text boxes at once, and unchecking
            // masks both again.
            chkShow.CheckedChanged += (s, e) => txtNew.UseSystemPasswordChar = txtConfirm.UseSystemPasswordChar = !chkShow.Checked;

            var btnOk = new Button { Text = "確定", Location = new Point(320, 240), Size = new Size(85, 32) };
            // Its DialogResult closes the modal dialog with Cancel, which LoginForm treats as an
            // unfinished change and keeps the user on the login screen.
            var btnCancel = new Button { Text = "取消", Location = new Point(415, 240), Size = new Size(85, 32), DialogResult = DialogResult.Cancel };
            btnOk.Click += BtnOk_Click;
            // Enter runs BtnOk_Click and Esc runs the cancel button.
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            Controls.AddRange(new Control[] { lblNotice, lblNew, txtNew, lblConfirm, txtConfirm, chkShow, btnOk, btnCancel });
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            string newPwd = txtNew.Text;
            // String inequality is ordinal, so entries differing only in letter case, such as
            // "Abc" and "abc", count as a mismatch.
            if (newPwd != txtConfirm.Text)
            {
                MessageBox.Show(this, "兩次輸入的密碼不一致。", "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!Utility.IsPasswordValid(newPwd, MinLength, MaxLength))
            {
                MessageBox.Show(this, $"新密碼不符合密碼設定規則：{MinLength}～{MaxLength} 碼，須同時包含英文大寫、英文小寫、數字及符號，不可含空白與中文。", "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Hashed once and used for both duplicate checks; the plain password, not this
                // hash, goes to ChangePwdFirstLogin and to the re-login test.
                string newHash = Utility.HashDataWithSHA256(newPwd);

                // 新密碼不可與目前密碼或出廠密碼相同。
                if (string.Equals(newHash, _currentPwdHash, StringComparison.OrdinalIgnoreCase)
                    || _settingRepo.IsFactoryDefaultPassword(newHash))
                {
                    MessageBox.Show(this, "新密碼不可與出廠密碼相同。", "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // An exception here or in the checks above falls to the catch, which logs it and
                // leaves the dialog open.
                _settingRepo.ChangePwdFirstLogin(newPwd, _currentPwdHash);

                // 儲存後驗證：以新密碼登入成功才結束。
                if (!ZoneEye.Module.Utility.IsLoginSuccess(newPwd, out _))
                {
                    MessageBox.Show(this, "密碼未能儲存，請再試一次；若持續發生，請與軟體廠商聯繫。", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                MessageBox.Show(this, "登入密碼設定完成，之後請使用新密碼登入。", "訊息", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Setting DialogResult before Close makes ShowDialog in LoginForm return OK, so
                // that login continues.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the password is not written.
                Utility.WriteLogToTextFile("Login", "W-64 首次登入設定密碼失敗：" + ex.Message);
                MessageBox.Show(this, "設定密碼失敗：發生意外錯誤，請與軟體廠商聯繫。", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
