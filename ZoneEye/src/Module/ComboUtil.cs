/*
 * Static helpers that treat a ComboBox's items as ComboBoxItem value/text pairs: they fill the
 * items from a DataTable, select or remove one by value, and read the selected one back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Forms;
using System.Data;

namespace ZoneEye.Module
{
    public class ComboUtil
    {
        public static void SetItemValue(ComboBox cbo, string value)
        {
            // SingleOrDefault throws if two items share the same Value, and Cast throws if any
            // item is not a ComboBoxItem.
            var item = cbo.Items.Cast<ComboBoxItem>().SingleOrDefault(i => i.Value.Equals(value));
            if (item != null)
            {
                // Selection goes through the text, so when two items share the same Text the first
                // of them is selected, which may not be the item matched by value.
                cbo.SelectedIndex = cbo.FindStringExact(item.Text);
            }
            else
            {
                cbo.SelectedIndex = -1;
            }
        }
        public static ComboBoxItem GetItem(ComboBox cbo)
        {
            // With nothing selected the caller gets an empty-value item, not null; the overload
            // taking an index returns null for a negative index instead.
            ComboBoxItem item = new ComboBoxItem("", "");
            if (cbo.SelectedIndex > -1)
            {
                item = cbo.Items[cbo.SelectedIndex] as ComboBoxItem;
            }
            return item;
        }
        public static ComboBoxItem GetItem(ComboBox cbo, int index)
        {
            ComboBoxItem item = null;
            if (index > -1)
            {
                item = cbo.Items[index] as ComboBoxItem;
            }
            return item;
        }
        public static void RemoveItem(ComboBox cbo, string value)
        {
            var item = cbo.Items.Cast<ComboBoxItem>().SingleOrDefault(i => i.Value.Equals(value));
            cbo.Items.Remove(item);
        }
        /// <summary>
        /// 將 data table 繫結到 ComboBox
        /// </summary>
        /// <param name="cbo">ComboBox</param>
        /// <param name="dt">Data Table</param>
        /// <param name="valueColumn">dt 中作為值的欄位</param>
        /// <param name="textColumn">dt 中作為顯示文字的欄位</param>
        public static void BindTableToDDL(ComboBox cbo, System.Data.DataTable dt, string valueColumn, string textColumn, bool addEmpty)
        {
            cbo.Items.Clear();
            if (addEmpty)
            {
                cbo.Items.Add(new ComboBoxItem("", ""));
            }
            foreach (DataRow dr in dt.Rows)
            {
                // A DBNull cell turns into an empty string through ToString.
                cbo.Items.Add(new ComboBoxItem(dr[valueColumn].ToString(), dr[textColumn].ToString()));
            }
            if (cbo.Items.Count > 0)
            {
                // When addEmpty is true this selects the blank entry.
                cbo.SelectedIndex = 0;
            }
        }
    }
}
