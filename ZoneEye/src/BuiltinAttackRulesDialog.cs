/*
 * A modal settings dialog over the built-in attack rules. It reads the global switch and the
 * per-rule overrides from the repository, and shows every rule with a check box. Save writes the
 * switch plus the full id-to-checked map back in one call.
 */
using EvnoRio.DbKeyword;
using EvnoRio.Repositories;

namespace ZoneEye;

/// <summary>
/// 內建攻擊特徵設定：整體開關與逐條啟用／停用，存入 DbKeywordAttackRuleSetting。
/// </summary>
public sealed class BuiltinAttackRulesDialog : Form
{
    private readonly DbKeywordCheckConfigRepository _repo;
    private readonly CheckBox chkEnabled = new() { Text = "啟用內建攻擊特徵檢查", AutoSize = true, Dock = DockStyle.Top };
    private readonly ListView lv = new() { View = View.Details, CheckBoxes = true, FullRowSelect = true, Dock = DockStyle.Fill };

    public BuiltinAttackRulesDialog(DbKeywordCheckConfigRepository repo)
    {
        _repo = repo;
        Text = "內建攻擊特徵設定";
        Size = new Size(720, 480);
        StartPosition = FormStartPosition.CenterParent;
        lv.Columns.Add("編號", 140);
        lv.Columns.Add("名稱", 260);
        lv.Columns.Add("嚴重度", 70);
        lv.Columns.Add("說明", 220);

        var btnOk = new Button { Text = "儲存", DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
        btnOk.Click += (s, e) => Save();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        buttons.Controls.Add(btnCancel);
        buttons.Controls.Add(btnOk);
        // The Fill list is added before the Top and Bottom docked controls. Those controls then
        // claim their edges first, and the list takes the space that remains.
        Controls.Add(lv);
        Controls.Add(chkEnabled);
        Controls.Add(buttons);
        AcceptButton = btnOk;
        CancelButton = btnCancel;
        LoadRules();
    }

    private void LoadRules()
    {
        chkEnabled.Checked = _repo.GetSetting().BuiltinAttackEnabled;
        var overrides = _repo.GetAttackRuleOverrides();
        foreach (var rule in BuiltinAttackRules.All)
        {
            var item = new ListViewItem(new[] { rule.Id, rule.Name, rule.Severity, rule.Description }) { Tag = rule.Id };
            // A stored override for the rule id wins; otherwise the rule's own default decides.
            item.Checked = overrides.TryGetValue(rule.Id, out var on) ? on : rule.DefaultEnabled;
            lv.Items.Add(item);
        }
    }

    private void Save()
    {
        // Every listed rule is written, not only the changed ones. Tag holds the rule id.
        var enabled = lv.Items.Cast<ListViewItem>().ToDictionary(i => (string)i.Tag, i => i.Checked);
        try
        {
            _repo.SaveAttackSettings(chkEnabled.Checked, enabled);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "儲存失敗：" + ex.Message, "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The Save button has already set DialogResult to OK. Resetting it to None keeps the
            // dialog open after a failed save.
            DialogResult = DialogResult.None;
        }
    }
}
