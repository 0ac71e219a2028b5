/*
 * Draws one conversation as a clickable 72 px row. It shows a photo avatar or a generated one, the
 * name, a last-message preview, a relative time and an unread badge. Hover state repaints the
 * background, and a click raises Opened. An optional async load can fetch the avatar image; once
 * it arrives, the next paint draws the photo instead of the generated avatar.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
namespace IxvaLio.UI;

internal sealed class ConvRow : UserControl
{
    private readonly Conv _conv;
    private Image _avatarImg;
    private bool _hover;

    /// <summary>
    /// Does nothing when there is no avatar URL. Each call creates its own HttpClient with a 12
    /// second timeout. On success it keeps the decoded image and calls Invalidate so the row
    /// repaints with the photo.
    /// </summary>
    private async Task LoadAvatarAsync()
    {
        if (string.IsNullOrEmpty(_conv.AvatarUrl)) return;
        try
        {
            // Any URL that does not start with "http" is treated as a server-relative path and
            // prefixed with a fixed host.
            var url = _conv.AvatarUrl.StartsWith("http") ? _conv.AvatarUrl : "https://im.app.example" + _conv.AvatarUrl;
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            var data = await client.GetByteArrayAsync(url);
            // The stream is left open: the image reads from it for as long as it lives.
            var ms = new MemoryStream(data);
            _avatarImg = Image.FromStream(ms);
            Invalidate();
        }
        catch { /* 头像加载失败就用字母头像 */ }
    }
    public event EventHandler Opened;

    public ConvRow(Conv conv)
    {
        _conv = conv;
        Height = 72;
        Dock = DockStyle.Top;
        DoubleBuffered = true;
        Cursor = Cursors.Hand;
        Margin = Padding.Empty;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnClick(EventArgs e) { Opened?.Invoke(this, EventArgs.Empty); base.OnClick(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(_hover ? Theme.BgChat : Theme.BgList);

        var avatar = new Rectangle(14, (Height - 46) / 2, 46, 46);
        if (_avatarImg != null)
        {
            // Clipping to an ellipse makes the square photo appear round. The previous clip is
            // restored so the text drawn afterwards is not cut to the avatar circle.
            using var gp = new System.Drawing.Drawing2D.GraphicsPath();
            gp.AddEllipse(avatar);
            var oldClip = g.Clip;
            g.SetClip(gp);
            g.DrawImage(_avatarImg, avatar);
            g.Clip = oldClip;
        }
        else
        {
            Theme.DrawAvatar(g, avatar, _conv.Name, _conv.Id);
        }

        // The name stops 72 px short of the right edge to leave room for the time column, which
        // spans Width − 68 to Width − 12.
        var nameRect = new Rectangle(72, 13, Width - 72 - 72, 20);
        TextRenderer.DrawText(g, _conv.Name, Theme.FontName, nameRect, Theme.Text, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        // The preview runs to 16 px from the right edge. The unread badge is painted later in the
        // same band, so it draws over the end of the preview.
        var previewRect = new Rectangle(72, 37, Width - 72 - 16, 18);
        TextRenderer.DrawText(g, _conv.LastText, Theme.FontSmall, previewRect, Theme.Sub, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        // 右上时间
        var timeRect = new Rectangle(Width - 68, 13, 56, 16);
        TextRenderer.DrawText(g, Theme.TimeText(_conv.LastAt), Theme.FontSmall, timeRect, Theme.Sub,
            TextFormatFlags.Right | TextFormatFlags.NoPrefix);

        // 未读徽章（右下角，圆角矩形）
        if (_conv.Unread > 0)
        {
            // Counts above 99 show as "99+". The badge width is the text width plus 8, but never
            // less than 18. For example, "5" measuring 8 px gives max(18, 16) = 18, and the badge
            // is right-aligned 16 px from the edge.
            string unreadText = _conv.Unread > 99 ? "99+" : _conv.Unread.ToString();
            var tw = TextRenderer.MeasureText(unreadText, Theme.FontSmall);
            int bw = Math.Max(18, tw.Width + 8);
            var badge = new Rectangle(Width - 16 - bw, 36, bw, 17);
            Theme.DrawRounded(g, badge, 8, Theme.Badge);
            TextRenderer.DrawText(g, unreadText, Theme.FontSmall, badge, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
// The separator starts at x = 72, in line with the text column.
using (var line = new Pen(Theme.Line))
            g.DrawLine(line, 72, Height - 1, Width, Height - 1);
    }
}
