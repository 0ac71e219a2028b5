/*
 * Draws one contact as a clickable row, 64 px high and docked to the top of its parent. Hovering
 * changes the background colour, and painting shows an avatar, the name, a secondary line and a
 * bottom separator. A click raises Opened so the owner can react.
 */
using System.Windows.Forms;
namespace IxvaLio.UI;

internal sealed class ContactRow : UserControl
{
    private readonly Contact _contact;
    private bool _hover;

    public event EventHandler Opened;

    public ContactRow(Contact contact)
    {
        _contact = contact;
        Height = 64;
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

        // The 44 px avatar is centred vertically: (64 − 44) / 2 = 10 px from the top. Both text
        // lines start at x = 70 and are Width − 86 wide, which leaves a 16 px right margin.
        var avatar = new Rectangle(14, (Height - 44) / 2, 44, 44);
        Theme.DrawAvatar(g, avatar, _contact.Name, _contact.UserId);

        TextRenderer.DrawText(g, _contact.Name, Theme.FontUI, new Rectangle(70, 12, Width - 86, 20), Theme.Text, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, _contact.Sub, Theme.FontSmall, new Rectangle(70, 34, Width - 86, 16), Theme.Sub, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        // The separator starts at x = 70, so it runs under the text and not under the avatar.
        using (var line = new Pen(Theme.Line))
            g.DrawLine(line, 70, Height - 1, Width, Height - 1);
    }
}
