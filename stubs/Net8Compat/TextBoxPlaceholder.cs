// Stands in for TextBox.PlaceholderText (WinForms .NET Core 3.0+): a grey label over the empty, unfocused box.
using System.Runtime.CompilerServices;
using System.Windows.Forms;

public static class TextBoxPlaceholder
{
    private static readonly ConditionalWeakTable<TextBox, Label> Labels = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Labels.TryGetValue(box, out var l) ? l.Text : "";
            set
            {
                var label = Labels.GetValue(box, Attach);
                label.Text = value ?? "";
                Update(box, label);
            }
        }
    }

    private static Label Attach(TextBox box)
    {
        var label = new Label { AutoSize = true, Location = new System.Drawing.Point(1, 1), ForeColor = System.Drawing.SystemColors.GrayText, Cursor = Cursors.IBeam };
        label.Click += (s, e) => box.Focus();
        box.TextChanged += (s, e) => Update(box, label);
        box.GotFocus += (s, e) => Update(box, label);
        box.LostFocus += (s, e) => Update(box, label);
        box.BackColorChanged += (s, e) => label.BackColor = box.BackColor;
        label.BackColor = box.BackColor;
        box.Controls.Add(label);
        return label;
    }

    private static void Update(TextBox box, Label label) =>
        label.Visible = label.Text.Length > 0 && box.TextLength == 0 && !box.Focused;
}
