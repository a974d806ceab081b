using System;
using System.Windows.Forms;
using EvnoRio;
namespace ZoneEye
{
    partial class SettingForm
    {
        private void btnZipPwdChange_Click(object sender, EventArgs e)
        {
            using (ZipPasswordDialog dlg = new ZipPasswordDialog())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    ZipPassword.SetPassword(dlg.NewPassword, "GUI");
                    MessageBox.Show(this,
                        "備份壓縮密碼已變更。\n\n" +
                        "即時監控服務會在 10 分鐘內於背景把現有的備份壓縮檔改用新密碼" +
                        "（進度可在 ActionLog／事件時間軸查看）；隔離壓縮檔維持原密碼，系統解壓時會自動嘗試歷史密碼。\n\n" +
                        "請妥善保管新密碼。",
                        "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "變更備份壓縮密碼失敗：" + ex.Message, "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                RefreshZipPwdStatus();
            }
        }

        private void btnZipPwdShow_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this,
                    "顯示目前的備份壓縮密碼會寫入稽核紀錄（記錄操作者與時間，不記錄密碼）。\n確定要顯示嗎？",
                    "確認", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try
            {
                string? pwd = ZipPassword.Reveal();
                if (pwd == null)
                {
                    MessageBox.Show(this, "目前沒有可顯示的密碼（尚未設定或為舊版設定）。第一次建立備份時會自動產生，或可按「變更密碼」自行設定。",
                        "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                ZipPassword.LogReveal("GUI");
                using (ZipPasswordRevealDialog dlg = new ZipPasswordRevealDialog(pwd))
                {
                    dlg.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "讀取備份壓縮密碼失敗：" + ex.Message, "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            RefreshZipPwdStatus();
        }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
