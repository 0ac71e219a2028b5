/*
 * A fixed-size login dialog with absolutely positioned controls laid over a background, white
 * card, brand panel and divider that OnPaint draws. On Shown it records the UI synchronization
 * context, and it closes at once with OK if a session already exists. Otherwise the login button,
 * which is also triggered by the Enter key, validates the phone and password and calls the login
 * API. On success it hands the token and user to App.AfterLogin and closes with OK; errors appear
 * in a label under the button.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.Json;

namespace IxvaLio.UI;

/// <summary>
/// 登录窗口：自绘渐变背景与白色圆角卡片，左侧品牌区，右侧表单。
/// </summary>
internal sealed class LoginForm : Form
{
    private readonly TextBox _phone = new();
    private readonly TextBox _password = new();
    private readonly Button _login = new();
    private readonly Label _error = new();
    private readonly Label _busy = new();
    /// <summary>
    /// Set while a login request is in flight, so a second click or Enter press does nothing until
    /// the request finishes.
    /// </summary>
    private bool _working;

    public LoginForm()
    {
        Text = "微维 · 登录";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        Size = new Size(880, 560);
        BackColor = Color.FromArgb(243, 250, 246);
        // Double buffering keeps the full-surface repaint in OnPaint from flickering.
        DoubleBuffered = true;
        Font = Theme.FontUI;
        // Uses the executable's own icon. If that fails, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        BuildUi();
    }

    private void BuildUi()
    {
        // 左侧品牌区
        var logo = new PictureBox
        {
            Image = Theme.LoadLogo(),
            SizeMode = PictureBoxSizeMode.Zoom,
            Bounds = new Rectangle(84, 60, 68, 68),
            BackColor = Color.Transparent,
        };
        var brandName = new Label
        {
            Text = "微维",
            Font = new Font("Microsoft YaHei UI", 22, FontStyle.Bold),
            ForeColor = Theme.Text,
            Bounds = new Rectangle(80, 140, 260, 44),
            BackColor = Color.Transparent,
        };
        var brandSlogan = new Label
        {
            Text = "原生 PC 客户端 · 消息实时同步",
            Font = Theme.FontUI,
            ForeColor = Theme.Sub,
            Bounds = new Rectangle(82, 188, 320, 22),
            BackColor = Color.Transparent,
        };
        var server = new Label
        {
            Text = "服务器：https://chat.example",
            Font = Theme.FontSmall,
            ForeColor = Theme.Sub,
            Bounds = new Rectangle(82, 330, 320, 18),
            BackColor = Color.Transparent,
        };

        // 右侧表单
        _phone.Bounds = new Rectangle(480, 150, 320, 44);
        _phone.Font = new Font("Microsoft YaHei UI", 11F);
        _phone.BorderStyle = BorderStyle.FixedSingle;
        _phone.PlaceholderText = "手机号";
        _phone.MaxLength = 11;

        _password.Bounds = new Rectangle(480, 212, 320, 44);
        _password.Font = new Font("Microsoft YaHei UI", 11F);
        _password.BorderStyle = BorderStyle.FixedSingle;
        _password.PlaceholderText = "密码";
        _password.UseSystemPasswordChar = true;

        _login.Bounds = new Rectangle(480, 284, 320, 46);
        _login.Text = "登 录";
        _login.FlatStyle = FlatStyle.Flat;
        _login.FlatAppearance.BorderSize = 0;
        _login.BackColor = Theme.Green;
        _login.ForeColor = Color.White;
        _login.Font = new Font("Microsoft YaHei UI", 11.5F, FontStyle.Bold);
        _login.Cursor = Cursors.Hand;
        _login.Click += async (_, _) => await DoLoginAsync();

        _error.Bounds = new Rectangle(480, 338, 320, 40);
        _error.ForeColor = Theme.Badge;
        _error.Font = Theme.FontSmall;
        _error.Text = "";

        _busy.Bounds = new Rectangle(480, 378, 320, 20);
        _busy.ForeColor = Theme.Sub;
        _busy.Font = Theme.FontSmall;
        _busy.Text = "";

        Controls.AddRange(new Control[] { logo, brandName, brandSlogan, server, _phone, _password, _login, _error, _busy });

        AcceptButton = _login;

        Shown += (_, _) =>
        {
            // Takes the synchronization context that is current when the form is shown, or a new
            // WinForms context if none is set.
            App.Ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            // An existing session skips the form entirely and returns OK, just as a successful
            // login would.
            if (App.Current.IsLoggedIn) { DialogResult = DialogResult.OK; Close(); return; }
            _phone.Focus();
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // 背景渐变
        using var bg = new LinearGradientBrush(ClientRectangle, Color.FromArgb(231, 250, 240), Color.FromArgb(240, 246, 252), LinearGradientMode.Vertical);
        g.FillRectangle(bg, ClientRectangle);

        // 卡片
        var card = new Rectangle(48, 34, ClientSize.Width - 96, ClientSize.Height - 68);
        using var shadow = new SolidBrush(Color.FromArgb(18, 0, 0, 0));
        using var sp = Theme.Rounded(new Rectangle(card.X + 3, card.Y + 6, card.Width, card.Height), 18);
        g.FillPath(shadow, sp);
        Theme.DrawRounded(g, card, 18, Color.White);

        // 品牌区背景色块
        var side = new Rectangle(card.X, card.Y, 380, card.Height);
        using var sideBrush = new SolidBrush(Color.FromArgb(240, 248, 244));
        using var sidePath = Theme.Rounded(side, 18);
        g.FillPath(sideBrush, sidePath);
        // 两侧分隔线
        using var line = new Pen(Theme.Line);
        g.DrawLine(line, card.X + 380, card.Y + 24, card.X + 380, card.Bottom - 24);
    }

    private async Task DoLoginAsync()
    {
        if (_working) return;
        _error.Text = "";
        var phone = _phone.Text.Trim();
        var pwd = _password.Text;
        // The phone must be exactly 11 characters after trimming, matching MaxLength. The password
        // is taken untrimmed and needs at least 8 characters. Either failure only sets the error
        // text and sends no request.
        if (phone.Length != 11) { _error.Text = "请输入 11 位手机号"; return; }
        if (pwd.Length < 8) { _error.Text = "密码至少 8 位"; return; }

        _working = true;
        _login.Enabled = false;
        _login.Text = "登录中…";
        _busy.Text = "正在连接服务器 https://chat.example";
        try
        {
            var (token, user) = await App.Api.LoginAsync(phone, pwd);
            App.AfterLogin(token, user);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // The exception message is shown as is, and both fields keep their contents for a
            // retry.
            _error.Text = ex.Message;
        }
        finally
        {
            _working = false;
            // The success path calls Close before this block runs. If that disposed the form, its
            // controls are left alone; otherwise the button and busy text are restored for another
            // attempt.
            if (!IsDisposed)
            {
                _login.Enabled = true;
                _login.Text = "登 录";
                _busy.Text = "";
            }
        }
    }
}
