/*
 * Rearranges the host-info tab into titled sections, then validates and saves its settings.
 * InitHostInfoTabLayout takes the designer's controls off groupBox5 and tabPage7 and relabels and
 * resizes them. It hands them in label/input/unit triples to Section, which wraps each group in a
 * GroupBox with a three-column grid, and stacks the sections, a right-aligned save row and a
 * filler row in one TableLayoutPanel on the tab. SaveHostInfoFromTab checks the adapter choice and
 * each text box in turn, stopping at the first failure, writes the parsed values back, and passes
 * them to _settingRepo.HostInfoSave. Two nested helpers sort ListView items by one column and
 * label DriveInfo items.
 */
using Dapper;
using EvnoRio;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Windows.Forms;
using ZoneEye.Module.Repositories;

namespace ZoneEye
{
    public partial class SettingForm : Form
    {
        /// <summary>
        /// 把『主機資訊』頁重新排成分區塊的表單：每個區塊一個標題（例如「網路流量量測」「Windows 事件檢視器」「告警門檻」），
        /// 區塊內是排齊的標籤 + 輸入欄 + 說明文字，最後一列的『儲存』按鈕靠右。
        /// 吞掉自己的例外：失敗就記錄錯誤、維持原本的擺放。
        /// 控件是從原本的 Designer（InitializeComponent）建出來的，這裡只搬進新的版面裡、不動它們的行為與事件處理。
        /// </summary>
        private void InitHostInfoTabLayout()
        {
            try
            {
                // Paired with ResumeLayout in the finally block, so layout resumes even when the
                // rearrangement throws part-way.
                tabPage7.SuspendLayout();

                // 網路配接器的標籤與下拉選單從原本的群組框移出，改放進分區塊。
                groupBox5.Controls.Remove(label18);
                // groupBox5 is removed from the tab below and never added to the new layout, so
                // these two controls are taken out first to keep them visible.
                groupBox5.Controls.Remove(AdapterCombo);

                // Every control here is taken off tabPage7 so the new layout panel can be its only
                // parent on the tab.
                System.Windows.Forms.Control[] toMove = new System.Windows.Forms.Control[]
                {
                    groupBox5,
                    label27, EventsCodeTxt,
                    label29, CPUThresholdTxt, label31,
                    label30, memoryThresholdTxt, label32,
                    lblNetworkHigh, networkHighThresholdTxt, lblNetworkHighUnit,
                    btnHostInfoSave,
                };
                foreach (System.Windows.Forms.Control c in toMove)
                    tabPage7.Controls.Remove(c);

                // 文案集中在這裡設定。
                label18.Text   = "網路配接器：";
                label27.Text   = "事件代碼：";
                label29.Text   = "CPU 使用率高於：";
                label30.Text   = "記憶體使用率高於：";
                lblNetworkHigh.Text  = "網路流量高於：";
                label31.Text   = "%（0～100；0 表示不告警）";
                label32.Text   = "%（0～100；0 表示不告警）";
                lblNetworkHighUnit.Text = "KB/s（上傳或下載任一邊；0 表示不告警）";

                // 配接器那列長文字放得下、數字輸入欄放 90px 就夠用（百分比最長 3 碼）。
                AdapterCombo.Width  = 440;
                EventsCodeTxt.Width = 440;
                // All three threshold boxes get the same width and right-aligned digits.
                foreach (System.Windows.Forms.TextBox tb in new[] { CPUThresholdTxt, memoryThresholdTxt, networkHighThresholdTxt })
                {
                    tb.Width     = 90;
                    tb.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
                }

                // ────────────────── 版面 ──────────────────
                System.Windows.Forms.TableLayoutPanel layout = new System.Windows.Forms.TableLayoutPanel
                {
                    Name          = "tlpHostInfo",
                    Dock          = System.Windows.Forms.DockStyle.Fill,
                    ColumnCount   = 1,
                    RowCount      = 5, // 三個區塊 + 按鈕列 + 最下方的彈性列（吃掉多餘高度、底部區塊不被拉開）
                    Padding       = new System.Windows.Forms.Padding(20, 16, 20, 12),
                    AutoScroll    = true,
                };
                layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
                // RowCount - 1 is 4, so rows 0–3 (three sections and the save row) size to
                // content. Styles are added in row order because RowStyles[i] applies to row i.
                for (int r = 0; r < layout.RowCount - 1; r++)
                    layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize)); // 區塊與按鈕都用『優選大小』排
                // The last row, index 4, stays empty and takes all leftover height.
                layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));

                // 各區塊的垂直次序：網路流量量測 → Windows 事件檢視器 → 告警門檻。
                layout.Controls.Add(Section("網路流量量測",
                    "ZoneEyeLogs 服務量測這張網卡的上傳與下載流量，用於主機紀錄與下方的「網路流量高於」告警。",
                    (label18, AdapterCombo, null)), 0, 0);
                // A null unit leaves column 2 of that row empty.
                layout.Controls.Add(Section("Windows 事件檢視器",
                    "追蹤事件檢視器中這些代碼的「警告」與「錯誤」事件；多個代碼以逗號分隔，例如 1309,1000。留空表示不追蹤。",
                    (label27, EventsCodeTxt, null)), 0, 1);
                layout.Controls.Add(Section("告警門檻（超過時寄送告警信）",
                    "數值可輸入全形，儲存時會自動轉成半形；超出範圍會提示，不會存檔。",
                    (label29, CPUThresholdTxt, label31),
                    (label30, memoryThresholdTxt, label32),
                    (lblNetworkHigh, networkHighThresholdTxt, lblNetworkHighUnit)), 0, 2);

                // 儲存按鈕靠右。
                System.Windows.Forms.FlowLayoutPanel saveRow = new System.Windows.Forms.FlowLayoutPanel
                {
                    FlowDirection  = System.Windows.Forms.FlowDirection.RightToLeft,
                    AutoSize       = true,
                    AutoSizeMode   = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                    Anchor         = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Top,
                    WrapContents   = false,
                    Margin         = new System.Windows.Forms.Padding(0, 4, 0, 0),
                };
                // A zero right margin keeps the button's right edge flush with the sections above.
                btnHostInfoSave.Margin = new System.Windows.Forms.Padding(3, 3, 0, 3);
                saveRow.Controls.Add(btnHostInfoSave);
                // Row 3 is the save row. Row 4 is left empty as the filler.
                layout.Controls.Add(saveRow, 0, 3);

                // Tab 順序依視覺順序重排。
                int tab = 0;
                // TabIndex runs 0 to 5 in this list's order, top to bottom.
                foreach (System.Windows.Forms.Control c in new System.Windows.Forms.Control[]
                {
                    AdapterCombo, EventsCodeTxt, CPUThresholdTxt, memoryThresholdTxt, networkHighThresholdTxt, btnHostInfoSave,
                })
                    c.TabIndex = tab++;

                tabPage7.Controls.Add(layout);
            }
            catch (Exception ex)
            {
                // The inner try/catch keeps a failing logger from throwing out of the outer catch.
                try { EvnoRio.Logger.ErrLog("主機資訊頁重新排版失敗，維持原本擺放：" + ex.Message, "GUI"); } catch { }
            }
            finally
            {
                // Passing true makes the suspended layout run now.
                tabPage7.ResumeLayout(true);
            }
        }

        // /region 區塊元件
        private static readonly System.Drawing.Color HintColor = System.Drawing.Color.FromArgb(110, 110, 110);

        /// <summary>一個分區塊（群組框）：標題 + 排齊的「標籤 · 輸入欄 · 說明」列 + 區塊結尾的說明文字。</summary>
        private static System.Windows.Forms.GroupBox Section(string title, string hint,
            params (System.Windows.Forms.Label label, System.Windows.Forms.Control input, System.Windows.Forms.Label unit)[] rows)
        {
            // AutoSize with GrowAndShrink makes the box fit its grid. The left and right anchors
            // stretch it across the layout's single column.
            System.Windows.Forms.GroupBox box = new System.Windows.Forms.GroupBox
            {
                Text        = title,
                AutoSize    = true,
                AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                Anchor      = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Top,
                Padding     = new System.Windows.Forms.Padding(12, 8, 12, 10),
                Margin      = new System.Windows.Forms.Padding(0, 0, 0, 14),
            };

            System.Windows.Forms.TableLayoutPanel tlp = new System.Windows.Forms.TableLayoutPanel
            {
                Dock        = System.Windows.Forms.DockStyle.Top,
                AutoSize    = true,
                AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
            };
            tlp.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F)); // 標籤欄：夠放「CPU 使用率高於：」
            tlp.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));        // 數字輸入欄
            tlp.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));  // 說明文字佔滿剩下的寬度

            // After the loop, row equals rows.Length, which is the hint's row. For example, three
            // tuples fill rows 0–2 and the hint goes in row 3.
            int row = 0;
            foreach (var (label, input, unit) in rows)
            {
                tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
                label.AutoSize = true;
                // The label is right-anchored in its 150px column so its text sits next to the
                // input.
                label.Anchor   = System.Windows.Forms.AnchorStyles.Right;
                label.Margin   = new System.Windows.Forms.Padding(0, 6, 4, 6);
                input.Anchor   = System.Windows.Forms.AnchorStyles.Left;
                input.Margin   = new System.Windows.Forms.Padding(0, 4, 6, 4);
                tlp.Controls.Add(label, 0, row);
                tlp.Controls.Add(input, 1, row);
                // Rows without a unit leave column 2 empty.
                if (unit != null)
                {
                    unit.AutoSize = true;
                    unit.Anchor   = System.Windows.Forms.AnchorStyles.Left;
                    unit.Margin   = new System.Windows.Forms.Padding(0, 6, 0, 6);
                    tlp.Controls.Add(unit, 2, row);
                }
                row++;
            }

            // Style for the extra hint row added after the loop.
            tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            System.Windows.Forms.Label hintLabel = new System.Windows.Forms.Label
            {
                Text      = hint,
                AutoSize  = true,
                MaximumSize = new System.Drawing.Size(600, 0), // 超過 600px 自動換行
                ForeColor = HintColor,
                Margin   = new System.Windows.Forms.Padding(0, 4, 0, 0),
            };
            tlp.Controls.Add(hintLabel, 0, row);
            // Spanning all three columns lets the hint start at the label column's left edge
            // instead of wrapping inside 150px.
            tlp.SetColumnSpan(hintLabel, 3);

            box.Controls.Add(tlp);
            return box;
        }
        // /endregion 區塊元件

        private void SaveHostInfoFromTab()
        {
            // 存檔前先校驗：下拉選單空白或數值不合法就提示、焦點回到該欄、『不存檔』。
            if (AdapterCombo.SelectedItem == null)
            {
                // The adapter must be chosen before any text field is checked. The method returns
                // without saving.
                MessageBox.Show("請選擇「網路配接器」。", "主機資訊", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                AdapterCombo.Focus();
                return;
            }
            string normalizedIds;
            string validationError;
            // The fields are checked in a fixed order: event codes, CPU, memory, then network. The
            // first failure shows its message, focuses that box and returns, so later fields go
            // unchecked and nothing is saved.
            if (!HostInfoInput.TryParseEventIds(EventsCodeTxt.Text, out normalizedIds, out validationError))
            {
                ShowHostInfoInputError(validationError, EventsCodeTxt);
                return;
            }
            int cpu, memory, networkKBps;
            if (!HostInfoInput.TryParsePercent(CPUThresholdTxt.Text, "CPU 使用率高於", out cpu, out validationError))
            {
                ShowHostInfoInputError(validationError, CPUThresholdTxt);
                return;
            }
            if (!HostInfoInput.TryParsePercent(memoryThresholdTxt.Text, "記憶體使用率高於", out memory, out validationError))
            {
                ShowHostInfoInputError(validationError, memoryThresholdTxt);
                return;
            }
            if (!HostInfoInput.TryParseNetworkKBps(networkHighThresholdTxt.Text, out networkKBps, out validationError))
            {
                ShowHostInfoInputError(validationError, networkHighThresholdTxt);
                return;
            }
            // 校驗通過才把正規化後的值寫回畫面。
            EventsCodeTxt.Text          = normalizedIds;
            // Each box now shows the parsed integer's ToString form in place of what was typed.
            CPUThresholdTxt.Text        = cpu.ToString();
            memoryThresholdTxt.Text     = memory.ToString();
            networkHighThresholdTxt.Text = networkKBps.ToString();

            // The trailing nulls leave dbType, direction and size unset, plus precision and scale
            // for the int overload. The names are the keys HostInfoSave receives.
            DynamicParameters param = new DynamicParameters();
            // The selected item object itself is passed, not the combo's display text.
            param.Add("NetAdapter", AdapterCombo.SelectedItem, null, null, null);
            param.Add("EventsCode", normalizedIds, null, null, null);
            param.Add("CpuThreshold", cpu, null, null, null, null, null);
            param.Add("MemoryThreshold", memory, null, null, null, null, null);
            param.Add("NetworkHighThresholdKBps", networkKBps, null, null, null, null, null);
            // There is no catch here, so an exception from HostInfoSave leaves this method and the
            // success box is not shown.
            _settingRepo.HostInfoSave(param);
            MessageBox.Show("儲存成功!");
        }

        private static void ShowHostInfoInputError(string message, TextBox box)
        {
            // Focus and then SelectAll, so the user's next keystrokes replace the rejected value.
            MessageBox.Show(message, "主機資訊", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            box.Focus();
            box.SelectAll();
        }
        /// <summary>
        /// Compares two ListViewItems by the text of sub-item col using string.Compare. Descending
        /// order swaps the arguments. Both objects must be ListViewItems with a sub-item at index
        /// col, or the cast or index throws.
        /// </summary>
        public class ListViewItemComparer : IComparer
        {
            private int col;
            private bool bAsc;
            public ListViewItemComparer()
            {
                // The parameterless constructor leaves bAsc false, so it sorts column 0 in
                // descending order.
                col = 0;
            }
            public ListViewItemComparer(int column, bool b)
            {
                col = column;
                bAsc = b;
            }
            public int Compare(object x, object y)
            {
                // Swapping x and y reverses the sign, so one comparison serves both directions.
                if(bAsc)
                    return string.Compare(((ListViewItem)x).SubItems[col].Text, ((ListViewItem)y).SubItems[col].Text);
                else
                    return string.Compare(((ListViewItem)y).SubItems[col].Text, ((ListViewItem)x).SubItems[col].Text);
            }
        }
        /// <summary>
        /// Wraps a DriveInfo with display text. ToString returns DisplayText, so a control that
        /// shows items through ToString displays that text, and Value keeps the drive.
        /// </summary>
        public class DriveInfoDisplay
        {
            public string DisplayText { get; set; }
            public DriveInfo Value { get; set; } = null;
            public override string ToString()
            {
                return DisplayText;
            }
        }
    }
}
