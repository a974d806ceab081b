namespace ZoneEye {
    partial class LoginForm {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
            lbPwd = new System.Windows.Forms.Label();
            txbPwd = new System.Windows.Forms.TextBox();
            btnLogin = new System.Windows.Forms.Button();
            timer1 = new System.Windows.Forms.Timer(components);
            label1 = new System.Windows.Forms.Label();
            SuspendLayout();
            // 
            // lbPwd
            // 
            lbPwd.AutoSize = true;
            lbPwd.Font = new System.Drawing.Font("Microsoft JhengHei UI", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 136);
            lbPwd.Location = new System.Drawing.Point(135, 27);
            lbPwd.Name = "lbPwd";
            lbPwd.Size = new System.Drawing.Size(97, 24);
            lbPwd.TabIndex = 0;
            lbPwd.Text = "Welcome";
            // 
            // txbPwd
            // 
            txbPwd.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            txbPwd.Font = new System.Drawing.Font("Microsoft JhengHei UI", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 136);
            txbPwd.Location = new System.Drawing.Point(75, 95);
            txbPwd.MaxLength = 64;
            txbPwd.Name = "txbPwd";
            txbPwd.PasswordChar = '*';
            txbPwd.PlaceholderText = "請輸入密碼";
            txbPwd.Size = new System.Drawing.Size(231, 27);
            txbPwd.TabIndex = 1;
            // 
            // btnLogin
            // 
            btnLogin.Font = new System.Drawing.Font("Microsoft JhengHei UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 136);
            btnLogin.Location = new System.Drawing.Point(126, 142);
            btnLogin.Name = "btnLogin";
            btnLogin.Size = new System.Drawing.Size(119, 36);
            btnLogin.TabIndex = 2;
            btnLogin.Text = "登入";
            btnLogin.UseVisualStyleBackColor = true;
            btnLogin.Click += btnLogin_Click;
            // 
            // label1
            // 
            label1.Font = new System.Drawing.Font("Microsoft JhengHei UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 136);
            label1.Location = new System.Drawing.Point(117, 51);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(137, 31);
            label1.TabIndex = 3;
            label1.Text = "請輸入您的管理密碼";
            label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // LoginForm
            // 
            AcceptButton = btnLogin;
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(378, 264);
            Controls.Add(label1);
            Controls.Add(btnLogin);
            Controls.Add(txbPwd);
            Controls.Add(lbPwd);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "LoginForm";
            Text = "登入";
            FormClosed += LoginForm_FormClosed;
            Load += LoginForm_Load;
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lbPwd;
        private System.Windows.Forms.TextBox txbPwd;
        private System.Windows.Forms.Button btnLogin;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Label label1;
    }
}
