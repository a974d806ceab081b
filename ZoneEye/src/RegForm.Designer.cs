using System.ComponentModel;

namespace ZoneEye;

partial class RegForm
{
    /// <summary>
    ///  Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    ///  Clean up any resources being used.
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

    /// <summary>
    ///  Required method for Designer support - do not modify
    ///  the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.ProductSNTxt = new System.Windows.Forms.TextBox();
        this.button1 = new System.Windows.Forms.Button();
        this.AuthDateTxt = new System.Windows.Forms.TextBox();
        this.ActionCodeTxt = new System.Windows.Forms.TextBox();
        this.button2 = new System.Windows.Forms.Button();
        this.label1 = new System.Windows.Forms.Label();
        this.label2 = new System.Windows.Forms.Label();
        this.label3 = new System.Windows.Forms.Label();
        this.timer1 = new System.Windows.Forms.Timer(this.components);
        this.label4 = new System.Windows.Forms.Label();
        this.AuthDayRdo1 = new System.Windows.Forms.RadioButton();
        this.AuthDayRdo2 = new System.Windows.Forms.RadioButton();
        this.AuthDayRdo3 = new System.Windows.Forms.RadioButton();
        this.AuthDayTxt = new System.Windows.Forms.TextBox();
        this.button3 = new System.Windows.Forms.Button();
        this.SuspendLayout();
        // 
        // ProductSNTxt
        // 
        this.ProductSNTxt.Location = new System.Drawing.Point(77, 24);
        this.ProductSNTxt.Name = "ProductSNTxt";
        this.ProductSNTxt.Size = new System.Drawing.Size(404, 23);
        this.ProductSNTxt.TabIndex = 0;
        // 
        // button1
        // 
        this.button1.Location = new System.Drawing.Point(374, 165);
        this.button1.Name = "button1";
        this.button1.Size = new System.Drawing.Size(118, 23);
        this.button1.TabIndex = 1;
        this.button1.Text = "取得產品啟動碼";
        this.button1.UseVisualStyleBackColor = true;
        this.button1.Visible = false;
        this.button1.Click += new System.EventHandler(this.button1_Click);
        // 
        // AuthDateTxt
        // 
        this.AuthDateTxt.Location = new System.Drawing.Point(88, 129);
        this.AuthDateTxt.Name = "AuthDateTxt";
        this.AuthDateTxt.Size = new System.Drawing.Size(403, 23);
        this.AuthDateTxt.TabIndex = 2;
        this.AuthDateTxt.Visible = false;
        // 
        // ActionCodeTxt
        // 
        this.ActionCodeTxt.Location = new System.Drawing.Point(77, 58);
        this.ActionCodeTxt.Name = "ActionCodeTxt";
        this.ActionCodeTxt.Size = new System.Drawing.Size(404, 23);
        this.ActionCodeTxt.TabIndex = 3;
        // 
        // button2
        // 
        this.button2.Font = new System.Drawing.Font("Microsoft JhengHei UI", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.button2.Location = new System.Drawing.Point(387, 87);
        this.button2.Name = "button2";
        this.button2.Size = new System.Drawing.Size(94, 39);
        this.button2.TabIndex = 4;
        this.button2.Text = "立即授權";
        this.button2.UseVisualStyleBackColor = true;
        this.button2.Click += new System.EventHandler(this.button2_Click);
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(17, 27);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(55, 15);
        this.label1.TabIndex = 5;
        this.label1.Text = "產品序號";
        // 
        // label2
        // 
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(27, 132);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(55, 15);
        this.label2.TabIndex = 6;
        this.label2.Text = "授權日期";
        this.label2.Visible = false;
        // 
        // label3
        // 
        this.label3.AutoSize = true;
        this.label3.Location = new System.Drawing.Point(27, 63);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(43, 15);
        this.label3.TabIndex = 7;
        this.label3.Text = "啟動碼";
        // 
        // timer1
        // 
        this.timer1.Enabled = true;
        this.timer1.Interval = 30000;
        this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
        // 
        // label4
        // 
        this.label4.AutoSize = true;
        this.label4.Location = new System.Drawing.Point(27, 169);
        this.label4.Name = "label4";
        this.label4.Size = new System.Drawing.Size(55, 15);
        this.label4.TabIndex = 8;
        this.label4.Text = "授權內容";
        this.label4.Visible = false;
        // 
        // AuthDayRdo1
        // 
        this.AuthDayRdo1.AutoSize = true;
        this.AuthDayRdo1.Checked = true;
        this.AuthDayRdo1.Location = new System.Drawing.Point(91, 169);
        this.AuthDayRdo1.Name = "AuthDayRdo1";
        this.AuthDayRdo1.Size = new System.Drawing.Size(44, 19);
        this.AuthDayRdo1.TabIndex = 9;
        this.AuthDayRdo1.TabStop = true;
        this.AuthDayRdo1.Text = "1年";
        this.AuthDayRdo1.UseVisualStyleBackColor = true;
        this.AuthDayRdo1.Visible = false;
        this.AuthDayRdo1.CheckedChanged += new System.EventHandler(this.AuthDayRdo1_CheckedChanged);
        // 
        // AuthDayRdo2
        // 
        this.AuthDayRdo2.AutoSize = true;
        this.AuthDayRdo2.Location = new System.Drawing.Point(152, 169);
        this.AuthDayRdo2.Name = "AuthDayRdo2";
        this.AuthDayRdo2.Size = new System.Drawing.Size(61, 19);
        this.AuthDayRdo2.TabIndex = 10;
        this.AuthDayRdo2.Text = "試用期";
        this.AuthDayRdo2.UseVisualStyleBackColor = true;
        this.AuthDayRdo2.Visible = false;
        // 
        // AuthDayRdo3
        // 
        this.AuthDayRdo3.AutoSize = true;
        this.AuthDayRdo3.Location = new System.Drawing.Point(236, 169);
        this.AuthDayRdo3.Name = "AuthDayRdo3";
        this.AuthDayRdo3.Size = new System.Drawing.Size(49, 19);
        this.AuthDayRdo3.TabIndex = 11;
        this.AuthDayRdo3.Text = "其它";
        this.AuthDayRdo3.UseVisualStyleBackColor = true;
        this.AuthDayRdo3.Visible = false;
        this.AuthDayRdo3.CheckedChanged += new System.EventHandler(this.AuthDayRdo3_CheckedChanged);
        // 
        // AuthDayTxt
        // 
        this.AuthDayTxt.Location = new System.Drawing.Point(301, 166);
        this.AuthDayTxt.Name = "AuthDayTxt";
        this.AuthDayTxt.Size = new System.Drawing.Size(58, 23);
        this.AuthDayTxt.TabIndex = 12;
        this.AuthDayTxt.Visible = false;
        // 
        // button3
        // 
        this.button3.Location = new System.Drawing.Point(77, 87);
        this.button3.Name = "button3";
        this.button3.Size = new System.Drawing.Size(102, 36);
        this.button3.TabIndex = 13;
        this.button3.Text = "下載機器碼檔案";
        this.button3.UseVisualStyleBackColor = true;
        this.button3.Click += new System.EventHandler(this.button3_Click);
        // 
        // RegForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(503, 191);
        this.Controls.Add(this.button3);
        this.Controls.Add(this.AuthDayTxt);
        this.Controls.Add(this.AuthDayRdo3);
        this.Controls.Add(this.AuthDayRdo2);
        this.Controls.Add(this.AuthDayRdo1);
        this.Controls.Add(this.label4);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.label1);
        this.Controls.Add(this.button2);
        this.Controls.Add(this.ActionCodeTxt);
        this.Controls.Add(this.AuthDateTxt);
        this.Controls.Add(this.button1);
        this.Controls.Add(this.ProductSNTxt);
        this.Name = "RegForm";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "產品授權註冊";
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    private System.Windows.Forms.TextBox ProductSNTxt;
    private System.Windows.Forms.Button button1;
    private System.Windows.Forms.TextBox AuthDateTxt;
    private System.Windows.Forms.TextBox ActionCodeTxt;
    private System.Windows.Forms.Button button2;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.Timer timer1;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.RadioButton AuthDayRdo1;
    private System.Windows.Forms.RadioButton AuthDayRdo2;
    private System.Windows.Forms.RadioButton AuthDayRdo3;
    private System.Windows.Forms.TextBox AuthDayTxt;
    private System.Windows.Forms.Button button3;
}
