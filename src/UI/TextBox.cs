namespace IxvaLio.UI;

/// <summary>net48 的 TextBox 没有 PlaceholderText：空且未获焦点时用灰色画出提示。</summary>
class TextBox : System.Windows.Forms.TextBox
{
    const int WM_PAINT = 0x000F;
    string _placeholder = "";

    public string PlaceholderText
    {
        get => _placeholder;
        set { _placeholder = value ?? ""; Invalidate(); }
    }

    protected override void WndProc(ref System.Windows.Forms.Message m)
    {
        base.WndProc(ref m);
        if (m.Msg == WM_PAINT && TextLength == 0 && !Focused && _placeholder.Length > 0)
        {
            using var g = CreateGraphics();
            TextRenderer.DrawText(g, _placeholder, Font, ClientRectangle, Color.Gray, BackColor,
                TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.NoPrefix | (Multiline ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine));
        }
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
}
