namespace ZoneEye
{
    partial class YMonitor
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            panel1 = new System.Windows.Forms.Panel();
            lbl_ProtectStatus = new System.Windows.Forms.Label();
            ProtectStatus_Btn = new System.Windows.Forms.Button();
            lbl_BelteNorStatus = new System.Windows.Forms.Label();
            StartBelteNorBtn = new System.Windows.Forms.Button();
            lbl_BelteNorLogs = new System.Windows.Forms.Label();
            BelteNorLogs_Btn = new System.Windows.Forms.Button();
            label1 = new System.Windows.Forms.Label();
            TopNLV = new System.Windows.Forms.ListView();
            label5 = new System.Windows.Forms.Label();
            LicenseInfo = new System.Windows.Forms.Label();
            IntegrityLV = new System.Windows.Forms.ListView();
            fileSystemWatcher1 = new System.IO.FileSystemWatcher();
            label2 = new System.Windows.Forms.Label();
            LblLicenseTitle = new System.Windows.Forms.Label();
            Drivepanel = new System.Windows.Forms.Panel();
            panel2 = new System.Windows.Forms.Panel();
            labelFreeSpace = new System.Windows.Forms.Label();
            labelUsedSpace = new System.Windows.Forms.Label();
            progressBarDiskSpace = new System.Windows.Forms.ProgressBar();
            labelTotalSpace = new System.Windows.Forms.Label();
            panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)fileSystemWatcher1).BeginInit();
            panel2.SuspendLayout();
            SuspendLayout();
            // 
            // panel1
            // 
            panel1.BackColor = System.Drawing.Color.FromArgb(250, 250, 250);
            panel1.Controls.Add(lbl_ProtectStatus);
            panel1.Controls.Add(ProtectStatus_Btn);
            panel1.Controls.Add(lbl_BelteNorStatus);
            panel1.Controls.Add(StartBelteNorBtn);
            panel1.Location = new System.Drawing.Point(49, 33);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(448, 121);
            panel1.TabIndex = 0;
            // 
            // lbl_ProtectStatus
            // 
            lbl_ProtectStatus.AutoSize = true;
            lbl_ProtectStatus.Font = new System.Drawing.Font("微軟正黑體", 12F);
            lbl_ProtectStatus.ForeColor = System.Drawing.Color.Blue;
            lbl_ProtectStatus.Location = new System.Drawing.Point(14, 20);
            lbl_ProtectStatus.Name = "lbl_ProtectStatus";
            lbl_ProtectStatus.Size = new System.Drawing.Size(89, 20);
            lbl_ProtectStatus.TabIndex = 1;
            lbl_ProtectStatus.Text = "完整性驗證";
            // 
            // ProtectStatus_Btn
            // 
            ProtectStatus_Btn.Location = new System.Drawing.Point(314, 13);
            ProtectStatus_Btn.Name = "ProtectStatus_Btn";
            ProtectStatus_Btn.Size = new System.Drawing.Size(110, 36);
            ProtectStatus_Btn.TabIndex = 13;
            ProtectStatus_Btn.Text = "啟用/關閉";
            ProtectStatus_Btn.UseVisualStyleBackColor = true;
            ProtectStatus_Btn.Click += new System.EventHandler(ProtectStatus_Btn_Click);
            // 
            // lbl_BelteNorStatus
            // 
            lbl_BelteNorStatus.AutoSize = true;
            lbl_BelteNorStatus.Font = new System.Drawing.Font("微軟正黑體", 12F);
            lbl_BelteNorStatus.ForeColor = System.Drawing.Color.Blue;
            lbl_BelteNorStatus.Location = new System.Drawing.Point(14, 77);
            lbl_BelteNorStatus.Name = "lbl_BelteNorStatus";
            lbl_BelteNorStatus.Size = new System.Drawing.Size(105, 20);
            lbl_BelteNorStatus.TabIndex = 16;
            lbl_BelteNorStatus.Text = "檔案即時監控";
            // 
            // StartBelteNorBtn
            // 
            StartBelteNorBtn.Location = new System.Drawing.Point(314, 70);
            StartBelteNorBtn.Name = "StartBelteNorBtn";
            StartBelteNorBtn.Size = new System.Drawing.Size(110, 36);
            StartBelteNorBtn.TabIndex = 10;
            StartBelteNorBtn.Text = "啟用/關閉";
            StartBelteNorBtn.UseVisualStyleBackColor = true;
            StartBelteNorBtn.Click += new System.EventHandler(StartBelteNorBtn_Click);
            // 
            // lbl_BelteNorLogs
            // 
            lbl_BelteNorLogs.AutoSize = true;
            lbl_BelteNorLogs.Font = new System.Drawing.Font("微軟正黑體", 12F);
            lbl_BelteNorLogs.ForeColor = System.Drawing.Color.Blue;
            lbl_BelteNorLogs.Location = new System.Drawing.Point(487, 570);
            lbl_BelteNorLogs.Name = "lbl_BelteNorLogs";
            lbl_BelteNorLogs.Size = new System.Drawing.Size(73, 20);
            lbl_BelteNorLogs.TabIndex = 18;
            lbl_BelteNorLogs.Text = "主機資訊";
            lbl_BelteNorLogs.Visible = false;
            // 
            // BelteNorLogs_Btn
            // 
            BelteNorLogs_Btn.Location = new System.Drawing.Point(566, 565);
            BelteNorLogs_Btn.Name = "BelteNorLogs_Btn";
            BelteNorLogs_Btn.Size = new System.Drawing.Size(110, 33);
            BelteNorLogs_Btn.TabIndex = 17;
            BelteNorLogs_Btn.Text = "啟用/關閉";
            BelteNorLogs_Btn.UseVisualStyleBackColor = true;
            BelteNorLogs_Btn.Visible = false;
            BelteNorLogs_Btn.Click += new System.EventHandler(BelteNorLogs_Btn_Click);
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new System.Drawing.Font("微軟正黑體", 12F, System.Drawing.FontStyle.Bold);
            label1.ForeColor = System.Drawing.Color.FromArgb(80, 80, 80);
            label1.Location = new System.Drawing.Point(48, 9);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(74, 21);
            label1.TabIndex = 0;
            label1.Text = "防護狀態";
            // 
            // TopNLV
            // 
            TopNLV.Location = new System.Drawing.Point(49, 400);
            TopNLV.Name = "TopNLV";
            TopNLV.Size = new System.Drawing.Size(705, 150);
            TopNLV.TabIndex = 7;
            TopNLV.UseCompatibleStateImageBehavior = false;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Font = new System.Drawing.Font("微軟正黑體", 12F, System.Drawing.FontStyle.Bold);
            label5.ForeColor = System.Drawing.Color.FromArgb(80, 80, 80);
            label5.Location = new System.Drawing.Point(48, 376);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(202, 21);
            label5.TabIndex = 9;
            label5.Text = "即時監控異常紀錄(近10筆)";
            // 
            // LicenseInfo
            // 
            LicenseInfo.AutoSize = true;
            LicenseInfo.Font = new System.Drawing.Font("Microsoft JhengHei UI", 12F);
            LicenseInfo.Location = new System.Drawing.Point(162, 602);
            LicenseInfo.Name = "LicenseInfo";
            LicenseInfo.Size = new System.Drawing.Size(89, 20);
            LicenseInfo.TabIndex = 11;
            LicenseInfo.Text = "無授權資料";
            // 
            // IntegrityLV
            // 
            IntegrityLV.Location = new System.Drawing.Point(49, 204);
            IntegrityLV.Name = "IntegrityLV";
            IntegrityLV.Size = new System.Drawing.Size(705, 150);
            IntegrityLV.TabIndex = 12;
            IntegrityLV.UseCompatibleStateImageBehavior = false;
            // 
            // fileSystemWatcher1
            // 
            fileSystemWatcher1.EnableRaisingEvents = true;
            fileSystemWatcher1.SynchronizingObject = this;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Font = new System.Drawing.Font("微軟正黑體", 12F, System.Drawing.FontStyle.Bold);
            label2.ForeColor = System.Drawing.Color.FromArgb(80, 80, 80);
            label2.Location = new System.Drawing.Point(48, 180);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(186, 21);
            label2.TabIndex = 13;
            label2.Text = "完整性驗證紀錄(近10筆)";
            // 
            // LblLicenseTitle
            // 
            LblLicenseTitle.AutoSize = true;
            LblLicenseTitle.Font = new System.Drawing.Font("Microsoft JhengHei UI", 12F);
            LblLicenseTitle.Location = new System.Drawing.Point(49, 602);
            LblLicenseTitle.Name = "LblLicenseTitle";
            LblLicenseTitle.Size = new System.Drawing.Size(121, 20);
            LblLicenseTitle.TabIndex = 14;
            LblLicenseTitle.Text = "產品授權資訊：";
            // 
            // Drivepanel
            // 
            Drivepanel.BackColor = System.Drawing.Color.AliceBlue;
            Drivepanel.Location = new System.Drawing.Point(519, 625);
            Drivepanel.Name = "Drivepanel";
            Drivepanel.Size = new System.Drawing.Size(235, 121);
            Drivepanel.TabIndex = 16;
            // 
            // panel2
            // 
            panel2.BackColor = System.Drawing.Color.AliceBlue;
            panel2.Controls.Add(labelFreeSpace);
            panel2.Controls.Add(labelUsedSpace);
            panel2.Controls.Add(progressBarDiskSpace);
            panel2.Controls.Add(labelTotalSpace);
            panel2.Location = new System.Drawing.Point(49, 625);
            panel2.Name = "panel2";
            panel2.Size = new System.Drawing.Size(447, 121);
            panel2.TabIndex = 18;
            // 
            // labelFreeSpace
            // 
            labelFreeSpace.AutoSize = true;
            labelFreeSpace.Font = new System.Drawing.Font("微軟正黑體", 8.25F);
            labelFreeSpace.Location = new System.Drawing.Point(323, 69);
            labelFreeSpace.Name = "labelFreeSpace";
            labelFreeSpace.Size = new System.Drawing.Size(22, 15);
            labelFreeSpace.TabIndex = 20;
            labelFreeSpace.Text = "---";
            // 
            // labelUsedSpace
            // 
            labelUsedSpace.AutoSize = true;
            labelUsedSpace.Font = new System.Drawing.Font("微軟正黑體", 8.25F);
            labelUsedSpace.Location = new System.Drawing.Point(153, 69);
            labelUsedSpace.Name = "labelUsedSpace";
            labelUsedSpace.Size = new System.Drawing.Size(22, 15);
            labelUsedSpace.TabIndex = 19;
            labelUsedSpace.Text = "---";
            // 
            // progressBarDiskSpace
            // 
            progressBarDiskSpace.Location = new System.Drawing.Point(14, 33);
            progressBarDiskSpace.Name = "progressBarDiskSpace";
            progressBarDiskSpace.Size = new System.Drawing.Size(405, 23);
            progressBarDiskSpace.TabIndex = 18;
            // 
            // labelTotalSpace
            // 
            labelTotalSpace.AutoSize = true;
            labelTotalSpace.Font = new System.Drawing.Font("微軟正黑體", 8.25F);
            labelTotalSpace.Location = new System.Drawing.Point(14, 69);
            labelTotalSpace.Name = "labelTotalSpace";
            labelTotalSpace.Size = new System.Drawing.Size(22, 15);
            labelTotalSpace.TabIndex = 0;
            labelTotalSpace.Text = "---";
            // 
            // YMonitor
            // 
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            AutoScroll = true;
            BackColor = System.Drawing.Color.White;
            ClientSize = new System.Drawing.Size(824, 768);
            ControlBox = false;
            Controls.Add(lbl_BelteNorLogs);
            Controls.Add(LicenseInfo);
            Controls.Add(BelteNorLogs_Btn);
            Controls.Add(panel2);
            Controls.Add(Drivepanel);
            Controls.Add(LblLicenseTitle);
            Controls.Add(label2);
            Controls.Add(IntegrityLV);
            Controls.Add(label5);
            Controls.Add(TopNLV);
            Controls.Add(label1);
            Controls.Add(panel1);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            Name = "YMonitor";
            Activated += new System.EventHandler(YMonitor_Activated);
            Load += new System.EventHandler(YMonitor_Load);
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)fileSystemWatcher1).EndInit();
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lbl_ProtectStatus;
        private System.Windows.Forms.ListView TopNLV;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Button StartBelteNorBtn;
        private System.Windows.Forms.Label LicenseInfo;
        private System.Windows.Forms.ListView IntegrityLV;
        private System.Windows.Forms.Label lbl_BelteNorStatus;
        private System.Windows.Forms.Button ProtectStatus_Btn;
        private System.IO.FileSystemWatcher fileSystemWatcher1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label LblLicenseTitle;
        private System.Windows.Forms.Panel Drivepanel;
        private System.Windows.Forms.Button BelteNorLogs_Btn;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label labelTotalSpace;
        private System.Windows.Forms.ProgressBar progressBarDiskSpace;
        private System.Windows.Forms.Label labelFreeSpace;
        private System.Windows.Forms.Label labelUsedSpace;
        private System.Windows.Forms.Label lbl_BelteNorLogs;
    }
}
