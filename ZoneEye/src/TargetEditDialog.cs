/*
 * Shows a modal form that adds or edits one database target to be checked and returns the edited
 * values through Result. The constructor builds the controls, using AddRow for the plain text
 * rows, and then copies an existing target's fields into them. OnOk requires server, database and
 * user before it builds a new DbKeywordCheckTarget and closes with OK. On cancel or failed
 * validation, Result stays null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EvnoRio.Repositories;

namespace ZoneEye
{
    internal class TargetEditDialog : Form
    {
        /// <summary>
        /// Zero marks a new target. It drives the title and passes through to Result, so the caller
        /// can tell an insert from an update.
        /// </summary>
        private readonly int _targetId;
        private ComboBox cboDbType;
        private TextBox txtServer, txtDatabase, txtUser, txtPassword, txtExclude;
        private CheckBox chkEnabled;

        public DbKeywordCheckTarget Result { get; private set; }

        public TargetEditDialog(DbKeywordCheckTarget target)
        {
            _targetId = target?.TargetId ?? 0;
            // BuildUi must run first because it creates the controls filled below. A new target
            // keeps the defaults BuildUi sets: MSSQL, and enabled.
            BuildUi();
            if (target != null)
            {
                // MSSQL is the only listed type. If the stored DbType is not that item the box may
                // not show it, and OnOk falls back to MSSQL when nothing is selected.
                cboDbType.SelectedItem = target.DbType;
                txtServer.Text = target.TargetServer;
                txtDatabase.Text = target.TargetDatabase;
                txtUser.Text = target.TargetUser;
                txtPassword.Text = target.TargetPassword;
                txtExclude.Text = target.ExcludeTables;
                chkEnabled.Checked = target.IsEnabled;
            }
        }

        private void BuildUi()
        {
            Text = _targetId > 0 ? "編輯檢查目標" : "新增檢查目標";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(560, 380);
            Font = new Font("Microsoft JhengHei UI", 10f);

            // Eight rows hold the type, server, database, user, password, exclude list, its hint
            // and the enable checkbox.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 8, Padding = new Padding(14) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Controls.Add(layout);

            layout.Controls.Add(new Label { Text = "資料庫類型", Anchor = AnchorStyles.Left, AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, 0);
            cboDbType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            cboDbType.Items.Add("MSSQL");
            cboDbType.SelectedIndex = 0;
            layout.Controls.Add(cboDbType, 1, 0);

            txtServer = AddRow(layout, 1, "伺服器", "如 DBSERVER01\\SQLEXPRESS 或 192.168.1.10,1433");
            txtDatabase = AddRow(layout, 2, "資料庫", "如 SampleDB");
            txtUser = AddRow(layout, 3, "帳號", "建議使用唯讀帳號（db_datareader）");
            txtPassword = AddRow(layout, 4, "密碼", "");
            // This only masks the typed characters; OnOk stores the password exactly as entered,
            // without trimming.
            txtPassword.UseSystemPasswordChar = true;

            layout.Controls.Add(new Label { Text = "排除資料表", Anchor = AnchorStyles.Left, AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, 5);
            // Multiline, so a long semicolon-separated exclude list can wrap and scroll.
            txtExclude = new TextBox { Dock = DockStyle.Fill, Multiline = true, Height = 60, ScrollBars = ScrollBars.Vertical };
            layout.Controls.Add(txtExclude, 1, 5);
            layout.Controls.Add(new Label { Text = "（多個以分號; 分隔，支援 schema.table 或純表名）", ForeColor = Color.Gray, AutoSize = true, Margin = new Padding(3, 0, 3, 3) }, 1, 6);

            chkEnabled = new CheckBox { Text = "啟用此目標", Checked = true, AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
            layout.Controls.Add(chkEnabled, 1, 7);

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 52, Padding = new Padding(10) };
            // DialogResult.None stops Enter or a click from closing the form before OnOk has
            // validated the input.
            var btnOk = new Button { Text = "確定", DialogResult = DialogResult.None, AutoSize = false, Size = new Size(90, 30), Margin = new Padding(6, 0, 0, 0) };
            var btnCancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = false, Size = new Size(90, 30), Margin = new Padding(6, 0, 0, 0) };
            btnOk.Click += OnOk;
            bottom.Controls.Add(btnCancel);
            bottom.Controls.Add(btnOk);
            // Added after the Fill table, so this panel is docked first and the table fills what
            // is left.
            Controls.Add(bottom);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Puts a label in column 0 and a filling text box in column 1 of the given row, then
        /// returns the box so the caller can keep a reference. An empty placeholder shows no hint
        /// text.
        /// </summary>
        private static TextBox AddRow(TableLayoutPanel layout, int row, string label, string placeholder)
        {
            layout.Controls.Add(new Label { Text = label, Anchor = AnchorStyles.Left, AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, row);
            var tb = new TextBox { Dock = DockStyle.Fill, PlaceholderText = placeholder };
            layout.Controls.Add(tb, 1, row);
            return tb;
        }

        private void OnOk(object sender, EventArgs e)
        {
            // The password may be left empty; only the other three connection fields are required.
            if (string.IsNullOrWhiteSpace(txtServer.Text) || string.IsNullOrWhiteSpace(txtDatabase.Text) || string.IsNullOrWhiteSpace(txtUser.Text))
            { MessageBox.Show("伺服器、資料庫、帳號為必填", "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Every text field except the password is trimmed. The exclude list is stored as the
            // raw semicolon-separated text and is not split here.
            Result = new DbKeywordCheckTarget
            {
                TargetId = _targetId,
                DbType = cboDbType.SelectedItem?.ToString() ?? "MSSQL",
                TargetServer = txtServer.Text.Trim(),
                TargetDatabase = txtDatabase.Text.Trim(),
                TargetUser = txtUser.Text.Trim(),
                TargetPassword = txtPassword.Text,
                ExcludeTables = txtExclude.Text.Trim(),
                IsEnabled = chkEnabled.Checked
            };
            // Setting DialogResult closes the modal form and signals the caller to read Result.
            DialogResult = DialogResult.OK;
        }
    }
}
