/*
 * Draws a vertical navigation rail entirely by hand: the current user's avatar at the top and
 * three icon buttons below, with the Active index marked by a rounded dark pill. Clicks are
 * hit-tested against the same rectangles used for painting and raised as ProfileClicked or
 * NavSelected with the button index. A click neither changes Active nor repaints the panel.
 * ProfileAvatar draws the same avatar style over its whole bounds from its Id and DisplayName.
 */
namespace IxvaLio.UI;

// Left navigation rail: a square user avatar pinned to the top, then the
// stack of icon nav buttons (Chats / Contacts / Me).
internal sealed class RailPanel : Panel
{
    /// <summary>
    /// Raised with the index 0, 1 or 2 of the clicked button, in _labels order.
    /// </summary>
    public event EventHandler<int>? NavSelected;

    public event EventHandler? ProfileClicked;

    /// <summary>
    /// Setting this does not repaint, so a change appears on the next paint.
    /// </summary>
    public int Active { get; set; } = 0;

    /// <summary>
    /// The labels are not drawn; only their count sets how many buttons are hit-tested and painted.
    /// </summary>
    private readonly string[] _labels = { "聊天", "通讯录", "我" };

    public RailPanel()
    {
        DoubleBuffered = true;
        BackColor = Theme.BgRail;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Buttons are 44 px squares stepping 58 px down from y = 96; index 2 spans y 212 to 256.
    /// </summary>
    private Rectangle NavRect(int index) => new(12, 96 + index * 58, 44, 44);

    private Rectangle AvatarRect => new(14, 16, 40, 40);

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // The avatar is tested first and each match returns, so a click fires at most one event;
        // clicks outside every rectangle reach the base handler.
        if (AvatarRect.Contains(e.Location)) { ProfileClicked?.Invoke(this, EventArgs.Empty); return; }
        for (int i = 0; i < _labels.Length; i++)
            if (NavRect(i).Contains(e.Location)) { NavSelected?.Invoke(this, i); return; }
        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Theme.BgRail);

        // Nickname and id are read from App.Current on each paint, so a changed nickname appears
        // once the rail repaints.
        Theme.DrawAvatar(g, AvatarRect, App.Current.Nickname, App.Current.Uid);

        for (int i = 0; i < _labels.Length; i++)
        {
            var r = NavRect(i);
            if (i == Active)
            {
                using var pill = new SolidBrush(Color.FromArgb(70, 70, 70));
                using var path = Theme.Rounded(r, 12);
                g.FillPath(pill, path);
            }
            using var iconBrush = new SolidBrush(i == Active ? Color.White : Color.FromArgb(170, 170, 170));
            var iconRect = new Rectangle(r.X + 10, r.Y + 8, 24, 24);
            // Icons are chosen by position, so reordering _labels would not reorder the drawings.
            switch (i)
            {
                case 0: // chat bubble
                    g.FillEllipse(iconBrush, iconRect);
                    // The bubble's hollow is a smaller ellipse filled in the rail colour over the
                    // solid circle.
                    using (var inner = new SolidBrush(Theme.BgRail))
                        g.FillEllipse(inner, new Rectangle(iconRect.X + 4, iconRect.Y + 6, 12, 9));
                    break;
                case 1: // contacts
                    g.FillEllipse(iconBrush, new Rectangle(iconRect.X + 3, iconRect.Y + 2, 8, 8));
                    g.FillEllipse(iconBrush, new Rectangle(iconRect.X + 13, iconRect.Y + 2, 8, 8));
                    g.FillRectangle(iconBrush, new Rectangle(iconRect.X + 2, iconRect.Y + 12, 20, 8));
                    break;
                default: // me — person
                    g.FillEllipse(iconBrush, new Rectangle(iconRect.X + 6, iconRect.Y + 2, 12, 12));
                    g.FillRectangle(iconBrush, new Rectangle(iconRect.X + 3, iconRect.Y + 15, 18, 7));
                    break;
            }
        }
        base.OnPaint(e);
    }
}

// Avatar filling the whole control.
internal sealed class ProfileAvatar : Control
{
    public long Id { get; set; }

    public string DisplayName { get; set; } = "";

    public ProfileAvatar() { DoubleBuffered = true; }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Uses the whole client area, so the avatar scales with the control's size.
        Theme.DrawAvatar(e.Graphics, new Rectangle(0, 0, Width, Height), DisplayName, Id);
    }
}
