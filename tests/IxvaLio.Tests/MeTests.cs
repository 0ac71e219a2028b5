/*
 * Tests the forms reached from the profile page: wallet, moments, QR link, notifications, settings
 * and logout. Most tests sign in with Ui.SignIn and show the form directly instead of going
 * through MainForm. A second account from Ui.Other produces the incoming side, such as transfers,
 * photos and comments. Dialogs are answered by handlers queued with Ui.Next in the order the form
 * opens them, and amounts are compared in atoms, 1,000,000 per USDT.
 */
using IxvaLio.UI;
using Microsoft.Win32;
using static IxvaLio.Tests.MainTests;

namespace IxvaLio.Tests;

public class MeTests
{
    [Fact]
    public void J21_wallet_balance_top_up_address_withdraw_and_transfers() => Ui.Run(async () =>
    {
        await Ui.SignIn();
        var li = await Ui.Other();
        // 2_000_000 atoms, that is 2 USDT, sent to user 1; it stays pending until it is accepted
        // at the end, so start does not include it.
        await li.TransferMoneyAsync(1, 2_000_000, "还你的");
        long start = J.Long(await App.Api.WalletAsync(), "balanceAtoms");
        using var form = await Ui.Shown(new WalletForm());
        var balance = Ui.Field<Label>(form, "_balance");
        await Ui.Until(() => balance.Text.StartsWith("余额："), "余额");
        // The label shows atoms divided by a million with at most six decimals and no trailing
        // zeros: start 12_500_000 gives 余额：12.5 USDT.
        Assert.Equal("余额：" + (start / 1_000_000m).ToString("0.######") + " USDT", balance.Text);

        // A non-numeric amount is rejected with a message box and no order is created.
        Ui.Next(Dialogs.Fill("abc"));
        await Ui.CallAsync(form, "TopUpAsync");
        await Ui.Box("请输入大于 0 的金额");
        Ui.Next(Dialogs.Fill("1.5"));
        await Ui.CallAsync(form, "TopUpAsync");
        // A valid top-up stores its trade number in _tradeNo and shows it in the _order label.
        var tradeNo = Ui.Field<string>(form, "_tradeNo");
        Assert.Contains(tradeNo, Ui.Field<Label>(form, "_order").Text);
        await Ui.CallAsync(form, "SyncAsync");
        Assert.Equal("订单 " + tradeNo + " 尚未到账", Ui.Field<Label>(form, "_status").Text);
        // The test-only endpoint marks the order as paid, so the second SyncAsync reports the
        // money as received where the first did not.
        using (var http = new HttpClient())
            await http.PostAsync(Api.BaseUrl + "/test/usdt/paid", new StringContent("{\"tradeNo\":\"" + tradeNo + "\"}", System.Text.Encoding.UTF8, "application/json"));
        await Ui.CallAsync(form, "SyncAsync");
        Assert.Equal("充值已到账", Ui.Field<Label>(form, "_status").Text);

        Ui.Next(Dialogs.Fill("TXyz1234567890abcdefghijklmnopqrst"));
        await Ui.CallAsync(form, "SetAddressAsync");
        Assert.Equal("TXyz1234567890abcdefghijklmnopqrst", J.Str(await App.Api.UsdtAddressAsync(), "address"));
        Ui.Next(Dialogs.Fill("0.5"));
        await Ui.CallAsync(form, "WithdrawAsync");
        // Two handlers are queued for one call: the first picks the recipient, the second fills
        // amount and note, in the order the dialogs open.
        Ui.Next(Dialogs.DoubleClickItem("李四"));
        Ui.Next(Dialogs.Fill("1", "午饭"));
        await Ui.CallAsync(form, "TransferAsync");
        // Top-up +1_500_000, withdrawal −500_000 and transfer −1_000_000 cancel out, so the
        // balance is back to start.
        Assert.Equal(start + 1_500_000 - 500_000 - 1_000_000, J.Long(await App.Api.WalletAsync(), "balanceAtoms"));
        Assert.Equal("[转账]", (await li.ConvsAsync()).First(c => c.Id == 101).LastText);

        // Accepts the pending 2 USDT transfer; since the other changes netted to zero, the balance
        // ends at start + 2_000_000.
        Ui.Next(Dialogs.DoubleClickItem("收到 李四  2 USDT  还你的  [待收款]"));
        await Ui.CallAsync(form, "TransfersAsync");
        Assert.Equal("已收款", Ui.Field<Label>(form, "_status").Text);
        Assert.Equal(start + 2_000_000, J.Long(await App.Api.WalletAsync(), "balanceAtoms"));
    });

