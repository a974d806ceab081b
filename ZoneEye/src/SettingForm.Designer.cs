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

        private FolderBrowserDialog folderBrowserDialog1;
        private TabPage tabPage8;
        private Label label19;
        private Button btnPwdReset;
        private GroupBox groupBox7;
        private PictureBox picShowPwd;
        private Button btnPwdEdit;
        private TextBox txbLoginPwd;
        private Label label24;
        private Label label20;
        private Label label23;
        private TextBox txbNewPwd;
        private Label label21;
        private TabPage tabPage6;
        private TextBox TestMailTxt;
        private Label label17;
        private Button btnMailTest;
        private Button btnMailSave;
        private TextBox SenderMailTxt;
        private Label label16;
        private TextBox SenderNameTxt;
        private Label label15;
        private TextBox PasswordTxt;
        private TextBox AccountTxt;
        private Label label14;
        private Label label12;
        private CheckBox SSLChk;
        private Label label8;
        private TextBox PortTxt;
        private TextBox SMTPTxt;
        private Label label6;
        private TabPage tabPage4;
        private Button btnDiskAlertDelete;
        private GroupBox groupBox2;
        private Button btnDiskAlertSave;
        private Label label1;
        private ComboBox DiskInfoCombo;
        private Label label2;
        private Label label5;
        private TextBox FireLine;
        private ListView DiskInfoLV;
        private TabPage tabPage7;
        private Label label32;
        private Label label31;
        private TextBox memoryThresholdTxt;
        private TextBox CPUThresholdTxt;
        private Label lblNetworkHigh;
        private TextBox networkHighThresholdTxt;
        private Label lblNetworkHighUnit;
        private Label label30;
        private Label label29;
        private Button btnHostInfoSave;
        private TextBox EventsCodeTxt;
        private Label label27;
        private GroupBox groupBox5;
        private Label label18;
        private ComboBox AdapterCombo;
        private TabPage tabPage3;
        private Button btnLogsApply;
        private Button btnPeriodApply;
        private Button btnZoneEyeApply;
        private ComboBox cboLogsStartMode;
        private ComboBox cboPeriodStartMode;
        private ComboBox cboZoneEyeStartMode;
        private Button btnLogsToggle;
        private Button btnPeriodToggle;
        private Button btnZoneEyeToggle;
        private Label lblLogsStatus;
        private Label lblPeriodStatus;
        private Label lblZoneEyeStatus;
        private Button ActiveServiceBtn;
        private Button CreateServiceBtn;
        private Button DelServiceBtn;
        private Label lbl_BelteNorStatus;
        private Button ServiceSetBtn01;
        private TabPage tabPage2;
        private Button btnBackupSave;
        private GroupBox groupBox3;
        private GroupBox grpZipPwd;
        private Label lblZipPwdStatus;
        private Button btnZipPwdChange;
        private Button btnZipPwdShow;
        private Button IsolationPathBtn;
        private Button BackPathBtn;
        private Label label11;
        private Label IsolationPathLbl;
        private Label label13;
        private TextBox IsolationPathTxt;
        private Label label7;
        private Label BackPathLbl;
        private Label label10;
        private TextBox BackPathTxt;
        private TabPage tabPage5;
        private Button btnIISLogDelete;
        private GroupBox groupBox4;
        private Button IISLogsPathSaveBtn;
        private Label label9;
        private Button IISLogsPathBtn;
        private TextBox IISLogsPathTxt;
        private ListView IISLogFolderLV;
        private TabPage tabPage1;
        private CheckBox chkOnlyAlert;
        private TabControl tabControl2;
        private TabPage tpExcludeFolders;
        private Label label25;
        private Button 防護資料夾_刪除排除資料夾;
        private Button 防護資料夾_新增排除資料夾;
        private ListView ExcludeFolderLV;
        private TabPage tpExcludeFiles;
        private Label label26;
        private Button btnDelExcludeFile;
        private Button btnAddExcludeFile;
        private ListView ExcludeFileLV;
        private TabPage tpGlobal;
        private Label label28;
        private Button btnDelGlobalExcludeFile;
        private Button btnAddGlobalExcludeFile;
        private TextBox TxtGlobalFileName;
        private ListView GlobalExcludeLV;
        private Label label4;
        private Button btnProtectFolderDelete;
        private GroupBox groupBox1;
        private Label label22;
        private Button 防護資料夾_新增;
        private Label label3;
        private Button ProtectionPathBtn;
        private TextBox ProtectionPathTxt;
        private ListView ProtectFolderLV;
        private TabControl tabControl1;
        private TabPage tpCentralSync;
        private Label lblSyncHint;
        private Button btnSyncSave;
        private CheckBox chkSyncEnabled;
        private GroupBox grpCentralSync;
        private Button btnSyncTest;
        private Label lblSyncIntervalUnit;
        private NumericUpDown numSyncInterval;
        private Label lblSyncInterval;
        private TextBox txtSyncApiKey;
        private Label lblSyncApiKey;
        private TextBox txtSyncApiUrl;
        private Label lblSyncApiUrl;
    }
}
