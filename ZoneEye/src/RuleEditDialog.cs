/*
 * Shows a modal form that creates or edits one keyword-check rule and returns the edited values
 * through Result. The constructor builds the controls. It then copies an existing rule into them,
 * or picks defaults for a new one, and syncs the prefilter box to the chosen type. OnOk checks the
 * required fields and, for Regex rules, the pattern syntax before it builds a new
 * DbKeywordCheckRule. Result stays null unless OK succeeds, so callers should read it only after
 * an OK dialog result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EvnoRio.Repositories;

namespace ZoneEye
{
    // ==================== 規則編輯 ====================
    internal class RuleEditDialog : Form
    {
        /// <summary>
        /// Zero marks a new rule. It picks the window title and is copied unchanged into Result, so
        /// the caller can tell an insert from an update.
        /// </summary>
        private readonly int _ruleId;
        /// <summary>
        /// The form has no control for this value, so it passes through from the edited rule
        /// untouched, or is Local for a new one.
        /// </summary>
        private readonly string _source;
        private TextBox txtName, txtPattern, txtPrefilter;
        private ComboBox cboType, cboCategory;
        private CheckBox chkEnabled;
        private Label lblPrefilterHint;
        public DbKeywordCheckRule Result { get; private set; }

        public RuleEditDialog(DbKeywordCheckRule rule)
        {
            _ruleId = rule?.RuleId ?? 0;
            _source = rule?.Source ?? "Local";
            // BuildUi has to run first because it creates the controls that the rule's values are
            // copied into.
            BuildUi();
            if (rule != null)
            {
                txtName.Text = rule.RuleName;
                // If RuleType or Category is not one of the listed items, the combo box can be
                // left with no selection, and OnOk then falls back to Keyword or Tamper.
                cboType.SelectedItem = rule.RuleType;
                cboCategory.SelectedItem = rule.Category;
                txtPattern.Text = rule.Pattern;
                txtPrefilter.Text = rule.SqlPrefilter;
                chkEnabled.Checked = rule.IsEnabled;
            }
            else { cboType.SelectedIndex = 0; cboCategory.SelectedIndex = 0; chkEnabled.Checked = true; }
            // Called explicitly because assigning a value does not always raise
            // SelectedIndexChanged, for example when the stored type matches no item. Without this
            // call the prefilter box could stay in its default enabled state.
            UpdatePrefilterState();
        }

        private void BuildUi()
        {
            Text = _ruleId > 0 ? "編輯檢查規則" : "新增檢查規則";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(560, 360);
            Font = new Font("Microsoft JhengHei UI", 10f);

            // Seven rows hold the name, type, category, pattern, pattern hint, prefilter and
            // prefilter hint. Column 0 holds labels at a fixed 110 pixels and column 1 takes the
            // remaining width.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7, Padding = new Padding(14) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Controls.Add(layout);

            layout.Controls.Add(new Label { Text = "規則名稱", Anchor = AnchorStyles.Left, AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, 0);
            txtName = new TextBox { Dock = DockStyle.Fill };
            layout.Controls.Add(txtName, 1, 0);

            layout.Controls.Add(new Label { Text = "型別", Anchor = AnchorStyles.Left, AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, 1);
            cboType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            cboType.Items.AddRange(new object[] { "Keyword", "Regex" });
            // Changing the type enables or disables the prefilter box immediately.
            cboType.SelectedIndexChanged += (s, e) => UpdatePrefilterState();
            layout.Controls.Add(cboType, 1, 1);

            layout.Controls.Add(new Label { Text = "分類", Anchor = AnchorStyles.Left, AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, 2);
            cboCategory = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            cboCategory.Items.AddRange(new object[] { "Tamper", "PII" });
            layout.Controls.Add(cboCategory, 1, 2);

            layout.Controls.Add(new Label { Text = "樣式", Anchor = AnchorStyles.Left, AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, 3);
            txtPattern = new TextBox { Dock = DockStyle.Fill };
            layout.Controls.Add(txtPattern, 1, 3);
            layout.Controls.Add(new Label { Text = "Keyword＝關鍵字字串；Regex＝.NET 正則式", ForeColor = Color.Gray, AutoSize = true, Margin = new Padding(3, 0, 3, 3) }, 1, 4);

            layout.Controls.Add(new Label { Text = "SQL 粗篩", Anchor = AnchorStyles.Left, AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, 5);
            txtPrefilter = new TextBox { Dock = DockStyle.Fill };
            layout.Controls.Add(txtPrefilter, 1, 5);
            lblPrefilterHint = new Label { Text = "僅 Regex 需填：SQL 端 LIKE 粗篩樣式（含%萬用字元），空則全量掃描（效能差）", ForeColor = Color.Gray, AutoSize = true, Margin = new Padding(3, 0, 3, 3) };
            layout.Controls.Add(lblPrefilterHint, 1, 6);

            chkEnabled = new CheckBox { Text = "啟用此規則", AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
            // The right-to-left flow puts Cancel at the far right, OK to its left, and the enable
            // checkbox after them.
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 52, Padding = new Padding(10) };
            // OK has no DialogResult of its own, so the form stays open until OnOk sets one. A
            // failed validation simply returns and leaves the user editing.
            var btnOk = new Button { Text = "確定", AutoSize = false, Size = new Size(90, 30), Margin = new Padding(6, 0, 0, 0) };
            var btnCancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = false, Size = new Size(90, 30), Margin = new Padding(6, 0, 0, 0) };
            btnOk.Click += OnOk;
            bottom.Controls.Add(btnCancel);
            bottom.Controls.Add(btnOk);
            bottom.Controls.Add(chkEnabled);
            // The Fill table was added before this Bottom panel, so WinForms docks the panel first
            // and the table occupies only the space above it.
            Controls.Add(bottom);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        private void UpdatePrefilterState()
        {
            // Only the Regex type uses the SQL LIKE prefilter. For Keyword the box is disabled and
            // its hint is greyed lighter, but any text already in it is kept until OnOk discards
            // it.
            bool isRegex = cboType.SelectedItem?.ToString() == "Regex";
            txtPrefilter.Enabled = isRegex;
            lblPrefilterHint.ForeColor = isRegex ? Color.Gray : Color.LightGray;
        }

        private void OnOk(object sender, EventArgs e)
        {
            // A name or pattern made only of whitespace counts as empty.
            if (string.IsNullOrWhiteSpace(txtName.Text) || string.IsNullOrWhiteSpace(txtPattern.Text))
            { MessageBox.Show("規則名稱與樣式為必填", "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (cboType.SelectedItem?.ToString() == "Regex")
            {
                // Matching against an empty string forces the pattern to be parsed, so a syntax
                // error surfaces here as an exception and blocks saving.
                try { _ = System.Text.RegularExpressions.Regex.Match("", txtPattern.Text); }
                catch (Exception ex) { MessageBox.Show("正則語法錯誤：" + ex.Message, "提示訊息", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            }
            // The name and prefilter are trimmed, but the pattern is kept as typed because leading
            // or trailing spaces can be part of a keyword or regex. For a Keyword rule the
            // prefilter is stored as an empty string, whatever the box contains.
            Result = new DbKeywordCheckRule
            {
                RuleId = _ruleId,
                RuleName = txtName.Text.Trim(),
                RuleType = cboType.SelectedItem?.ToString() ?? "Keyword",
                Category = cboCategory.SelectedItem?.ToString() ?? "Tamper",
                Pattern = txtPattern.Text,
                SqlPrefilter = cboType.SelectedItem?.ToString() == "Regex" ? txtPrefilter.Text.Trim() : "",
                Source = _source,
                IsEnabled = chkEnabled.Checked
            };
            // Setting DialogResult closes the modal form and reports OK to the caller.
            DialogResult = DialogResult.OK;
        }
    }
}
