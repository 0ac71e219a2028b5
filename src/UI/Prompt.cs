namespace IxvaLio.UI;

/// <summary>简单输入框：每个字段一个带标签的文本框，确定 / 取消。</summary>
static class Prompt
{
    /// <summary>确定时返回输入的值（同时放在 values 里）；取消时返回 null。</summary>
    public static string[]? Show(string title, (string label, string value)[] fields, out string[] values)
    {
        using var form = new Form
        {
            Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent, Font = Theme.FontUI,
            ClientSize = new Size(380, 24 + fields.Length * 60 + 48),
        };
        var boxes = new TextBox[fields.Length];
        for (int i = 0; i < fields.Length; i++)
        {
            form.Controls.Add(new Label { Text = fields[i].label, Bounds = new Rectangle(16, 14 + i * 60, 348, 20), ForeColor = Theme.Sub });
            boxes[i] = new TextBox { Text = fields[i].value, Bounds = new Rectangle(16, 36 + i * 60, 348, 28) };
            form.Controls.Add(boxes[i]);
        }
        int y = form.ClientSize.Height - 44;
        var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Bounds = new Rectangle(190, y, 80, 32) };
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(284, y, 80, 32) };
        form.Controls.AddRange(new Control[] { ok, cancel });
        form.AcceptButton = ok; form.CancelButton = cancel;
        if (form.ShowDialog() != DialogResult.OK) { values = new string[0]; return null; }
        values = boxes.Select(b => b.Text).ToArray();
        return values;
    }
}
