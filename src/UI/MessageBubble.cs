/*
 * Draws one chat message as a rounded bubble sized to its wrapped text. Other people's messages
 * are offset to leave a column for an optional avatar. The constructor fixes the control's size
 * from a text measurement, and OnPaint measures again to lay out the bubble, tint it by sender and
 * outline it when Selected.
 */
using System.Windows.Forms;
namespace IxvaLio.UI;

internal sealed class MessageBubble : Control
{
    private readonly Message _message;
    public MessageBubble(Message message, bool showAvatar)
    {
        _message = message;
        ShowAvatar = showAvatar;
        DoubleBuffered = true;
        // Text wraps at 420 px, and the bubble adds 24 px of horizontal padding, clamped to
        // 60–440. For example, text measuring 100×20 gives bw = 124 and bh = max(36, 40) = 40.
        // That makes Height 48, and Width 180 for others or 136 for one's own message.
        var tw = TextRenderer.MeasureText(message.Display, Theme.FontMsg, new Size(420, int.MaxValue), TextFormatFlags.WordBreak);
        int bw = Math.Min(440, Math.Max(60, tw.Width + 24));
        int bh = Math.Max(36, tw.Height + 20);
        Height = bh + 8;
        // 44 is the 36 px avatar plus an 8 px gap, and it matches bubbleX for other people's
        // messages, which keep the column whether or not the avatar is shown.
        Width = (message.Mine ? 0 : 44) + bw + 12;
    }

    public bool ShowAvatar { get; set; }
    public bool Selected { get; set; }

    /// <summary>
    /// Recomputed on every read from the message text, using the same 420 px wrap and 60–440 clamp
    /// as the constructor.
    /// </summary>
    public int BubbleWidth
    {
        get
        {
            var tw = TextRenderer.MeasureText(_message.Display, Theme.FontMsg, new Size(420, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            return Math.Min(440, Math.Max(60, tw.Width + 24));
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // A plain Control cannot clear to transparent (it shows black), so the chat background is used.
        g.Clear(Parent?.BackColor ?? Theme.BgChat);

        int bw = BubbleWidth;
        // The height is measured at the final inner width (bw − 24), so it matches the rectangle
        // the text is actually drawn into. It is at least 36 px.
        int bh = Math.Max(36, TextRenderer.MeasureText(_message.Display, Theme.FontMsg, new Size(bw - 24, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 20);

        // 头像（仅对方消息显示）
        if (!_message.Mine && ShowAvatar)
        {
            var av = new Rectangle(0, 0, 36, 36);
            Theme.DrawAvatar(g, av, _message.FromName, _message.FromId);
        }

        int bubbleX = _message.Mine ? 0 : 44;
        var bubble = new Rectangle(bubbleX, 4, bw, bh);
        Theme.DrawRounded(g, bubble, 10, _message.Mine ? Theme.BubbleSelf : Theme.BubbleOther);

        // The selection outline is a plain 2 px rectangle over the bubble's bounds, not a rounded
        // shape.
        if (Selected)
        {
            using var pen = new Pen(Theme.Green, 2);
            g.DrawRectangle(pen, bubble);
        }

        // The 12 px side and 8 px top insets match the 24 px width padding and roughly the 20 px
        // height padding used in the size calculations.
        var textRect = new Rectangle(bubble.X + 12, bubble.Y + 8, bubble.Width - 24, bubble.Height - 16);
        TextRenderer.DrawText(g, _message.Display, Theme.FontMsg, textRect, Theme.Text, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
    }
}