    [Fact]
    public void J22_moments_show_pictures_and_likes_and_can_be_liked_commented_published_and_deleted() => Ui.Run(async () =>
    {
        await Ui.SignIn();
        var li = await Ui.Other();
        // Uploads logo.png from the test output's Assets folder and attaches the returned file id
        // to the new moment.
        var up = await li.UploadAsync(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "logo.png"), "image/png");
        await li.CreateMomentAsync("J22 李四的照片", new List<string> { J.Str(J.Obj(up, "file"), "id") });
        using var form = await Ui.Shown(new MomentsForm());
        var list = Ui.Field<FlowLayoutPanel>(form, "_list");
        // Finds a moment card by the exact text of one of its labels; First throws when none
        // matches.
        Panel Card(string text) => list.Controls.OfType<Panel>().First(p => p.Controls.OfType<Label>().Any(l => l.Text == text));
        await Ui.Until(() => list.Controls.OfType<Panel>().Any(p => p.Controls.OfType<Label>().Any(l => l.Text == "J22 李四的照片")), "动态");
        Assert.Single(Card("J22 李四的照片").Controls.OfType<PictureBox>());

        Ui.Click(Card("J22 李四的照片"), "赞");
        await Ui.Until(() => Ui.All(list).Any(c => c.Text == "取消赞(1)"), "点赞");
        Ui.Next(Dialogs.Fill("拍得好"));
        // Comments on the first moment listed for user id 2; the second account must then receive
        // the comment notification.
        await Ui.CallAsync(form, "CommentAsync", J.Long(Ui.Items(await App.Api.MomentsAsync(2), "moments")[0], "id"));
        Assert.Contains(Ui.Items(await li.NotificationsAsync(), "notifications"), n => J.Str(n, "text") == "评论了你的朋友圈：拍得好");

        // A synchronous handler that clicks publish and closes the dialog with OK itself.
        Ui.Next(f =>
        {
            Ui.All(f).OfType<TextBox>().Single().Text = "J22 我的新动态";
            Ui.Click(f, "发表");
            f.DialogResult = DialogResult.OK;
            return Task.CompletedTask;
        });
        await Ui.CallAsync(form, "PublishAsync");
        await Ui.Until(() => list.Controls.OfType<Panel>().Any(p => p.Controls.OfType<Label>().Any(l => l.Text == "J22 我的新动态")), "发表");
        var delete = Ui.Find<Button>(Card("J22 我的新动态"), "删除");
        Assert.True(delete.Visible);
        // The delete button is visible only on the signed-in user's own moment.
        Assert.False(Ui.Find<Button>(Card("J22 李四的照片"), "删除").Visible);
        Ui.Click(delete);
        await Ui.Until(() => !Ui.All(list).Any(c => c.Text == "J22 我的新动态"), "删除");
        // The second account deletes its moment behind the form's back, so un-liking the stale
        // card ends in the not-found message box.
        await li.DeleteMomentAsync(J.Long(Ui.Items(await li.MomentsAsync(2), "moments")[0], "id"));
        Ui.Click(Card("J22 李四的照片"), "取消赞(1)");
        await Ui.Box("动态不存在");
    });

    [Fact]
    public void J23_my_qr_link_shows_and_copies() => Ui.Run(async () =>
    {
        using var main = await Main();
        // Set by the dialog handler; the test polls its length to know the QR window was handled.
        string shown = "";
        Ui.Next(async f =>
        {
            shown = Ui.All(f).OfType<TextBox>().Single().Text;
            Ui.Click(f, "复制链接");
            // Returns to the message loop once before closing the dialog.
            await Task.Yield();
            f.Close();
        });
        Ui.Call(main, "SelectTab", 2);
        Ui.Click(Ui.Field<Panel>(main, "_content"), "我的二维码");
        await Ui.Until(() => shown.Length > 0, "二维码窗口");
        // The link for user id 1 must be shown and copied to the clipboard.
        Assert.Equal(Api.BaseUrl + "/qr/user/1", shown);
        Assert.Equal(shown, Clipboard.GetText());
    });

    [Fact]
    public void J24_notifications_list_and_are_marked_read_and_announcements_show() => Ui.Run(async () =>
    {
        await Ui.SignIn();
        var li = await Ui.Other();
        // A transfer of 1 atom, shown in the notification as 0.000001 USDT.
        await li.TransferMoneyAsync(1, 1, "");
        using var form = await Ui.Shown(new NotificationsForm());
        var list = Ui.Field<ListBox>(form, "_list");
        await Ui.Until(() => list.Items.Cast<string>().Any(i => i.StartsWith("李四：向你转账 0.000001 USDT")), "通知");
        await Ui.Until(() => Ui.Items(App.Api.NotificationsAsync().Result, "notifications").All(n => J.Bool(n, "read")), "已读");
        Ui.Click(form, "系统公告");
        // The announcements view replaces the list, which must then hold two entries.
        await Ui.Until(() => list.Items.Count == 2 && list.Items[0].ToString()!.StartsWith("【系统维护通知】"), "公告");
    });

    [Fact]
    public void J25_settings_profile_password_devices_autostart_update_and_backup() => Ui.Run(async () =>
    {
        await Ui.SignIn();
        // A second session of the same account, used later to check that revoking other devices
        // logs it out.
        var other = await Ui.Other(Ui.Me);
        using var form = await Ui.Shown(new SettingsForm());
        var status = Ui.Field<Label>(form, "_status");
        Ui.Field<TextBox>(form, "_signature").Text = "J25 签名";
        Ui.Field<TextBox>(form, "_nickname").Text = "J25 张三";
        await Ui.CallAsync(form, "SaveProfileAsync");
        Assert.Equal("资料已保存", status.Text);
        Assert.Equal("J25 张三", App.Current.Nickname);
        Ui.Field<TextBox>(form, "_nickname").Text = "张三";
        await Ui.CallAsync(form, "SaveProfileAsync");
        // The dark theme is checked on new controls and restored in finally so later tests run in
        // the light theme.
        Theme.SetDark(true);
        Theme.Load();
        try
        {
            using var dark = new SettingsForm();
            // Every button's foreground and background brightness must differ by more than 0.4.
            Assert.All(Ui.All(dark).OfType<Button>(), b => Assert.True(Math.Abs(b.ForeColor.GetBrightness() - b.BackColor.GetBrightness()) > 0.4f, b.Text));
            using var row = new ConvRow(new Conv { Id = 101, Name = "李四" }) { Width = 300 };
            // Hovering the row, then the pixel at (2, 2) must contrast with Theme.Text by more
            // than 0.4 brightness.
            Ui.Call(row, "OnMouseEnter", EventArgs.Empty);
            using var bmp = new Bitmap(row.Width, row.Height);
            row.DrawToBitmap(bmp, new Rectangle(0, 0, row.Width, row.Height));
            Assert.True(Math.Abs(bmp.GetPixel(2, 2).GetBrightness() - Theme.Text.GetBrightness()) > 0.4f);
        }
        finally { Theme.SetDark(false); Theme.Load(); }

        // Changes the password and changes it back, so Ui.Pwd keeps working for other tests.
        foreach (var (from, to) in new[] { (Ui.Pwd, "newpass123"), ("newpass123", Ui.Pwd) })
        {
            Ui.Next(f => { var b = Ui.All(f).OfType<TextBox>().ToList(); b[0].Text = from; b[1].Text = to; Ui.Click(f, "确定"); return Task.CompletedTask; });
            Ui.Call(form, "ChangePasswordDialog");
            await Ui.Box("密码已修改");
        }
        await Ui.CallAsync(form, "ShowSessionsAsync");
        // Box returns the whole message text; it must list at least two devices with exactly one
        // marked as current.
        var devices = (await Ui.Box("【当前设备】")).Split('\n');
        Assert.True(devices.Length >= 2);
        Assert.Single(devices, d => d.StartsWith("【当前设备】"));
        await Ui.CallAsync(form, "RevokeOthersAsync");
        await Ui.Box("其他设备已下线");
        // The revoked session from above must now fail.
        await Assert.ThrowsAsync<ApiException>(() => other.ConvsAsync());

        // CreateSubKey opens or creates the key and using disposes it at once, so its only effect
        // is that the key exists.
        using (Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) { }
        var autoStart = Ui.Find<CheckBox>(form, "开机自动启动");
        autoStart.Checked = true;
        Assert.True((bool)Ui.Call(typeof(SettingsForm), "AutoStartEnabled")!);
        autoStart.Checked = false;
        Assert.False((bool)Ui.Call(typeof(SettingsForm), "AutoStartEnabled")!);

        // Answering No declines the update; Answer is set back to Yes for the boxes that follow.
        Ui.Answer = DialogResult.No;
        await Ui.CallAsync(form, "CheckUpdateAsync");
        await Ui.Box("发现新版本 1.1.0");
        Ui.Answer = DialogResult.Yes;

        // Backup round trip: export, delete one message on the server, import, and the deleted
        // message must be back with one message reported as added.
        var file = Path.Combine(Path.GetTempPath(), "j25-backup.json");
        Ui.Next(Dialogs.PickFile(file));
        await Ui.CallAsync(form, "BackupExportAsync");
        var hidden = (await App.Api.MessagesAsync(102)).First();
        await App.Api.DeleteMessagesAsync(new[] { hidden.Id });
        Ui.Next(Dialogs.PickFile(file));
        await Ui.CallAsync(form, "BackupImportAsync");
        Assert.StartsWith("恢复完成：新增 1 条", status.Text);
        Assert.Contains(await App.Api.MessagesAsync(102), m => m.Id == hidden.Id);
    });

    /// <summary>
    /// Logout must end the session on the server and in the saved file: the old token is refused
    /// afterwards.
    /// </summary>
    [Fact]
    public void J26_logout_ends_the_server_session_and_clears_the_saved_one() => Ui.Run(async () =>
    {
        await Ui.SignIn();
        var token = App.Current.Token;
        App.Logout();
        Assert.False(Session.Load().IsLoggedIn);
        var api = new Api { Token = token };
        Assert.Equal("未登录或登录已过期", (await Assert.ThrowsAsync<ApiException>(() => api.ConvsAsync())).Message);
    });
}
