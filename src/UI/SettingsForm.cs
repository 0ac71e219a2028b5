/*
 * Builds the settings window as a scrolling, top-down column of sections. These cover profile,
 * account security, appearance, startup and updates, chat backup, and logout. Each button hands
 * off to one handler. Most handlers call the shared App.Api, then report the outcome either in the
 * bottom status label or in a message box, and catch every exception so a failure only shows its
 * message. Startup-with-Windows is read from and written to the current user's Run registry key.
 * Logout clears the session and restarts the process.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
namespace IxvaLio.UI;

internal sealed class SettingsForm : Form
{
    private readonly TextBox _nickname = new();
    private readonly TextBox _signature = new();
    /// <summary>
    /// Shared feedback line at the bottom of the window. The profile save, backup export and backup
    /// import handlers write their results here.
    /// </summary>
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 30, ForeColor = Theme.Sub, Padding = new Padding(18, 4, 0, 0) };

    public SettingsForm()
    {
        Text = "设置";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(520, 520);
        Font = Theme.FontUI;
        BackColor = Theme.BgList;

        var title = new Label { Text = "设置", Font = Theme.FontTitle, ForeColor = Theme.Text, Dock = DockStyle.Top, Height = 46, Padding = new Padding(18, 10, 0, 0) };

        // WrapContents is false and FlowDirection is TopDown, so every section stays in one column
        // and AutoScroll adds a vertical scrollbar when the content is taller than the window.
        var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(18) };

        body.Controls.Add(Section("个人资料"));
        _nickname.Width = 440;
        _nickname.Text = App.Current.Nickname;
        _signature.Width = 440;
        // The signature is taken from the stored user JSON only when that is an object with a
        // "signature" property. Otherwise the box starts empty.
        _signature.Text = App.Current.User.ValueKind == JsonValueKind.Object && App.Current.User.TryGetProperty("signature", out var s) ? s.GetString() : "";
        body.Controls.Add(Field("昵称", _nickname));
        body.Controls.Add(Field("个性签名", _signature));
        var saveBtn = Btn("保存资料");
        // Handlers are async lambdas. Exceptions do not escape them because each awaited method
        // catches its own.
        saveBtn.Click += async (_, _) => await SaveProfileAsync();
        body.Controls.Add(saveBtn);

        body.Controls.Add(Section("账号安全"));
        var pwdBtn = Btn("修改密码");
        pwdBtn.Click += (_, _) => ChangePasswordDialog();
        body.Controls.Add(pwdBtn);
        var sesBtn = Btn("登录设备管理");
        sesBtn.Click += async (_, _) => await ShowSessionsAsync();
        body.Controls.Add(sesBtn);
        var revokeBtn = Btn("下线其他设备");
        revokeBtn.Click += async (_, _) => await RevokeOthersAsync();
        body.Controls.Add(revokeBtn);

        body.Controls.Add(Section("外观"));
        var dark = new CheckBox { Text = "深色模式", Width = 440, Height = 36, Checked = Theme.Dark, ForeColor = Theme.Text };
        // The setting is applied through Theme.SetDark right away. Colours already on screen are
        // not repainted, which is why the message asks for a restart.
        dark.CheckedChanged += (_, _) => { Theme.SetDark(dark.Checked); MessageBox.Show(this, "深色模式已保存，重启后生效（或点击退出登录再进入）。", "提示"); };
        body.Controls.Add(dark);

        body.Controls.Add(Section("启动与更新"));
        // The initial state comes from the registry, so the box reflects whether the Run entry
        // already exists.
        var autoStart = new CheckBox { Text = "开机自动启动", Width = 440, Height = 36, ForeColor = Theme.Text, Checked = AutoStartEnabled() };
        autoStart.CheckedChanged += (_, _) => SetAutoStart(autoStart.Checked);
        body.Controls.Add(autoStart);
        var upgrade = Btn("检查更新");
        upgrade.Click += async (_, _) => await CheckUpdateAsync();
        body.Controls.Add(upgrade);

        body.Controls.Add(Section("聊天记录备份"));
        var exportBtn = Btn("导出聊天记录");
        exportBtn.Click += async (_, _) => await BackupExportAsync();
        body.Controls.Add(exportBtn);
        var importBtn = Btn("导入聊天记录");
        importBtn.Click += async (_, _) => await BackupImportAsync();
        body.Controls.Add(importBtn);

        body.Controls.Add(Section("其他"));
        var logoutBtn = Btn("退出登录");
        logoutBtn.Click += (_, _) => Logout();
        body.Controls.Add(logoutBtn);

        // WinForms docks controls in reverse order of addition. Because title and _status are
        // added after body, they claim their top and bottom strips first, and body fills what is
        // left.
        Controls.Add(body);
        Controls.Add(_status);
        Controls.Add(title);
    }

    /// <summary>
    /// Section headers, fields and buttons all share the 440 px width so the column lines up inside
    /// the 18 px padding.
    /// </summary>
    private static Label Section(string text) => new() { Text = text, Width = 440, Height = 36, ForeColor = Theme.Sub, Font = Theme.FontSmall, Padding = new Padding(0, 12, 0, 0) };

    /// <summary>
    /// Stacks a caption docked to the top and the text box docked to the bottom inside a 64 px
    /// panel.
    /// </summary>
    private static Panel Field(string label, TextBox box)
    {
        var p = new Panel { Width = 440, Height = 64 };
        p.Controls.Add(new Label { Text = label, ForeColor = Theme.Sub, Dock = DockStyle.Top, Height = 20 });
        box.Dock = DockStyle.Bottom;
        box.Height = 36;
        p.Controls.Add(box);
        return p;
    }

    internal static Button Btn(string text) => new() { Text = text, Width = 440, Height = 40, FlatStyle = FlatStyle.Flat, BackColor = Theme.Card, ForeColor = Theme.Text, Margin = new Padding(0, 8, 0, 0) };

    private async Task SaveProfileAsync()
    {
        try
        {
            // Both fields are trimmed before sending. The user object from the response replaces
            // the stored profile, keeping the existing token.
            var r = await App.Api.UpdateMeAsync(new { nickname = _nickname.Text.Trim(), signature = _signature.Text.Trim() });
            App.Current.Save(App.Current.Token!, J.Obj(r, "user"));
            _status.Text = "资料已保存";
        }
        catch (Exception ex) { _status.Text = "保存失败：" + ex.Message; }
    }

    private void ChangePasswordDialog()
    {
        using var dlg = new Form { Text = "修改密码", Size = new Size(380, 220), StartPosition = FormStartPosition.CenterParent, Font = Theme.FontUI };
        var oldBox = new TextBox { PasswordChar = '●', PlaceholderText = "原密码", Bounds = new Rectangle(24, 30, 320, 34) };
        var newBox = new TextBox { PasswordChar = '●', PlaceholderText = "新密码（8 位以上，含字母数字）", Bounds = new Rectangle(24, 78, 320, 34) };
        var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Bounds = new Rectangle(170, 128, 80, 34) };
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(264, 128, 80, 34) };
        dlg.Controls.AddRange(new Control[] { oldBox, newBox, ok, cancel });
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        // Nothing is sent unless the dialog closes with OK, either through the OK button or the
        // Enter key via AcceptButton.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The call is waited on synchronously here rather than awaited, before the
            // confirmation is shown.
            App.Api.ChangePasswordAsync(oldBox.Text, newBox.Text).GetAwaiter().GetResult();
            MessageBox.Show(this, "密码已修改", "提示");
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "修改失败"); }
    }

    private async Task ShowSessionsAsync()
    {
        try
        {
            var data = await App.Api.SessionsAsync();
            var lines = new List<string>();
            // A response without a "sessions" array simply produces no lines, which shows the "no
            // devices" message. Each line is marked when it is the current device, followed by the
            // user agent and IP.
            if (data.TryGetProperty("sessions", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var s in arr.EnumerateArray())
                    lines.Add((J.Bool(s, "current") ? "【当前设备】" : "") + J.Str(s, "ua") + "  IP: " + J.Str(s, "ip"));
            MessageBox.Show(this, lines.Count == 0 ? "没有登录设备" : string.Join("\n", lines), "登录设备");
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "提示"); }
    }

    private async Task RevokeOthersAsync()
    {
        try
        {
            // The server decides which session counts as "other". This handler only reports
            // success or the error message.
            await App.Api.RevokeOtherSessionsAsync();
            MessageBox.Show(this, "其他设备已下线", "提示");
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "提示"); }
    }

    private static string RunKeyPath => @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static bool AutoStartEnabled()
    {
        // Start-with-Windows counts as on only when an "IxvaLio" value exists under the per-user
        // Run key. Any registry error reads as off.
        try { using var k = Registry.CurrentUser.OpenSubKey(RunKeyPath); return k?.GetValue("IxvaLio") != null; }
        catch { return false; }
    }
    private static void SetAutoStart(bool enabled)
    {
        try
        {
            // The key is opened writable. If it is missing, the call returns without creating it
            // or showing anything.
            using var k = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            if (k == null) return;
            // The executable path is wrapped in quotes so a path containing spaces is read as one
            // command. Passing false to DeleteValue means turning the option off when no entry
            // exists does not throw.
            if (enabled) k.SetValue("IxvaLio", "\"" + Application.ExecutablePath + "\"");
            else k.DeleteValue("IxvaLio", false);
        }
        catch (Exception ex) { MessageBox.Show("设置开机自启失败：" + ex.Message, "提示"); }
    }

    private async Task BackupExportAsync()
    {
        try
        {
            // The backup is fetched before the save dialog opens, so cancelling the dialog
            // discards data that was already downloaded.
            var data = await App.Api.BackupExportAsync();
            var backup = J.Obj(data, "backup");
            using var dlg = new SaveFileDialog { Filter = "JSON|*.json", FileName = "jaltania-chat-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // Only the "backup" object is written, as raw JSON in UTF-8 without a byte-order mark.
            File.WriteAllText(dlg.FileName, backup.GetRawText(), new System.Text.UTF8Encoding(false));
            _status.Text = "已导出：" + dlg.FileName;
            MessageBox.Show(this, "聊天记录已导出到：\n" + dlg.FileName, "导出完成");
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "导出失败"); }
    }

    private async Task BackupImportAsync()
    {
        try
        {
            using var dlg = new OpenFileDialog { Filter = "JSON|*.json" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            var json = File.ReadAllText(dlg.FileName);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The import accepts either a file whose root holds a "backup" property or a bare
            // backup object. That covers files written by the export above.
            var backup = root.TryGetProperty("backup", out var b) ? b : root;
            // The element belongs to doc, so it is sent while the using scope is still open,
            // before doc is disposed.
            var r = await App.Api.BackupImportAsync(backup);
            _status.Text = "恢复完成：新增 " + J.Int(r, "imported") + " 条，跳过 " + J.Int(r, "skipped") + " 条";
            MessageBox.Show(this, _status.Text, "导入完成");
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "导入失败"); }
    }

    private async Task CheckUpdateAsync()
    {
        try
        {
            var release = await App.Api.FetchVersionAsync();
            var latest = J.Str(release, "version");
            // The running version is reduced to Major.Minor.Build. A missing assembly version
            // counts as "0.0.0".
            var cur = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var curStr = cur == null ? "0.0.0" : $"{cur.Major}.{cur.Minor}.{cur.Build}";
            // When both strings parse as versions, they are compared numerically: "1.2.10" is
            // newer than "1.2.9". Otherwise an ordinal, case-insensitive string comparison is
            // used. For example, "v1.3" against "1.2.0" counts as newer because 'v' sorts after
            // '1'.
            bool newer = Version.TryParse(latest, out var latestVer) && Version.TryParse(curStr, out var curVer)
                ? latestVer > curVer
                : string.Compare(latest, curStr, StringComparison.OrdinalIgnoreCase) > 0;
            if (newer)
            {
                var ok = MessageBox.Show(this, "发现新版本 " + latest + "\n" + J.Str(release, "notes") + "\n\n是否打开下载页面？", "检查更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (ok == DialogResult.Yes)
                {
                    var url = J.Str(release, "url");
                    // A URL starting with "/" is made absolute with a fixed host. UseShellExecute
                    // opens it in the default browser.
                    if (url.StartsWith("/")) url = "https://www.app.example" + url;
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
            }
            else
                MessageBox.Show(this, "当前已是最新版本 " + curStr, "检查更新");
        }
        catch (Exception ex) { MessageBox.Show(this, "检查更新失败：" + ex.Message, "提示"); }
    }

    private void Logout()
    {
        if (MessageBox.Show(this, "确定退出登录？", "提示", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // The stored login is cleared first, so the restarted process starts without the old
        // session.
        App.Logout();
        Application.Restart();
    }
}
