/*
 * Builds the borderless settings form: nine tabs of controls, with their event handlers wired.
 */
using System;
using System.Drawing;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Management;
using System.Security.Cryptography;

namespace ZoneEye
{
    public partial class SettingForm : Form
    {
        /// <summary>
        /// Suspends layout until all controls are added, then resumes it once.
        /// </summary>
        private void InitializeComponent()
        {
            folderBrowserDialog1 = new FolderBrowserDialog();
            tabPage8 = new TabPage();
            label19 = new Label();
            btnPwdReset = new Button();
            groupBox7 = new GroupBox();
            picShowPwd = new PictureBox();
            btnPwdEdit = new Button();
            txbLoginPwd = new TextBox();
            label24 = new Label();
            label20 = new Label();
            label23 = new Label();
            txbNewPwd = new TextBox();
            label21 = new Label();
            tabPage6 = new TabPage();
            TestMailTxt = new TextBox();
            label17 = new Label();
            btnMailTest = new Button();
            btnMailSave = new Button();
            SenderMailTxt = new TextBox();
            label16 = new Label();
            SenderNameTxt = new TextBox();
            label15 = new Label();
            PasswordTxt = new TextBox();
            AccountTxt = new TextBox();
            label14 = new Label();
            label12 = new Label();
            SSLChk = new CheckBox();
            label8 = new Label();
            PortTxt = new TextBox();
            SMTPTxt = new TextBox();
            label6 = new Label();
            tabPage4 = new TabPage();
            btnDiskAlertDelete = new Button();
            groupBox2 = new GroupBox();
            btnDiskAlertSave = new Button();
            label1 = new Label();
            DiskInfoCombo = new ComboBox();
            label2 = new Label();
            label5 = new Label();
            FireLine = new TextBox();
            DiskInfoLV = new ListView();
            tabPage7 = new TabPage();
            label32 = new Label();
            label31 = new Label();
            memoryThresholdTxt = new TextBox();
            CPUThresholdTxt = new TextBox();
            lblNetworkHigh = new Label();
            networkHighThresholdTxt = new TextBox();
            lblNetworkHighUnit = new Label();
            label30 = new Label();
            label29 = new Label();
            btnHostInfoSave = new Button();
            EventsCodeTxt = new TextBox();
            label27 = new Label();
            groupBox5 = new GroupBox();
            label18 = new Label();
            AdapterCombo = new ComboBox();
            tabPage3 = new TabPage();
            btnLogsApply = new Button();
            btnPeriodApply = new Button();
            btnZoneEyeApply = new Button();
            cboLogsStartMode = new ComboBox();
            cboPeriodStartMode = new ComboBox();
            cboZoneEyeStartMode = new ComboBox();
            btnLogsToggle = new Button();
            btnPeriodToggle = new Button();
            btnZoneEyeToggle = new Button();
            lblLogsStatus = new Label();
            lblPeriodStatus = new Label();
            lblZoneEyeStatus = new Label();
            ActiveServiceBtn = new Button();
            CreateServiceBtn = new Button();
            DelServiceBtn = new Button();
            lbl_BelteNorStatus = new Label();
            ServiceSetBtn01 = new Button();
            tabPage2 = new TabPage();
            btnBackupSave = new Button();
            groupBox3 = new GroupBox();
            grpZipPwd = new GroupBox();
            lblZipPwdStatus = new Label();
            btnZipPwdChange = new Button();
            btnZipPwdShow = new Button();
            IsolationPathBtn = new Button();
            BackPathBtn = new Button();
            label11 = new Label();
            IsolationPathLbl = new Label();
            label13 = new Label();
            IsolationPathTxt = new TextBox();
            label7 = new Label();
            BackPathLbl = new Label();
            label10 = new Label();
            BackPathTxt = new TextBox();
            tabPage5 = new TabPage();
            btnIISLogDelete = new Button();
            groupBox4 = new GroupBox();
            IISLogsPathSaveBtn = new Button();
            label9 = new Label();
            IISLogsPathBtn = new Button();
            IISLogsPathTxt = new TextBox();
            IISLogFolderLV = new ListView();
            tabPage1 = new TabPage();
            chkOnlyAlert = new CheckBox();
            tabControl2 = new TabControl();
            tpExcludeFolders = new TabPage();
            label25 = new Label();
            防護資料夾_刪除排除資料夾 = new Button();
            防護資料夾_新增排除資料夾 = new Button();
            ExcludeFolderLV = new ListView();
            tpExcludeFiles = new TabPage();
            label26 = new Label();
            btnDelExcludeFile = new Button();
            btnAddExcludeFile = new Button();
            ExcludeFileLV = new ListView();
            tpGlobal = new TabPage();
            label28 = new Label();
            btnDelGlobalExcludeFile = new Button();
            btnAddGlobalExcludeFile = new Button();
            TxtGlobalFileName = new TextBox();
            GlobalExcludeLV = new ListView();
            label4 = new Label();
            btnProtectFolderDelete = new Button();
            groupBox1 = new GroupBox();
            label22 = new Label();
            防護資料夾_新增 = new Button();
            label3 = new Label();
            ProtectionPathBtn = new Button();
            ProtectionPathTxt = new TextBox();
            ProtectFolderLV = new ListView();
            tabControl1 = new TabControl();
            tpCentralSync = new TabPage();
            lblSyncHint = new Label();
            btnSyncSave = new Button();
            chkSyncEnabled = new CheckBox();
            grpCentralSync = new GroupBox();
            btnSyncTest = new Button();
            lblSyncIntervalUnit = new Label();
            numSyncInterval = new NumericUpDown();
            lblSyncInterval = new Label();
            txtSyncApiKey = new TextBox();
            lblSyncApiKey = new Label();
            txtSyncApiUrl = new TextBox();
            lblSyncApiUrl = new Label();
            tabPage8.SuspendLayout();
            groupBox7.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picShowPwd).BeginInit();
            tabPage6.SuspendLayout();
            tabPage4.SuspendLayout();
            groupBox2.SuspendLayout();
            tabPage7.SuspendLayout();
            groupBox5.SuspendLayout();
            tabPage3.SuspendLayout();
            tabPage2.SuspendLayout();
            groupBox3.SuspendLayout();
            tabPage5.SuspendLayout();
            groupBox4.SuspendLayout();
            tabPage1.SuspendLayout();
            tabControl2.SuspendLayout();
            tpExcludeFolders.SuspendLayout();
            tpExcludeFiles.SuspendLayout();
            tpGlobal.SuspendLayout();
            groupBox1.SuspendLayout();
            tpCentralSync.SuspendLayout();
            grpCentralSync.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numSyncInterval).BeginInit();
            tabControl1.SuspendLayout();
            SuspendLayout();
            // 
            // tabPage8
            // 
            tabPage8.Controls.Add(label19);
            tabPage8.Controls.Add(btnPwdReset);
            tabPage8.Controls.Add(groupBox7);
            tabPage8.Location = new Point(4, 28);
            tabPage8.Margin = new Padding(3, 2, 3, 2);
            tabPage8.Name = "tabPage8";
            tabPage8.Size = new Size(695, 627);
            tabPage8.TabIndex = 7;
            tabPage8.Text = "修改密碼";
            tabPage8.UseVisualStyleBackColor = true;
            // 
            // label19
            // 
            label19.AutoSize = true;
            label19.Font = new Font("微軟正黑體", 9F);
            label19.ForeColor = Color.Red;
            label19.Location = new Point(502, 335);
            label19.Name = "label19";
            label19.Size = new Size(96, 16);
            label19.TabIndex = 6;
            label19.Text = "*重置為預設密碼";
            // 
            // btnPwdReset
            // 
            btnPwdReset.Font = new Font("微軟正黑體", 12F);
            btnPwdReset.ForeColor = Color.Black;
            btnPwdReset.Location = new Point(405, 315);
            btnPwdReset.Margin = new Padding(3, 2, 3, 2);
            btnPwdReset.Name = "btnPwdReset";
            btnPwdReset.Size = new Size(91, 36);
            btnPwdReset.TabIndex = 7;
            btnPwdReset.Text = "重置密碼";
            btnPwdReset.UseVisualStyleBackColor = true;
            btnPwdReset.Click += new EventHandler(btnPwdReset_Click);
            // 
            // groupBox7
            // 
            groupBox7.Controls.Add(picShowPwd);
            groupBox7.Controls.Add(btnPwdEdit);
            groupBox7.Controls.Add(txbLoginPwd);
            groupBox7.Controls.Add(label24);
            groupBox7.Controls.Add(label20);
            groupBox7.Controls.Add(label23);
            groupBox7.Controls.Add(txbNewPwd);
            groupBox7.Controls.Add(label21);
            groupBox7.Font = new Font("微軟正黑體", 11.25F);
            groupBox7.ForeColor = Color.Black;
            groupBox7.Location = new Point(65, 71);
            groupBox7.Margin = new Padding(3, 2, 3, 2);
            groupBox7.Name = "groupBox7";
            groupBox7.Padding = new Padding(3, 2, 3, 2);
            groupBox7.Size = new Size(551, 223);
            groupBox7.TabIndex = 9;
            groupBox7.TabStop = false;
            groupBox7.Text = "修改密碼";
            // 
            // picShowPwd
            // 
            picShowPwd.Image = Properties.Resources.icons8_eye_30;
            picShowPwd.Location = new Point(418, 92);
            picShowPwd.Margin = new Padding(3, 2, 3, 2);
            picShowPwd.Name = "picShowPwd";
            picShowPwd.Size = new Size(33, 20);
            picShowPwd.SizeMode = PictureBoxSizeMode.Zoom;
            picShowPwd.TabIndex = 17;
            picShowPwd.TabStop = false;
            picShowPwd.Click += new EventHandler(picShowPwd_Click);
            picShowPwd.MouseHover += new EventHandler(picShowPwd_MouseHover);
            // 
            // btnPwdEdit
            // 
            btnPwdEdit.Font = new Font("微軟正黑體", 12F);
            btnPwdEdit.ForeColor = Color.Black;
            btnPwdEdit.Location = new Point(340, 168);
            btnPwdEdit.Margin = new Padding(3, 2, 3, 2);
            btnPwdEdit.Name = "btnPwdEdit";
            btnPwdEdit.Size = new Size(91, 37);
            btnPwdEdit.TabIndex = 7;
            btnPwdEdit.Text = "修改密碼";
            btnPwdEdit.UseVisualStyleBackColor = true;
            btnPwdEdit.Click += new EventHandler(btnPwdEdit_Click);
            // 
            // txbLoginPwd
            // 
            txbLoginPwd.Font = new Font("Microsoft JhengHei UI", 11.25F);
            txbLoginPwd.Location = new Point(107, 42);
            txbLoginPwd.Margin = new Padding(3, 2, 3, 2);
            txbLoginPwd.MaxLength = 64;
            txbLoginPwd.Name = "txbLoginPwd";
            txbLoginPwd.PasswordChar = '*';
            txbLoginPwd.PlaceholderText = "請輸入登入密碼(必填，檢查正確後才可修改密碼)";
            txbLoginPwd.Size = new Size(310, 27);
            txbLoginPwd.TabIndex = 11;
            // 
            // label24
            // 
            label24.AutoSize = true;
            label24.Font = new Font("微軟正黑體", 9F);
            label24.ForeColor = Color.Red;
            label24.Location = new Point(107, 140);
            label24.Name = "label24";
            label24.Size = new Size(324, 16);
            label24.TabIndex = 16;
            label24.Text = "*密碼必須混合英文小寫、英文大寫、數字及可視符號共四種";
            // 
            // label20
            // 
            label20.AutoSize = true;
            label20.Font = new Font("微軟正黑體", 11.25F);
            label20.Location = new Point(26, 45);
            label20.Name = "label20";
            label20.Size = new Size(84, 19);
            label20.TabIndex = 10;
            label20.Text = "登入密碼：";
            // 
            // label23
            // 
            label23.AutoSize = true;
            label23.Font = new Font("微軟正黑體", 9F);
            label23.ForeColor = Color.Red;
            label23.Location = new Point(107, 124);
            label23.Name = "label23";
            label23.Size = new Size(172, 16);
            label23.TabIndex = 16;
            label23.Text = "*密碼最少12字元，最長64字元";
            // 
            // txbNewPwd
            // 
            txbNewPwd.CausesValidation = false;
            txbNewPwd.Font = new Font("Microsoft JhengHei UI", 11.25F);
            txbNewPwd.Location = new Point(107, 91);
            txbNewPwd.Margin = new Padding(3, 2, 3, 2);
            txbNewPwd.MaxLength = 64;
            txbNewPwd.Name = "txbNewPwd";
            txbNewPwd.PasswordChar = '*';
            txbNewPwd.PlaceholderText = "請輸入新密碼(必填)";
            txbNewPwd.Size = new Size(310, 27);
            txbNewPwd.TabIndex = 13;
            txbNewPwd.Leave += new EventHandler(txbNewPwd_Leave);
            // 
            // label21
            // 
            label21.AutoSize = true;
            label21.Font = new Font("微軟正黑體", 11.25F);
            label21.Location = new Point(41, 93);
            label21.Name = "label21";
            label21.Size = new Size(69, 19);
            label21.TabIndex = 12;
            label21.Text = "新密碼：";
            // 
            // tabPage6
            // 
            tabPage6.Controls.Add(TestMailTxt);
            tabPage6.Controls.Add(label17);
            tabPage6.Controls.Add(btnMailTest);
            tabPage6.Controls.Add(btnMailSave);
            tabPage6.Controls.Add(SenderMailTxt);
            tabPage6.Controls.Add(label16);
            tabPage6.Controls.Add(SenderNameTxt);
            tabPage6.Controls.Add(label15);
            tabPage6.Controls.Add(PasswordTxt);
            tabPage6.Controls.Add(AccountTxt);
            tabPage6.Controls.Add(label14);
            tabPage6.Controls.Add(label12);
            tabPage6.Controls.Add(SSLChk);
            tabPage6.Controls.Add(label8);
            tabPage6.Controls.Add(PortTxt);
            tabPage6.Controls.Add(SMTPTxt);
            tabPage6.Controls.Add(label6);
            tabPage6.Location = new Point(4, 28);
            tabPage6.Margin = new Padding(3, 2, 3, 2);
            tabPage6.Name = "tabPage6";
            tabPage6.Size = new Size(695, 627);
            tabPage6.TabIndex = 5;
            tabPage6.Text = "郵件伺服器";
            tabPage6.UseVisualStyleBackColor = true;
            // 
            // TestMailTxt
            // 
            TestMailTxt.Location = new Point(178, 458);
            TestMailTxt.Margin = new Padding(3, 2, 3, 2);
            TestMailTxt.Name = "TestMailTxt";
            TestMailTxt.Size = new Size(242, 26);
            TestMailTxt.TabIndex = 16;
            // 
            // label17
            // 
            label17.AutoSize = true;
            label17.Location = new Point(92, 461);
            label17.Name = "label17";
            label17.Size = new Size(84, 19);
            label17.TabIndex = 15;
            label17.Text = "測試信箱：";
            // 
            // btnMailTest
            // 
            btnMailTest.Location = new Point(322, 488);
            btnMailTest.Margin = new Padding(3, 2, 3, 2);
            btnMailTest.Name = "btnMailTest";
            btnMailTest.Size = new Size(98, 43);
            btnMailTest.TabIndex = 14;
            btnMailTest.Text = "測試發信";
            btnMailTest.UseVisualStyleBackColor = true;
            btnMailTest.Click += new EventHandler(btnMailTest_Click);
            // 
            // btnMailSave
            // 
            btnMailSave.Location = new Point(328, 317);
            btnMailSave.Margin = new Padding(3, 2, 3, 2);
            btnMailSave.Name = "btnMailSave";
            btnMailSave.Size = new Size(98, 43);
            btnMailSave.TabIndex = 13;
            btnMailSave.Text = "儲存設定";
            btnMailSave.UseVisualStyleBackColor = true;
            btnMailSave.Click += new EventHandler(btnMailSave_Click);
            // 
            // SenderMailTxt
            // 
            SenderMailTxt.Location = new Point(185, 275);
            SenderMailTxt.Margin = new Padding(3, 2, 3, 2);
            SenderMailTxt.Name = "SenderMailTxt";
            SenderMailTxt.Size = new Size(241, 26);
            SenderMailTxt.TabIndex = 12;
            // 
            // label16
            // 
            label16.AutoSize = true;
            label16.Location = new Point(71, 278);
            label16.Name = "label16";
            label16.Size = new Size(114, 19);
            label16.TabIndex = 11;
            label16.Text = "寄信電子郵件：";
            // 
            // SenderNameTxt
            // 
            SenderNameTxt.Location = new Point(186, 232);
            SenderNameTxt.Margin = new Padding(3, 2, 3, 2);
            SenderNameTxt.Name = "SenderNameTxt";
            SenderNameTxt.Size = new Size(240, 26);
            SenderNameTxt.TabIndex = 10;
            // 
            // label15
            // 
            label15.AutoSize = true;
            label15.Location = new Point(81, 232);
            label15.Name = "label15";
            label15.Size = new Size(99, 19);
            label15.TabIndex = 9;
            label15.Text = "寄件者名稱：";
            // 
            // PasswordTxt
            // 
            PasswordTxt.Location = new Point(189, 185);
            PasswordTxt.Margin = new Padding(3, 2, 3, 2);
            PasswordTxt.Name = "PasswordTxt";
            PasswordTxt.PasswordChar = '*';
            PasswordTxt.Size = new Size(237, 26);
            PasswordTxt.TabIndex = 8;
            // 
            // AccountTxt
            // 
            AccountTxt.Location = new Point(191, 135);
            AccountTxt.Margin = new Padding(3, 2, 3, 2);
            AccountTxt.Name = "AccountTxt";
            AccountTxt.Size = new Size(235, 26);
            AccountTxt.TabIndex = 7;
            // 
            // label14
            // 
            label14.AutoSize = true;
            label14.Location = new Point(81, 185);
            label14.Name = "label14";
            label14.Size = new Size(99, 19);
            label14.TabIndex = 6;
            label14.Text = "使用者密碼：";
            // 
            // label12
            // 
            label12.AutoSize = true;
            label12.Location = new Point(81, 138);
            label12.Name = "label12";
            label12.Size = new Size(99, 19);
            label12.TabIndex = 5;
            label12.Text = "使用者帳號：";
            // 
            // SSLChk
            // 
            SSLChk.AutoSize = true;
            SSLChk.Location = new Point(253, 87);
            SSLChk.Margin = new Padding(3, 2, 3, 2);
            SSLChk.Name = "SSLChk";
            SSLChk.Size = new Size(214, 23);
            SSLChk.TabIndex = 4;
            SSLChk.Text = "使用安全編碼傳輸技術(SSL)";
            SSLChk.UseVisualStyleBackColor = true;
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Location = new Point(32, 90);
            label8.Name = "label8";
            label8.Size = new Size(153, 19);
            label8.TabIndex = 3;
            label8.Text = "伺服器傳輸埠(Port)：";
            // 
            // PortTxt
            // 
            PortTxt.Location = new Point(191, 85);
            PortTxt.Margin = new Padding(3, 2, 3, 2);
            PortTxt.Name = "PortTxt";
            PortTxt.Size = new Size(56, 26);
            PortTxt.TabIndex = 2;
            // 
            // SMTPTxt
            // 
            SMTPTxt.Location = new Point(187, 42);
            SMTPTxt.Margin = new Padding(3, 2, 3, 2);
            SMTPTxt.Name = "SMTPTxt";
            SMTPTxt.Size = new Size(243, 26);
            SMTPTxt.TabIndex = 1;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new Point(32, 42);
            label6.Name = "label6";
            label6.Size = new Size(149, 19);
            label6.TabIndex = 0;
            label6.Text = "寄信伺服器(SMTP)：";
            // 
            // tabPage4
            // 
            tabPage4.Controls.Add(btnDiskAlertDelete);
            tabPage4.Controls.Add(groupBox2);
            tabPage4.Controls.Add(DiskInfoLV);
            tabPage4.Location = new Point(4, 28);
            tabPage4.Margin = new Padding(3, 2, 3, 2);
            tabPage4.Name = "tabPage4";
            tabPage4.Size = new Size(695, 627);
            tabPage4.TabIndex = 3;
            tabPage4.Text = "磁碟資訊";
            tabPage4.UseVisualStyleBackColor = true;
            // 
            // btnDiskAlertDelete
            // 
            btnDiskAlertDelete.Location = new Point(506, 171);
            btnDiskAlertDelete.Margin = new Padding(3, 2, 3, 2);
            btnDiskAlertDelete.Name = "btnDiskAlertDelete";
            btnDiskAlertDelete.Size = new Size(104, 40);
            btnDiskAlertDelete.TabIndex = 10;
            btnDiskAlertDelete.Text = "刪除";
            btnDiskAlertDelete.UseVisualStyleBackColor = true;
            btnDiskAlertDelete.Click += new EventHandler(btnDiskAlertDelete_Click);
            // 
            // groupBox2
            // 
            groupBox2.Controls.Add(btnDiskAlertSave);
            groupBox2.Controls.Add(label1);
            groupBox2.Controls.Add(DiskInfoCombo);
            groupBox2.Controls.Add(label2);
            groupBox2.Controls.Add(label5);
            groupBox2.Controls.Add(FireLine);
            groupBox2.Location = new Point(33, 32);
            groupBox2.Margin = new Padding(3, 2, 3, 2);
            groupBox2.Name = "groupBox2";
            groupBox2.Padding = new Padding(3, 2, 3, 2);
            groupBox2.Size = new Size(577, 115);
            groupBox2.TabIndex = 9;
            groupBox2.TabStop = false;
            groupBox2.Text = "Disk Information";
            // 
            // btnDiskAlertSave
            // 
            btnDiskAlertSave.Location = new Point(467, 62);
            btnDiskAlertSave.Margin = new Padding(3, 2, 3, 2);
            btnDiskAlertSave.Name = "btnDiskAlertSave";
            btnDiskAlertSave.Size = new Size(104, 37);
            btnDiskAlertSave.TabIndex = 9;
            btnDiskAlertSave.Text = "儲存";
            btnDiskAlertSave.UseVisualStyleBackColor = true;
            btnDiskAlertSave.Click += new EventHandler(btnDiskAlertSave_Click);
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(24, 32);
            label1.Name = "label1";
            label1.Size = new Size(84, 19);
            label1.TabIndex = 1;
            label1.Text = "監控磁區：";
            // 
            // DiskInfoCombo
            // 
            DiskInfoCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            DiskInfoCombo.FormattingEnabled = true;
            DiskInfoCombo.Location = new Point(114, 29);
            DiskInfoCombo.Margin = new Padding(3, 2, 3, 2);
            DiskInfoCombo.Name = "DiskInfoCombo";
            DiskInfoCombo.Size = new Size(106, 27);
            DiskInfoCombo.TabIndex = 2;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(24, 70);
            label2.Name = "label2";
            label2.Size = new Size(84, 19);
            label2.TabIndex = 3;
            label2.Text = "容量低於：";
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(242, 66);
            label5.Name = "label5";
            label5.Size = new Size(77, 19);
            label5.TabIndex = 5;
            label5.Text = "MB時告警";
            // 
            // FireLine
            // 
            FireLine.Location = new Point(114, 63);
            FireLine.Margin = new Padding(3, 2, 3, 2);
            FireLine.Name = "FireLine";
            FireLine.Size = new Size(106, 26);
            FireLine.TabIndex = 4;
            // 
            // DiskInfoLV
            // 
            DiskInfoLV.Location = new Point(33, 216);
            DiskInfoLV.Margin = new Padding(3, 2, 3, 2);
            DiskInfoLV.Name = "DiskInfoLV";
            DiskInfoLV.Size = new Size(577, 152);
            DiskInfoLV.TabIndex = 7;
            DiskInfoLV.UseCompatibleStateImageBehavior = false;
            // 
            // tabPage7
            // 
            tabPage7.Controls.Add(label32);
            tabPage7.Controls.Add(label31);
            tabPage7.Controls.Add(memoryThresholdTxt);
            tabPage7.Controls.Add(CPUThresholdTxt);
            tabPage7.Controls.Add(lblNetworkHigh);
            tabPage7.Controls.Add(networkHighThresholdTxt);
            tabPage7.Controls.Add(lblNetworkHighUnit);
            tabPage7.Controls.Add(label30);
            tabPage7.Controls.Add(label29);
            tabPage7.Controls.Add(btnHostInfoSave);
            tabPage7.Controls.Add(EventsCodeTxt);
            tabPage7.Controls.Add(label27);
            tabPage7.Controls.Add(groupBox5);
            tabPage7.Location = new Point(4, 28);
            tabPage7.Margin = new Padding(3, 2, 3, 2);
            tabPage7.Name = "tabPage7";
            tabPage7.Padding = new Padding(3, 2, 3, 2);
            tabPage7.Size = new Size(695, 627);
            tabPage7.TabIndex = 6;
            tabPage7.Text = "主機資訊";
            tabPage7.UseVisualStyleBackColor = true;
            // 
            // label32
            // 
            label32.AutoSize = true;
            label32.Location = new Point(242, 307);
            label32.Name = "label32";
            label32.Size = new Size(22, 19);
            label32.TabIndex = 20;
            label32.Text = "%";
            // 
            // label31
            // 
            label31.AutoSize = true;
            label31.Location = new Point(242, 258);
            label31.Name = "label31";
            label31.Size = new Size(22, 19);
            label31.TabIndex = 19;
            label31.Text = "%";
            // 
            // memoryThresholdTxt
            // 
            memoryThresholdTxt.Location = new Point(166, 300);
            memoryThresholdTxt.Margin = new Padding(3, 2, 3, 2);
            memoryThresholdTxt.Name = "memoryThresholdTxt";
            memoryThresholdTxt.Size = new Size(64, 26);
            memoryThresholdTxt.TabIndex = 18;
            // 
            // CPUThresholdTxt
            // 
            CPUThresholdTxt.Location = new Point(166, 255);
            CPUThresholdTxt.Margin = new Padding(3, 2, 3, 2);
            CPUThresholdTxt.Name = "CPUThresholdTxt";
            CPUThresholdTxt.Size = new Size(64, 26);
            CPUThresholdTxt.TabIndex = 17;
            // 
            // lblNetworkHigh
            // 
            lblNetworkHigh.AutoSize = true;
            lblNetworkHigh.Location = new Point(48, 348);
            lblNetworkHigh.Name = "lblNetworkHigh";
            lblNetworkHigh.Size = new Size(114, 19);
            lblNetworkHigh.TabIndex = 21;
            lblNetworkHigh.Text = "網路流量高於：";
            // 
            // networkHighThresholdTxt
            // 
            networkHighThresholdTxt.Location = new Point(166, 345);
            networkHighThresholdTxt.Margin = new Padding(3, 2, 3, 2);
            networkHighThresholdTxt.Name = "networkHighThresholdTxt";
            networkHighThresholdTxt.Size = new Size(64, 26);
            networkHighThresholdTxt.TabIndex = 22;
            // 
            // lblNetworkHighUnit
            // 
            lblNetworkHighUnit.AutoSize = true;
            lblNetworkHighUnit.Location = new Point(242, 348);
            lblNetworkHighUnit.Name = "lblNetworkHighUnit";
            lblNetworkHighUnit.Size = new Size(300, 19);
            lblNetworkHighUnit.TabIndex = 23;
            lblNetworkHighUnit.Text = "KB/s（上傳或下載任一邊，0 表示不告警）";
            // 
            // label30
            // 
            label30.AutoSize = true;
            label30.Location = new Point(63, 300);
            label30.Name = "label30";
            label30.Size = new Size(99, 19);
            label30.TabIndex = 16;
            label30.Text = "記憶體高於：";
            // 
            // label29
            // 
            label29.AutoSize = true;
            label29.Location = new Point(76, 258);
            label29.Name = "label29";
            label29.Size = new Size(84, 19);
            label29.TabIndex = 15;
            label29.Text = "CPU高於：";
            // 
            // btnHostInfoSave
            // 
            btnHostInfoSave.Location = new Point(484, 255);
            btnHostInfoSave.Margin = new Padding(3, 2, 3, 2);
            btnHostInfoSave.Name = "btnHostInfoSave";
            btnHostInfoSave.Size = new Size(98, 36);
            btnHostInfoSave.TabIndex = 14;
            btnHostInfoSave.Text = "儲存";
            btnHostInfoSave.UseVisualStyleBackColor = true;
            btnHostInfoSave.Click += new EventHandler(btnHostInfoSave_Click);
            // 
            // EventsCodeTxt
            // 
            EventsCodeTxt.Location = new Point(168, 209);
            EventsCodeTxt.Margin = new Padding(3, 2, 3, 2);
            EventsCodeTxt.Name = "EventsCodeTxt";
            EventsCodeTxt.Size = new Size(414, 26);
            EventsCodeTxt.TabIndex = 2;
            // 
            // label27
            // 
            label27.AutoSize = true;
            label27.Location = new Point(33, 212);
            label27.Name = "label27";
            label27.Size = new Size(129, 19);
            label27.TabIndex = 1;
            label27.Text = "事件檢視器代碼：";
            // 
            // groupBox5
            // 
            groupBox5.Controls.Add(label18);
            groupBox5.Controls.Add(AdapterCombo);
            groupBox5.Location = new Point(33, 45);
            groupBox5.Margin = new Padding(3, 2, 3, 2);
            groupBox5.Name = "groupBox5";
            groupBox5.Padding = new Padding(3, 2, 3, 2);
            groupBox5.Size = new Size(584, 134);
            groupBox5.TabIndex = 0;
            groupBox5.TabStop = false;
            groupBox5.Text = "網路資訊";
            // 
            // label18
            // 
            label18.AutoSize = true;
            label18.Location = new Point(18, 37);
            label18.Name = "label18";
            label18.Size = new Size(99, 19);
            label18.TabIndex = 13;
            label18.Text = "網路配接器：";
            // 
            // AdapterCombo
            // 
            AdapterCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            AdapterCombo.FormattingEnabled = true;
            AdapterCombo.Location = new Point(135, 37);
            AdapterCombo.Margin = new Padding(3, 2, 3, 2);
            AdapterCombo.Name = "AdapterCombo";
            AdapterCombo.Size = new Size(414, 27);
            AdapterCombo.TabIndex = 12;
            // 
            // tabPage3
            // 
            tabPage3.Controls.Add(btnLogsApply);
            tabPage3.Controls.Add(btnPeriodApply);
            tabPage3.Controls.Add(btnZoneEyeApply);
            tabPage3.Controls.Add(cboLogsStartMode);
            tabPage3.Controls.Add(cboPeriodStartMode);
            tabPage3.Controls.Add(cboZoneEyeStartMode);
            tabPage3.Controls.Add(btnLogsToggle);
            tabPage3.Controls.Add(btnPeriodToggle);
            tabPage3.Controls.Add(btnZoneEyeToggle);
            tabPage3.Controls.Add(lblLogsStatus);
            tabPage3.Controls.Add(lblPeriodStatus);
            tabPage3.Controls.Add(lblZoneEyeStatus);
            tabPage3.Controls.Add(ActiveServiceBtn);
            tabPage3.Controls.Add(CreateServiceBtn);
            tabPage3.Controls.Add(DelServiceBtn);
            tabPage3.Controls.Add(lbl_BelteNorStatus);
            tabPage3.Controls.Add(ServiceSetBtn01);
            tabPage3.Font = new Font("微軟正黑體", 12F);
            tabPage3.Location = new Point(4, 28);
            tabPage3.Margin = new Padding(3, 2, 3, 2);
            tabPage3.Name = "tabPage3";
            tabPage3.Size = new Size(695, 627);
            tabPage3.TabIndex = 2;
            tabPage3.Text = "服務管理";
            tabPage3.UseVisualStyleBackColor = true;
            // 
            // btnLogsApply
            // 
            btnLogsApply.Location = new Point(423, 274);
            btnLogsApply.Name = "btnLogsApply";
            btnLogsApply.Size = new Size(75, 23);
            btnLogsApply.TabIndex = 16;
            btnLogsApply.Text = "button14";
            btnLogsApply.UseVisualStyleBackColor = true;
            // 
            // btnPeriodApply
            // 
            btnPeriodApply.Location = new Point(427, 191);
            btnPeriodApply.Name = "btnPeriodApply";
            btnPeriodApply.Size = new Size(75, 23);
            btnPeriodApply.TabIndex = 15;
            btnPeriodApply.Text = "button13";
            btnPeriodApply.UseVisualStyleBackColor = true;
            // 
            // btnZoneEyeApply
            // 
            btnZoneEyeApply.Location = new Point(424, 104);
            btnZoneEyeApply.Name = "btnZoneEyeApply";
            btnZoneEyeApply.Size = new Size(75, 23);
            btnZoneEyeApply.TabIndex = 14;
            btnZoneEyeApply.Text = "button12";
            btnZoneEyeApply.UseVisualStyleBackColor = true;
            // 
            // cboLogsStartMode
            // 
            cboLogsStartMode.FormattingEnabled = true;
            cboLogsStartMode.Location = new Point(259, 270);
            cboLogsStartMode.Name = "cboLogsStartMode";
            cboLogsStartMode.Size = new Size(121, 28);
            cboLogsStartMode.TabIndex = 13;
            // 
            // cboPeriodStartMode
            // 
            cboPeriodStartMode.FormattingEnabled = true;
            cboPeriodStartMode.Location = new Point(254, 186);
            cboPeriodStartMode.Name = "cboPeriodStartMode";
            cboPeriodStartMode.Size = new Size(121, 28);
            cboPeriodStartMode.TabIndex = 12;
            // 
            // cboZoneEyeStartMode
            // 
            cboZoneEyeStartMode.FormattingEnabled = true;
            cboZoneEyeStartMode.Location = new Point(255, 101);
            cboZoneEyeStartMode.Name = "cboZoneEyeStartMode";
            cboZoneEyeStartMode.Size = new Size(121, 28);
            cboZoneEyeStartMode.TabIndex = 11;
            // 
            // btnLogsToggle
            // 
            btnLogsToggle.Location = new Point(66, 271);
            btnLogsToggle.Name = "btnLogsToggle";
            btnLogsToggle.Size = new Size(75, 23);
            btnLogsToggle.TabIndex = 10;
            btnLogsToggle.Text = "button7";
            btnLogsToggle.UseVisualStyleBackColor = true;
            // 
            // btnPeriodToggle
            // 
            btnPeriodToggle.Location = new Point(72, 197);
            btnPeriodToggle.Name = "btnPeriodToggle";
            btnPeriodToggle.Size = new Size(75, 23);
            btnPeriodToggle.TabIndex = 9;
            btnPeriodToggle.Text = "button6";
            btnPeriodToggle.UseVisualStyleBackColor = true;
            // 
            // btnZoneEyeToggle
            // 
            btnZoneEyeToggle.Location = new Point(74, 100);
            btnZoneEyeToggle.Name = "btnZoneEyeToggle";
            btnZoneEyeToggle.Size = new Size(75, 23);
            btnZoneEyeToggle.TabIndex = 8;
            btnZoneEyeToggle.Text = "button4";
            btnZoneEyeToggle.UseVisualStyleBackColor = true;
            // 
            // lblLogsStatus
            // 
            lblLogsStatus.AutoSize = true;
            lblLogsStatus.Location = new Point(71, 239);
            lblLogsStatus.Name = "lblLogsStatus";
            lblLogsStatus.Size = new Size(63, 20);
            lblLogsStatus.TabIndex = 7;
            lblLogsStatus.Text = "label30";
            // 
            // lblPeriodStatus
            // 
            lblPeriodStatus.AutoSize = true;
            lblPeriodStatus.Location = new Point(71, 162);
            lblPeriodStatus.Name = "lblPeriodStatus";
            lblPeriodStatus.Size = new Size(63, 20);
            lblPeriodStatus.TabIndex = 6;
            lblPeriodStatus.Text = "label29";
            // 
            // lblZoneEyeStatus
            // 
            lblZoneEyeStatus.AutoSize = true;
            lblZoneEyeStatus.Location = new Point(65, 61);
            lblZoneEyeStatus.Name = "lblZoneEyeStatus";
            lblZoneEyeStatus.Size = new Size(63, 20);
            lblZoneEyeStatus.TabIndex = 5;
            lblZoneEyeStatus.Text = "label28";
            // 
            // ActiveServiceBtn
            // 
            ActiveServiceBtn.Location = new Point(549, 181);
            ActiveServiceBtn.Margin = new Padding(3, 2, 3, 2);
            ActiveServiceBtn.Name = "ActiveServiceBtn";
            ActiveServiceBtn.Size = new Size(89, 26);
            ActiveServiceBtn.TabIndex = 4;
            ActiveServiceBtn.Text = "啟動服務";
            ActiveServiceBtn.UseVisualStyleBackColor = true;
            ActiveServiceBtn.Click += new EventHandler(ActiveServiceBtn_Click);
            // 
            // CreateServiceBtn
            // 
            CreateServiceBtn.Location = new Point(549, 137);
            CreateServiceBtn.Margin = new Padding(3, 2, 3, 2);
            CreateServiceBtn.Name = "CreateServiceBtn";
            CreateServiceBtn.Size = new Size(89, 28);
            CreateServiceBtn.TabIndex = 3;
            CreateServiceBtn.Text = "建立服務";
            CreateServiceBtn.UseVisualStyleBackColor = true;
            CreateServiceBtn.Click += new EventHandler(CreateServiceBtn_Click);
            // 
            // DelServiceBtn
            // 
            DelServiceBtn.Location = new Point(549, 224);
            DelServiceBtn.Margin = new Padding(3, 2, 3, 2);
            DelServiceBtn.Name = "DelServiceBtn";
            DelServiceBtn.Size = new Size(88, 25);
            DelServiceBtn.TabIndex = 2;
            DelServiceBtn.Text = "刪除服務";
            DelServiceBtn.UseVisualStyleBackColor = true;
            DelServiceBtn.Click += new EventHandler(DelServiceBtn_Click);
            // 
            // lbl_BelteNorStatus
            // 
            lbl_BelteNorStatus.AutoSize = true;
            lbl_BelteNorStatus.Location = new Point(25, 52);
            lbl_BelteNorStatus.Name = "lbl_BelteNorStatus";
            lbl_BelteNorStatus.Size = new Size(0, 20);
            lbl_BelteNorStatus.TabIndex = 1;
            // 
            // ServiceSetBtn01
            // 
            ServiceSetBtn01.Location = new Point(549, 94);
            ServiceSetBtn01.Margin = new Padding(3, 2, 3, 2);
            ServiceSetBtn01.Name = "ServiceSetBtn01";
            ServiceSetBtn01.Size = new Size(89, 28);
            ServiceSetBtn01.TabIndex = 0;
            ServiceSetBtn01.Text = "啟用/關閉";
            ServiceSetBtn01.UseVisualStyleBackColor = true;
            ServiceSetBtn01.Click += new EventHandler(ServiceSetBtn01_Click);
            // 
            // tabPage2
            // 
            tabPage2.Controls.Add(btnBackupSave);
            tabPage2.Controls.Add(groupBox3);
            tabPage2.Controls.Add(grpZipPwd);
            tabPage2.Font = new Font("微軟正黑體", 12F);
            tabPage2.Location = new Point(4, 28);
            tabPage2.Margin = new Padding(3, 2, 3, 2);
            tabPage2.Name = "tabPage2";
            tabPage2.Size = new Size(695, 627);
            tabPage2.TabIndex = 1;
            tabPage2.Tag = "";
            tabPage2.Text = "備份與隔離";
            tabPage2.UseVisualStyleBackColor = true;
            // 
            // btnBackupSave
            // 
            btnBackupSave.Location = new Point(496, 252);
            btnBackupSave.Margin = new Padding(3, 2, 3, 2);
            btnBackupSave.Name = "btnBackupSave";
            btnBackupSave.Size = new Size(103, 37);
            btnBackupSave.TabIndex = 3;
            btnBackupSave.Text = "儲存設定";
            btnBackupSave.UseVisualStyleBackColor = true;
            btnBackupSave.Click += new EventHandler(btnBackupSave_Click);
            // 
            // groupBox3
            // 
            groupBox3.Controls.Add(IsolationPathBtn);
            groupBox3.Controls.Add(BackPathBtn);
            groupBox3.Controls.Add(label11);
            groupBox3.Controls.Add(IsolationPathLbl);
            groupBox3.Controls.Add(label13);
            groupBox3.Controls.Add(IsolationPathTxt);
            groupBox3.Controls.Add(label7);
            groupBox3.Controls.Add(BackPathLbl);
            groupBox3.Controls.Add(label10);
            groupBox3.Controls.Add(BackPathTxt);
            groupBox3.Font = new Font("微軟正黑體", 11.25F);
            groupBox3.ForeColor = Color.Black;
            groupBox3.Location = new Point(23, 27);
            groupBox3.Margin = new Padding(3, 2, 3, 2);
            groupBox3.Name = "groupBox3";
            groupBox3.Padding = new Padding(3, 2, 3, 2);
            groupBox3.Size = new Size(576, 220);
            groupBox3.TabIndex = 2;
            groupBox3.TabStop = false;
            groupBox3.Text = "防護資料夾";
            // 
            // grpZipPwd
            // 
            grpZipPwd.Controls.Add(lblZipPwdStatus);
            grpZipPwd.Controls.Add(btnZipPwdChange);
            grpZipPwd.Controls.Add(btnZipPwdShow);
            grpZipPwd.Font = new Font("微軟正黑體", 11.25F);
            grpZipPwd.ForeColor = Color.Black;
            grpZipPwd.Location = new Point(23, 305);
            grpZipPwd.Name = "grpZipPwd";
            grpZipPwd.Size = new Size(576, 135);
            grpZipPwd.TabIndex = 4;
            grpZipPwd.TabStop = false;
            grpZipPwd.Text = "備份壓縮密碼";
            // 
            // lblZipPwdStatus
            // 
            lblZipPwdStatus.Location = new Point(18, 28);
            lblZipPwdStatus.Name = "lblZipPwdStatus";
            lblZipPwdStatus.Size = new Size(540, 50);
            lblZipPwdStatus.TabIndex = 0;
            lblZipPwdStatus.Text = "---";
            // 
            // btnZipPwdChange
            // 
            btnZipPwdChange.Location = new Point(18, 85);
            btnZipPwdChange.Name = "btnZipPwdChange";
            btnZipPwdChange.Size = new Size(150, 34);
            btnZipPwdChange.TabIndex = 1;
            btnZipPwdChange.Text = "變更密碼…";
            btnZipPwdChange.UseVisualStyleBackColor = true;
            btnZipPwdChange.Click += new EventHandler(btnZipPwdChange_Click);
            // 
            // btnZipPwdShow
            // 
            btnZipPwdShow.Location = new Point(180, 85);
            btnZipPwdShow.Name = "btnZipPwdShow";
            btnZipPwdShow.Size = new Size(150, 34);
            btnZipPwdShow.TabIndex = 2;
            btnZipPwdShow.Text = "顯示目前密碼…";
            btnZipPwdShow.UseVisualStyleBackColor = true;
            btnZipPwdShow.Click += new EventHandler(btnZipPwdShow_Click);
            // 
            // IsolationPathBtn
            // 
            IsolationPathBtn.ForeColor = Color.Black;
            IsolationPathBtn.Location = new Point(473, 169);
            IsolationPathBtn.Margin = new Padding(3, 2, 3, 2);
            IsolationPathBtn.Name = "IsolationPathBtn";
            IsolationPathBtn.Size = new Size(67, 33);
            IsolationPathBtn.TabIndex = 29;
            IsolationPathBtn.Text = "瀏覽...";
            IsolationPathBtn.UseVisualStyleBackColor = true;
            IsolationPathBtn.Click += new EventHandler(IsolationPathBtn_Click);
            // 
            // BackPathBtn
            // 
            BackPathBtn.ForeColor = Color.Black;
            BackPathBtn.Location = new Point(473, 78);
            BackPathBtn.Margin = new Padding(3, 2, 3, 2);
            BackPathBtn.Name = "BackPathBtn";
            BackPathBtn.Size = new Size(67, 34);
            BackPathBtn.TabIndex = 28;
            BackPathBtn.Text = "瀏覽...";
            BackPathBtn.UseVisualStyleBackColor = true;
            BackPathBtn.Click += new EventHandler(BackPathBtn_Click);
            // 
            // label11
            // 
            label11.AutoSize = true;
            label11.Location = new Point(18, 169);
            label11.Name = "label11";
            label11.Size = new Size(144, 19);
            label11.TabIndex = 27;
            label11.Text = "目前隔離資料夾為：";
            // 
            // IsolationPathLbl
            // 
            IsolationPathLbl.AutoSize = true;
            IsolationPathLbl.Location = new Point(168, 169);
            IsolationPathLbl.Name = "IsolationPathLbl";
            IsolationPathLbl.Size = new Size(27, 19);
            IsolationPathLbl.TabIndex = 23;
            IsolationPathLbl.Text = "---";
            // 
            // label13
            // 
            label13.AutoSize = true;
            label13.Location = new Point(32, 139);
            label13.Name = "label13";
            label13.Size = new Size(129, 19);
            label13.TabIndex = 26;
            label13.Text = "設定隔離資料夾：";
            // 
            // IsolationPathTxt
            // 
            IsolationPathTxt.Location = new Point(167, 137);
            IsolationPathTxt.Margin = new Padding(3, 2, 3, 2);
            IsolationPathTxt.Name = "IsolationPathTxt";
            IsolationPathTxt.Size = new Size(374, 27);
            IsolationPathTxt.TabIndex = 24;
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new Point(18, 78);
            label7.Name = "label7";
            label7.Size = new Size(144, 19);
            label7.TabIndex = 22;
            label7.Text = "目前備份資料夾為：";
            // 
            // BackPathLbl
            // 
            BackPathLbl.AutoSize = true;
            BackPathLbl.Location = new Point(167, 78);
            BackPathLbl.Name = "BackPathLbl";
            BackPathLbl.Size = new Size(27, 19);
            BackPathLbl.TabIndex = 18;
            BackPathLbl.Text = "---";
            // 
            // label10
            // 
            label10.AutoSize = true;
            label10.Location = new Point(32, 48);
            label10.Name = "label10";
            label10.Size = new Size(129, 19);
            label10.TabIndex = 21;
            label10.Text = "設定備份資料夾：";
            // 
            // BackPathTxt
            // 
            BackPathTxt.Location = new Point(167, 45);
            BackPathTxt.Margin = new Padding(3, 2, 3, 2);
            BackPathTxt.Name = "BackPathTxt";
            BackPathTxt.Size = new Size(374, 27);
            BackPathTxt.TabIndex = 19;
            // 
            // tabPage5
            // 
            tabPage5.Controls.Add(btnIISLogDelete);
            tabPage5.Controls.Add(groupBox4);
            tabPage5.Controls.Add(IISLogFolderLV);
            tabPage5.Location = new Point(4, 28);
            tabPage5.Margin = new Padding(3, 2, 3, 2);
            tabPage5.Name = "tabPage5";
            tabPage5.Size = new Size(695, 627);
            tabPage5.TabIndex = 4;
            tabPage5.Text = "IIS_Logs防護";
            tabPage5.UseVisualStyleBackColor = true;
            // 
            // btnIISLogDelete
            // 
            btnIISLogDelete.Font = new Font("微軟正黑體", 12F);
            btnIISLogDelete.Location = new Point(501, 175);
            btnIISLogDelete.Margin = new Padding(3, 2, 3, 2);
            btnIISLogDelete.Name = "btnIISLogDelete";
            btnIISLogDelete.Size = new Size(85, 37);
            btnIISLogDelete.TabIndex = 9;
            btnIISLogDelete.Text = "刪除";
            btnIISLogDelete.UseVisualStyleBackColor = true;
            btnIISLogDelete.Click += new EventHandler(btnIISLogDelete_Click);
            // 
            // groupBox4
            // 
            groupBox4.Controls.Add(IISLogsPathSaveBtn);
            groupBox4.Controls.Add(label9);
            groupBox4.Controls.Add(IISLogsPathBtn);
            groupBox4.Controls.Add(IISLogsPathTxt);
            groupBox4.Font = new Font("微軟正黑體", 11.25F);
            groupBox4.ForeColor = Color.Black;
            groupBox4.Location = new Point(32, 17);
            groupBox4.Margin = new Padding(3, 2, 3, 2);
            groupBox4.Name = "groupBox4";
            groupBox4.Padding = new Padding(3, 2, 3, 2);
            groupBox4.Size = new Size(554, 127);
            groupBox4.TabIndex = 8;
            groupBox4.TabStop = false;
            groupBox4.Text = "防護資料夾";
            // 
            // IISLogsPathSaveBtn
            // 
            IISLogsPathSaveBtn.Font = new Font("微軟正黑體", 12F);
            IISLogsPathSaveBtn.ForeColor = Color.Black;
            IISLogsPathSaveBtn.Location = new Point(454, 79);
            IISLogsPathSaveBtn.Margin = new Padding(3, 2, 3, 2);
            IISLogsPathSaveBtn.Name = "IISLogsPathSaveBtn";
            IISLogsPathSaveBtn.Size = new Size(94, 34);
            IISLogsPathSaveBtn.TabIndex = 7;
            IISLogsPathSaveBtn.Text = "確定新增";
            IISLogsPathSaveBtn.UseVisualStyleBackColor = true;
            IISLogsPathSaveBtn.Click += new EventHandler(IISLogsPathSaveBtn_Click);
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Location = new Point(25, 41);
            label9.Name = "label9";
            label9.Size = new Size(143, 19);
            label9.TabIndex = 6;
            label9.Text = "選擇IISLog資料夾：";
            // 
            // IISLogsPathBtn
            // 
            IISLogsPathBtn.ForeColor = Color.Black;
            IISLogsPathBtn.Location = new Point(483, 38);
            IISLogsPathBtn.Margin = new Padding(3, 2, 3, 2);
            IISLogsPathBtn.Name = "IISLogsPathBtn";
            IISLogsPathBtn.Size = new Size(65, 27);
            IISLogsPathBtn.TabIndex = 5;
            IISLogsPathBtn.Text = "瀏覽...";
            IISLogsPathBtn.UseVisualStyleBackColor = true;
            IISLogsPathBtn.Click += new EventHandler(IISLogsPathBtn_Click);
            // 
            // IISLogsPathTxt
            // 
            IISLogsPathTxt.Location = new Point(174, 38);
            IISLogsPathTxt.Margin = new Padding(3, 2, 3, 2);
            IISLogsPathTxt.Name = "IISLogsPathTxt";
            IISLogsPathTxt.ReadOnly = true;
            IISLogsPathTxt.Size = new Size(305, 27);
            IISLogsPathTxt.TabIndex = 4;
            // 
            // IISLogFolderLV
            // 
            IISLogFolderLV.Location = new Point(32, 216);
            IISLogFolderLV.Margin = new Padding(3, 2, 3, 2);
            IISLogFolderLV.Name = "IISLogFolderLV";
            IISLogFolderLV.Size = new Size(554, 153);
            IISLogFolderLV.TabIndex = 7;
            IISLogFolderLV.UseCompatibleStateImageBehavior = false;
            // 
            // tabPage1
            // 
            tabPage1.Controls.Add(chkOnlyAlert);
            tabPage1.Controls.Add(tabControl2);
            tabPage1.Controls.Add(label4);
            tabPage1.Controls.Add(btnProtectFolderDelete);
            tabPage1.Controls.Add(groupBox1);
            tabPage1.Controls.Add(ProtectFolderLV);
            tabPage1.Font = new Font("微軟正黑體", 12F);
            tabPage1.Location = new Point(4, 28);
            tabPage1.Margin = new Padding(3, 2, 3, 2);
            tabPage1.Name = "tabPage1";
            tabPage1.Padding = new Padding(3, 2, 3, 2);
            tabPage1.Size = new Size(695, 627);
            tabPage1.TabIndex = 0;
            tabPage1.Text = "防護資料夾";
            tabPage1.UseVisualStyleBackColor = true;
            // 
            // chkOnlyAlert
            // 
            chkOnlyAlert.AutoSize = true;
            chkOnlyAlert.Location = new Point(363, 345);
            chkOnlyAlert.Name = "chkOnlyAlert";
            chkOnlyAlert.Size = new Size(124, 24);
            chkOnlyAlert.TabIndex = 19;
            chkOnlyAlert.Text = "僅告警不還原";
            chkOnlyAlert.UseVisualStyleBackColor = true;
            chkOnlyAlert.Visible = false;
            chkOnlyAlert.CheckedChanged += new EventHandler(chkOnlyAlert_CheckedChanged);
            // 
            // tabControl2
            // 
            tabControl2.Controls.Add(tpExcludeFolders);
            tabControl2.Controls.Add(tpExcludeFiles);
            tabControl2.Controls.Add(tpGlobal);
            tabControl2.Location = new Point(32, 355);
            tabControl2.Margin = new Padding(3, 2, 3, 2);
            tabControl2.Name = "tabControl2";
            tabControl2.SelectedIndex = 0;
            tabControl2.Size = new Size(610, 270);
            tabControl2.TabIndex = 18;
            // 
            // tpExcludeFolders
            // 
            tpExcludeFolders.Controls.Add(label25);
            tpExcludeFolders.Controls.Add(防護資料夾_刪除排除資料夾);
            tpExcludeFolders.Controls.Add(防護資料夾_新增排除資料夾);
            tpExcludeFolders.Controls.Add(ExcludeFolderLV);
            tpExcludeFolders.Location = new Point(4, 29);
            tpExcludeFolders.Margin = new Padding(3, 2, 3, 2);
            tpExcludeFolders.Name = "tpExcludeFolders";
            tpExcludeFolders.Padding = new Padding(3, 2, 3, 2);
            tpExcludeFolders.Size = new Size(602, 237);
            tpExcludeFolders.TabIndex = 0;
            tpExcludeFolders.Text = "排除資料夾";
            tpExcludeFolders.UseVisualStyleBackColor = true;
            // 
            // label25
            // 
            label25.AutoSize = true;
            label25.Font = new Font("微軟正黑體", 9F);
            label25.ForeColor = Color.Red;
            label25.Location = new Point(280, 219);
            label25.Name = "label25";
            label25.Size = new Size(264, 16);
            label25.TabIndex = 17;
            label25.Text = "*不可為「根目錄、已選擇路徑之上層及子目錄」";
            // 
            // 防護資料夾_刪除排除資料夾
            // 
            防護資料夾_刪除排除資料夾.Font = new Font("微軟正黑體", 12F);
            防護資料夾_刪除排除資料夾.Location = new Point(479, 4);
            防護資料夾_刪除排除資料夾.Margin = new Padding(3, 2, 3, 2);
            防護資料夾_刪除排除資料夾.Name = "防護資料夾_刪除排除資料夾";
            防護資料夾_刪除排除資料夾.Size = new Size(65, 38);
            防護資料夾_刪除排除資料夾.TabIndex = 20;
            防護資料夾_刪除排除資料夾.Text = "刪除";
            防護資料夾_刪除排除資料夾.UseVisualStyleBackColor = true;
            防護資料夾_刪除排除資料夾.Click += new EventHandler(防護資料夾_刪除排除資料夾_Click);
            // 
            // 防護資料夾_新增排除資料夾
            // 
            防護資料夾_新增排除資料夾.Enabled = false;
            防護資料夾_新增排除資料夾.Font = new Font("微軟正黑體", 12F);
            防護資料夾_新增排除資料夾.Location = new Point(335, 4);
            防護資料夾_新增排除資料夾.Margin = new Padding(3, 2, 3, 2);
            防護資料夾_新增排除資料夾.Name = "防護資料夾_新增排除資料夾";
            防護資料夾_新增排除資料夾.Size = new Size(130, 38);
            防護資料夾_新增排除資料夾.TabIndex = 19;
            防護資料夾_新增排除資料夾.Text = "新增排除資料夾";
            防護資料夾_新增排除資料夾.UseVisualStyleBackColor = true;
            防護資料夾_新增排除資料夾.Click += new EventHandler(防護資料夾_新增排除資料夾_Click);
            // 
            // ExcludeFolderLV
            // 
            ExcludeFolderLV.Location = new Point(2, 54);
            ExcludeFolderLV.Margin = new Padding(3, 2, 3, 2);
            ExcludeFolderLV.Name = "ExcludeFolderLV";
            ExcludeFolderLV.Size = new Size(542, 163);
            ExcludeFolderLV.TabIndex = 18;
            ExcludeFolderLV.UseCompatibleStateImageBehavior = false;
            // 
            // tpExcludeFiles
            // 
            tpExcludeFiles.Controls.Add(label26);
            tpExcludeFiles.Controls.Add(btnDelExcludeFile);
            tpExcludeFiles.Controls.Add(btnAddExcludeFile);
            tpExcludeFiles.Controls.Add(ExcludeFileLV);
            tpExcludeFiles.Location = new Point(4, 29);
            tpExcludeFiles.Margin = new Padding(3, 2, 3, 2);
            tpExcludeFiles.Name = "tpExcludeFiles";
            tpExcludeFiles.Padding = new Padding(3, 2, 3, 2);
            tpExcludeFiles.Size = new Size(602, 237);
            tpExcludeFiles.TabIndex = 1;
            tpExcludeFiles.Text = "排除檔案";
            tpExcludeFiles.UseVisualStyleBackColor = true;
            // 
            // label26
            // 
            label26.AutoSize = true;
            label26.Font = new Font("微軟正黑體", 9F);
            label26.ForeColor = Color.Red;
            label26.Location = new Point(376, 219);
            label26.Name = "label26";
            label26.Size = new Size(168, 16);
            label26.TabIndex = 25;
            label26.Text = "*不可為「排除資料夾之檔案」";
            // 
            // btnDelExcludeFile
            // 
            btnDelExcludeFile.Font = new Font("微軟正黑體", 12F);
            btnDelExcludeFile.Location = new Point(479, 4);
            btnDelExcludeFile.Margin = new Padding(3, 2, 3, 2);
            btnDelExcludeFile.Name = "btnDelExcludeFile";
            btnDelExcludeFile.Size = new Size(65, 38);
            btnDelExcludeFile.TabIndex = 24;
            btnDelExcludeFile.Text = "刪除";
            btnDelExcludeFile.UseVisualStyleBackColor = true;
            btnDelExcludeFile.Click += new EventHandler(btnDelExcludeFile_Click);
            // 
            // btnAddExcludeFile
            // 
            btnAddExcludeFile.Enabled = false;
            btnAddExcludeFile.Font = new Font("微軟正黑體", 12F);
            btnAddExcludeFile.Location = new Point(345, 4);
            btnAddExcludeFile.Margin = new Padding(3, 2, 3, 2);
            btnAddExcludeFile.Name = "btnAddExcludeFile";
            btnAddExcludeFile.Size = new Size(120, 38);
            btnAddExcludeFile.TabIndex = 23;
            btnAddExcludeFile.Text = "新增排除檔案";
            btnAddExcludeFile.UseVisualStyleBackColor = true;
            btnAddExcludeFile.Click += new EventHandler(btnAddExcludeFile_Click);
            // 
            // ExcludeFileLV
            // 
            ExcludeFileLV.Location = new Point(2, 48);
            ExcludeFileLV.Margin = new Padding(3, 2, 3, 2);
            ExcludeFileLV.Name = "ExcludeFileLV";
            ExcludeFileLV.Size = new Size(542, 169);
            ExcludeFileLV.TabIndex = 22;
            ExcludeFileLV.UseCompatibleStateImageBehavior = false;
            // 
            // tpGlobal
            // 
            tpGlobal.Controls.Add(label28);
            tpGlobal.Controls.Add(btnDelGlobalExcludeFile);
            tpGlobal.Controls.Add(btnAddGlobalExcludeFile);
            tpGlobal.Controls.Add(TxtGlobalFileName);
            tpGlobal.Controls.Add(GlobalExcludeLV);
            tpGlobal.Location = new Point(4, 29);
            tpGlobal.Name = "tpGlobal";
            tpGlobal.Padding = new Padding(3);
            tpGlobal.Size = new Size(602, 237);
            tpGlobal.TabIndex = 2;
            tpGlobal.Text = "全域排除";
            tpGlobal.UseVisualStyleBackColor = true;
            // 
            // label28
            // 
            label28.AutoSize = true;
            label28.Location = new Point(69, 13);
            label28.Name = "label28";
            label28.Size = new Size(105, 20);
            label28.TabIndex = 27;
            label28.Text = "請輸入檔名：";
            // 
            // btnDelGlobalExcludeFile
            // 
            btnDelGlobalExcludeFile.Location = new Point(479, 4);
            btnDelGlobalExcludeFile.Name = "btnDelGlobalExcludeFile";
            btnDelGlobalExcludeFile.Size = new Size(65, 38);
            btnDelGlobalExcludeFile.TabIndex = 26;
            btnDelGlobalExcludeFile.Text = "刪除";
            btnDelGlobalExcludeFile.UseVisualStyleBackColor = true;
            btnDelGlobalExcludeFile.Click += new EventHandler(btnDelGlobalExcludeFile_Click);
            // 
            // btnAddGlobalExcludeFile
            // 
            btnAddGlobalExcludeFile.Location = new Point(345, 4);
            btnAddGlobalExcludeFile.Name = "btnAddGlobalExcludeFile";
            btnAddGlobalExcludeFile.Size = new Size(120, 38);
            btnAddGlobalExcludeFile.TabIndex = 25;
            btnAddGlobalExcludeFile.Text = "新增全域檔案";
            btnAddGlobalExcludeFile.UseVisualStyleBackColor = true;
            btnAddGlobalExcludeFile.Click += new EventHandler(btnAddGlobalExcludeFile_Click);
            // 
            // TxtGlobalFileName
            // 
            TxtGlobalFileName.Location = new Point(180, 10);
            TxtGlobalFileName.Name = "TxtGlobalFileName";
            TxtGlobalFileName.Size = new Size(159, 29);
            TxtGlobalFileName.TabIndex = 24;
            // 
            // GlobalExcludeLV
            // 
            GlobalExcludeLV.Location = new Point(6, 47);
            GlobalExcludeLV.Margin = new Padding(3, 2, 3, 2);
            GlobalExcludeLV.Name = "GlobalExcludeLV";
            GlobalExcludeLV.Size = new Size(538, 159);
            GlobalExcludeLV.TabIndex = 23;
            GlobalExcludeLV.UseCompatibleStateImageBehavior = false;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(32, 355);
            label4.Name = "label4";
            label4.Size = new Size(169, 20);
            label4.TabIndex = 10;
            label4.Text = "以下資料夾將排除防護";
            // 
            // btnProtectFolderDelete
            // 
            btnProtectFolderDelete.Font = new Font("微軟正黑體", 12F);
            btnProtectFolderDelete.Location = new Point(537, 147);
            btnProtectFolderDelete.Margin = new Padding(3, 2, 3, 2);
            btnProtectFolderDelete.Name = "btnProtectFolderDelete";
            btnProtectFolderDelete.Size = new Size(99, 33);
            btnProtectFolderDelete.TabIndex = 6;
            btnProtectFolderDelete.Text = "刪除";
            btnProtectFolderDelete.UseVisualStyleBackColor = true;
            btnProtectFolderDelete.Click += new EventHandler(btnProtectFolderDelete_Click);
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(label22);
            groupBox1.Controls.Add(防護資料夾_新增);
            groupBox1.Controls.Add(label3);
            groupBox1.Controls.Add(ProtectionPathBtn);
            groupBox1.Controls.Add(ProtectionPathTxt);
            groupBox1.Font = new Font("微軟正黑體", 11.25F);
            groupBox1.ForeColor = Color.Black;
            groupBox1.Location = new Point(32, 17);
            groupBox1.Margin = new Padding(3, 2, 3, 2);
            groupBox1.Name = "groupBox1";
            groupBox1.Padding = new Padding(3, 2, 3, 2);
            groupBox1.Size = new Size(610, 118);
            groupBox1.TabIndex = 5;
            groupBox1.TabStop = false;
            groupBox1.Text = "防護資料夾";
            // 
            // label22
            // 
            label22.AutoSize = true;
            label22.Font = new Font("微軟正黑體", 9F);
            label22.ForeColor = Color.Red;
            label22.Location = new Point(175, 67);
            label22.Name = "label22";
            label22.Size = new Size(264, 16);
            label22.TabIndex = 17;
            label22.Text = "*不可為「根目錄、已選擇路徑之上層及子目錄」";
            // 
            // 防護資料夾_新增
            // 
            防護資料夾_新增.Font = new Font("微軟正黑體", 12F);
            防護資料夾_新增.ForeColor = Color.Black;
            防護資料夾_新增.Location = new Point(513, 79);
            防護資料夾_新增.Margin = new Padding(3, 2, 3, 2);
            防護資料夾_新增.Name = "防護資料夾_新增";
            防護資料夾_新增.Size = new Size(91, 35);
            防護資料夾_新增.TabIndex = 7;
            防護資料夾_新增.Text = "確定新增";
            防護資料夾_新增.UseVisualStyleBackColor = true;
            防護資料夾_新增.Click += new EventHandler(防護資料夾設定_新增_Click);
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(25, 41);
            label3.Name = "label3";
            label3.Size = new Size(144, 19);
            label3.TabIndex = 6;
            label3.Text = "選擇欲防護資料夾：";
            // 
            // ProtectionPathBtn
            // 
            ProtectionPathBtn.ForeColor = Color.Black;
            ProtectionPathBtn.Location = new Point(513, 38);
            ProtectionPathBtn.Margin = new Padding(3, 2, 3, 2);
            ProtectionPathBtn.Name = "ProtectionPathBtn";
            ProtectionPathBtn.Size = new Size(91, 27);
            ProtectionPathBtn.TabIndex = 5;
            ProtectionPathBtn.Text = "瀏覽...";
            ProtectionPathBtn.UseVisualStyleBackColor = true;
            ProtectionPathBtn.Click += new EventHandler(ProtectionPathBtn_Click);
            // 
            // ProtectionPathTxt
            // 
            ProtectionPathTxt.Location = new Point(175, 38);
            ProtectionPathTxt.Margin = new Padding(3, 2, 3, 2);
            ProtectionPathTxt.Name = "ProtectionPathTxt";
            ProtectionPathTxt.ReadOnly = true;
            ProtectionPathTxt.Size = new Size(332, 27);
            ProtectionPathTxt.TabIndex = 4;
            // 
            // ProtectFolderLV
            // 
            ProtectFolderLV.Location = new Point(32, 184);
            ProtectFolderLV.Margin = new Padding(3, 2, 3, 2);
            ProtectFolderLV.Name = "ProtectFolderLV";
            ProtectFolderLV.Size = new Size(610, 150);
            ProtectFolderLV.TabIndex = 4;
            ProtectFolderLV.UseCompatibleStateImageBehavior = false;
            ProtectFolderLV.SelectedIndexChanged += new EventHandler(ProtectFolderLV_SelectedIndexChanged);
            // 
            // tpCentralSync
            // 
            tpCentralSync.Controls.Add(lblSyncHint);
            tpCentralSync.Controls.Add(btnSyncSave);
            tpCentralSync.Controls.Add(chkSyncEnabled);
            tpCentralSync.Controls.Add(grpCentralSync);
            tpCentralSync.Location = new Point(4, 28);
            tpCentralSync.Margin = new Padding(3, 2, 3, 2);
            tpCentralSync.Name = "tpCentralSync";
            tpCentralSync.Padding = new Padding(3, 2, 3, 2);
            tpCentralSync.Size = new Size(695, 627);
            tpCentralSync.TabIndex = 8;
            tpCentralSync.Text = "中央同步";
            tpCentralSync.UseVisualStyleBackColor = true;
            // 
            // lblSyncHint
            // 
            lblSyncHint.AutoSize = true;
            lblSyncHint.ForeColor = Color.Gray;
            lblSyncHint.Location = new Point(33, 330);
            lblSyncHint.Name = "lblSyncHint";
            lblSyncHint.Size = new Size(400, 19);
            lblSyncHint.TabIndex = 3;
            lblSyncHint.Text = "設定會在下一個同步週期自動生效，不需重新啟動同步服務";
            // 
            // btnSyncSave
            // 
            btnSyncSave.Location = new Point(506, 372);
            btnSyncSave.Margin = new Padding(3, 2, 3, 2);
            btnSyncSave.Name = "btnSyncSave";
            btnSyncSave.Size = new Size(104, 40);
            btnSyncSave.TabIndex = 2;
            btnSyncSave.Text = "儲存";
            btnSyncSave.UseVisualStyleBackColor = true;
            btnSyncSave.Click += new EventHandler(btnSyncSave_Click);
            // 
            // chkSyncEnabled
            // 
            chkSyncEnabled.AutoSize = true;
            chkSyncEnabled.Location = new Point(37, 285);
            chkSyncEnabled.Margin = new Padding(3, 2, 3, 2);
            chkSyncEnabled.Name = "chkSyncEnabled";
            chkSyncEnabled.Size = new Size(180, 23);
            chkSyncEnabled.TabIndex = 1;
            chkSyncEnabled.Text = "啟用同步至中央伺服器";
            chkSyncEnabled.UseVisualStyleBackColor = true;
            // 
            // grpCentralSync
            // 
            grpCentralSync.Controls.Add(btnSyncTest);
            grpCentralSync.Controls.Add(lblSyncIntervalUnit);
            grpCentralSync.Controls.Add(numSyncInterval);
            grpCentralSync.Controls.Add(lblSyncInterval);
            grpCentralSync.Controls.Add(txtSyncApiKey);
            grpCentralSync.Controls.Add(lblSyncApiKey);
            grpCentralSync.Controls.Add(txtSyncApiUrl);
            grpCentralSync.Controls.Add(lblSyncApiUrl);
            grpCentralSync.Location = new Point(33, 32);
            grpCentralSync.Margin = new Padding(3, 2, 3, 2);
            grpCentralSync.Name = "grpCentralSync";
            grpCentralSync.Padding = new Padding(3, 2, 3, 2);
            grpCentralSync.Size = new Size(577, 230);
            grpCentralSync.TabIndex = 0;
            grpCentralSync.TabStop = false;
            grpCentralSync.Text = "中央伺服器連線";
            // 
            // btnSyncTest
            // 
            btnSyncTest.Location = new Point(440, 176);
            btnSyncTest.Margin = new Padding(3, 2, 3, 2);
            btnSyncTest.Name = "btnSyncTest";
            btnSyncTest.Size = new Size(104, 37);
            btnSyncTest.TabIndex = 7;
            btnSyncTest.Text = "測試連線";
            btnSyncTest.UseVisualStyleBackColor = true;
            btnSyncTest.Click += new EventHandler(btnSyncTest_Click);
            // 
            // lblSyncIntervalUnit
            // 
            lblSyncIntervalUnit.AutoSize = true;
            lblSyncIntervalUnit.Location = new Point(240, 141);
            lblSyncIntervalUnit.Name = "lblSyncIntervalUnit";
            lblSyncIntervalUnit.Size = new Size(40, 19);
            lblSyncIntervalUnit.TabIndex = 6;
            lblSyncIntervalUnit.Text = "分鐘";
            // 
            // numSyncInterval
            // 
            numSyncInterval.Location = new Point(128, 138);
            numSyncInterval.Margin = new Padding(3, 2, 3, 2);
            numSyncInterval.Maximum = new decimal(new int[] { 1440, 0, 0, 0 });
            numSyncInterval.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            numSyncInterval.Name = "numSyncInterval";
            numSyncInterval.Size = new Size(106, 26);
            numSyncInterval.TabIndex = 5;
            numSyncInterval.Value = new decimal(new int[] { 5, 0, 0, 0 });
            // 
            // lblSyncInterval
            // 
            lblSyncInterval.AutoSize = true;
            lblSyncInterval.Location = new Point(24, 141);
            lblSyncInterval.Name = "lblSyncInterval";
            lblSyncInterval.Size = new Size(84, 19);
            lblSyncInterval.TabIndex = 4;
            lblSyncInterval.Text = "同步間隔：";
            // 
            // txtSyncApiKey
            // 
            txtSyncApiKey.Location = new Point(128, 88);
            txtSyncApiKey.Margin = new Padding(3, 2, 3, 2);
            txtSyncApiKey.Name = "txtSyncApiKey";
            txtSyncApiKey.Size = new Size(416, 26);
            txtSyncApiKey.TabIndex = 3;
            txtSyncApiKey.UseSystemPasswordChar = true;
            // 
            // lblSyncApiKey
            // 
            lblSyncApiKey.AutoSize = true;
            lblSyncApiKey.Location = new Point(24, 91);
            lblSyncApiKey.Name = "lblSyncApiKey";
            lblSyncApiKey.Size = new Size(84, 19);
            lblSyncApiKey.TabIndex = 2;
            lblSyncApiKey.Text = "API 金鑰：";
            // 
            // txtSyncApiUrl
            // 
            txtSyncApiUrl.Location = new Point(128, 38);
            txtSyncApiUrl.Margin = new Padding(3, 2, 3, 2);
            txtSyncApiUrl.Name = "txtSyncApiUrl";
            txtSyncApiUrl.PlaceholderText = "https://your-central-server.com";
            txtSyncApiUrl.Size = new Size(416, 26);
            txtSyncApiUrl.TabIndex = 1;
            // 
            // lblSyncApiUrl
            // 
            lblSyncApiUrl.AutoSize = true;
            lblSyncApiUrl.Location = new Point(24, 41);
            lblSyncApiUrl.Name = "lblSyncApiUrl";
            lblSyncApiUrl.Size = new Size(84, 19);
            lblSyncApiUrl.TabIndex = 0;
            lblSyncApiUrl.Text = "API 網址：";
            // 
            // tabControl1
            // 
            tabControl1.Controls.Add(tabPage1);
            tabControl1.Controls.Add(tabPage2);
            tabControl1.Controls.Add(tabPage5);
            tabControl1.Controls.Add(tabPage3);
            tabControl1.Controls.Add(tabPage7);
            tabControl1.Controls.Add(tabPage4);
            tabControl1.Controls.Add(tabPage6);
            tabControl1.Controls.Add(tpCentralSync);
            tabControl1.Controls.Add(tabPage8);
            tabControl1.Font = new Font("Microsoft JhengHei UI", 11F);
            tabControl1.Location = new Point(35, 25);
            tabControl1.Margin = new Padding(3, 2, 3, 2);
            tabControl1.Name = "tabControl1";
            tabControl1.SelectedIndex = 0;
            tabControl1.Size = new Size(703, 659);
            tabControl1.TabIndex = 0;
            tabControl1.Tag = "";
            tabControl1.Selected += new TabControlEventHandler(Tabs_Selected);
            // 
            // SettingForm
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.White;
            ClientSize = new Size(741, 685);
            ControlBox = false;
            Controls.Add(tabControl1);
            FormBorderStyle = FormBorderStyle.None;
            Margin = new Padding(3, 2, 3, 2);
            Name = "SettingForm";
            Activated += new EventHandler(SettingForm_Activated);
            Load += new EventHandler(SettingForm_Load);
            tabPage8.ResumeLayout(false);
            tabPage8.PerformLayout();
            groupBox7.ResumeLayout(false);
            groupBox7.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)picShowPwd).EndInit();
            tabPage6.ResumeLayout(false);
            tabPage6.PerformLayout();
            tabPage4.ResumeLayout(false);
            groupBox2.ResumeLayout(false);
            groupBox2.PerformLayout();
            tabPage7.ResumeLayout(false);
            tabPage7.PerformLayout();
            groupBox5.ResumeLayout(false);
            groupBox5.PerformLayout();
            tabPage3.ResumeLayout(false);
            tabPage3.PerformLayout();
            tabPage2.ResumeLayout(false);
            groupBox3.ResumeLayout(false);
            groupBox3.PerformLayout();
            tabPage5.ResumeLayout(false);
            groupBox4.ResumeLayout(false);
            groupBox4.PerformLayout();
            tabPage1.ResumeLayout(false);
            tabPage1.PerformLayout();
            tabControl2.ResumeLayout(false);
            tpExcludeFolders.ResumeLayout(false);
            tpExcludeFolders.PerformLayout();
            tpExcludeFiles.ResumeLayout(false);
            tpExcludeFiles.PerformLayout();
            tpGlobal.ResumeLayout(false);
            tpGlobal.PerformLayout();
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            tpCentralSync.ResumeLayout(false);
            tpCentralSync.PerformLayout();
            grpCentralSync.ResumeLayout(false);
            grpCentralSync.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)numSyncInterval).EndInit();
            tabControl1.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
