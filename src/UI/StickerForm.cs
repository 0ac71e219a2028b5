namespace IxvaLio.UI;

/// <summary>表情包选择：列出程序目录 Stickers 文件夹里的 PNG，点击一个即选中并关闭。</summary>
internal sealed class StickerForm : Form
{
    public string SelectedFile { get; private set; } = "";

    public StickerForm()
    {
        Text = "表情包";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(420, 360);
        Font = Theme.FontUI;
        BackColor = Theme.BgList;
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(8) };
        var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Stickers");
        var files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.png").OrderBy(f => f).ToArray() : new string[0];
        foreach (var file in files)
        {
            var pic = new PictureBox { Size = new Size(80, 80), SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand, BackColor = Theme.Card, Margin = new Padding(6), Tag = file };
            try { pic.Image = Image.FromFile(file); } catch { }
            pic.Click += (_, _) => { SelectedFile = file; DialogResult = DialogResult.OK; Close(); };
            flow.Controls.Add(pic);
        }
        if (files.Length == 0) flow.Controls.Add(new Label { Text = "没有可用的表情包", AutoSize = true, ForeColor = Theme.Sub });
        Controls.Add(flow);
    }
}
