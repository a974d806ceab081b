/*
 * Pairs a hidden value with display text for ComboBox items; ToString returns Text, which is what
 * the list shows and what FindStringExact matches.
 */
using System.Windows.Forms;

namespace ZoneEye.Module
{
    public class ComboBoxItem
    {
        public string Value { get; set; }
        public string Text { get; set; }

        public ComboBoxItem(string value, string text)
        {
            Value = value;
            Text = text;
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
