/*
 * Covers the main window: the conversation list, opening and sending in chats, pushed messages,
 * the profile page and the tray, plus the single-instance check. Main is the shared setup that
 * other test classes import with using static: it signs in, shows a MainForm and waits until the
 * conversation list has rows. Rows and Bubbles read the private _conv and _message fields, and
 * Open calls the private OpenChat and waits until _chat switches. Incoming messages are produced
 * by a separate client from Ui.Other, so the window sees them as sent by another member.
 */
using IxvaLio.UI;

namespace IxvaLio.Tests;

public class MainTests
{
    /// <summary>
    /// The caller owns the returned form and disposes it with using; Ui.Shown has already waited
    /// 300 ms after Show.
    /// </summary>
    internal static async Task<MainForm> Main()
    {
        await Ui.SignIn();
        var main = await Ui.Shown(new MainForm());
        await Ui.Until(() => Rows(main).Any(), "会话列表");
        return main;
    }

    internal static List<Conv> Rows(MainForm main) => Ui.All(main).OfType<ConvRow>().Select(r => Ui.Field<Conv>(r, "_conv")).ToList();

    /// <summary>
    /// Throws when convId is not in the list; the panel is read after the wait so its ConvId is the
    /// one requested.
    /// </summary>
    internal static async Task<ChatPanel> Open(MainForm main, long convId)
    {
        Ui.Call(main, "OpenChat", Rows(main).First(c => c.Id == convId));
        await Ui.Until(() => Ui.Field<ChatPanel?>(main, "_chat")?.ConvId == convId, "打开会话");
        return Ui.Field<ChatPanel>(main, "_chat");
    }

    internal static List<Message> Bubbles(ChatPanel chat) => Ui.All(chat).OfType<MessageBubble>().Select(b => Ui.Field<Message>(b, "_message")).ToList();

    [Fact]
    public void J1_a_second_copy_says_it_is_already_running() => Ui.Run(async () =>
    {
        // Holding the named mutex on this thread makes Program.Main see another instance; the
        // result is read from the message box the watcher records.
        using var first = new Mutex(true, "IxvaLio.SingleInstance", out _);
        Ui.Call(typeof(Program), "Main");
        await Ui.Box("微维 PC 版已经在运行中。");
    });

    [Fact]
    public void J3_the_list_shows_conversations_and_the_rail_follows_the_tab() => Ui.Run(async () =>
    {
        var li = await Ui.Other();
        await li.SendTextAsync(100, "J3 新消息");
        using var main = await Main();
        var group = Rows(main).First(c => c.Id == 100);
        Assert.Equal(("产品讨论群", "J3 新消息"), (group.Name, group.LastText));
        Assert.True(group.Unread > 0 && group.LastAt > 0);
        Assert.Equal("李四", Rows(main).First(c => c.Id == 101).Name);
        var rows = Ui.All(main).OfType<ConvRow>().ToList();
        // The rows captured just before must all be disposed by RenderConvList.
        Ui.Call(main, "RenderConvList");
        Assert.All(rows, r => Assert.True(r.IsDisposed));

        var rail = Ui.Field<RailPanel>(main, "_rail");
        // Lets earlier painting settle so the Paint handler attached next records the repaint
        // caused by SelectTab.
        await Task.Delay(300);
        bool painted = false;
        rail.Paint += (_, _) => painted = true;
        Ui.Call(main, "SelectTab", 1);
        await Ui.Until(() => painted, "导航栏重绘");
        Assert.Equal(1, rail.Active);
        // The list refresh timer runs every 30000 ms, that is every 30 seconds.
        Assert.Equal(30000, Ui.Field<System.Windows.Forms.Timer>(main, "_refresh").Interval);
    });

    [Fact]
    public void J4_opening_a_chat_shows_messages_receipts_and_clears_the_badge() => Ui.Run(async () =>
    {
        var li = await Ui.Other();
        // Twelve repetitions make a long body, so the bubble layout is tested with a wide message.
        await li.SendTextAsync(101, "J4 " + string.Concat(Enumerable.Repeat("一条很长的消息，", 12)));
        await li.SendTextAsync(101, "J4 未读");
        using var main = await Main();
        Assert.True(Rows(main).First(c => c.Id == 101).Unread > 0);
        var chat = await Open(main, 101);
        await Ui.Until(() => Bubbles(chat).Any(m => m.Body == "J4 未读"), "消息");
        // Narrowing the window by 100 px forces a relayout; the 200 ms delay gives it time before
        // positions are read.
        main.Width -= 100;
        await Task.Delay(200);
        var bubbles = Ui.All(chat).OfType<MessageBubble>().ToList();
        var area = Ui.Field<Panel>(chat, "_messages");
        // Own bubbles must sit in the right half of the message area and others' in the left; the
        // next check also requires others' bubbles to start within 16 px of the edge.
        Assert.All(bubbles, b => Assert.Equal(Ui.Field<Message>(b, "_message").Mine, b.Left > area.ClientSize.Width / 2));
        Assert.All(bubbles, b => Assert.Equal(Ui.Field<Message>(b, "_message").Mine, b.Left > 16));
        Assert.Contains(Ui.All(area).OfType<Label>(), l => l.Text == "已读");
        Assert.Equal(62, Ui.Field<Label>(chat, "_status").Left);
        // The badge must be cleared both in the local row and in the server's conversation list.
        Assert.Equal(0, Rows(main).First(c => c.Id == 101).Unread);
        Assert.Equal(0, (await App.Api.ConvsAsync()).First(c => c.Id == 101).Unread);
    });

    [Fact]
    public void J4_other_peoples_bubbles_keep_the_avatar_column_and_own_ones_do_not() => Ui.Run(async () =>
    {
        var other = new MessageBubble(new Message { Body = "第二条", FromId = 2 }, false);
        var mine = new MessageBubble(new Message { Body = "我的", Mine = true }, true);
        // Another member's bubble is 44 px wider than an own one with the same BubbleWidth: with
        // BubbleWidth 200 that is 256 against 212.
        Assert.Equal(44 + other.BubbleWidth + 12, other.Width);
        Assert.Equal(mine.BubbleWidth + 12, mine.Width);
        using var host = new Panel { BackColor = Theme.BgChat, Size = new Size(600, 100) };
        host.Controls.Add(other);
        using var bmp = new Bitmap(other.Width, other.Height);
        other.DrawToBitmap(bmp, new Rectangle(0, 0, other.Width, other.Height));
        // The pixel 2 px in from the bottom-right corner must show the host panel's BgChat colour,
        // not a painted bubble.
        Assert.Equal(Theme.BgChat.ToArgb(), bmp.GetPixel(other.Width - 2, other.Height - 2).ToArgb());
        // Keeps the lambda asynchronous so it matches the Func<Task> that Ui.Run takes.
        await Task.CompletedTask;
    });

    [Fact]
    public void J5_send_text_reaches_the_other_member_and_refreshes_the_list() => Ui.Run(async () =>
    {
        using var main = await Main();
        var chat = await Open(main, 102);
        var input = Ui.Field<TextBox>(chat, "_input");
        int before = (await App.Api.MessagesAsync(102)).Count;
        // Whitespace-only input must send nothing: the server's message count stays the same.
        input.Text = "   ";
        await Ui.CallAsync(chat, "SendAsync");
        Assert.Equal(before, (await App.Api.MessagesAsync(102)).Count);

        input.Text = "J5 你好";
        await Ui.CallAsync(chat, "SendAsync");
        Assert.Contains(Bubbles(chat), m => m.Body == "J5 你好" && m.Mine);
        var wang = await Ui.Other("13800000003");
        Assert.Equal("J5 你好", (await wang.MessagesAsync(102)).Last().Body);
        await Ui.Until(() => Rows(main).First(c => c.Id == 102).LastText == "J5 你好", "列表刷新");

        // A panel for a conversation the user is not in: the server rejects the send, the text
        // stays in the box and an error box appears.
        using var outsider = new ChatPanel(new Conv { Id = 999999, Name = "x" });
        var box = Ui.Field<TextBox>(outsider, "_input");
        box.Text = "发不出去";
        await Ui.CallAsync(outsider, "SendAsync");
        Assert.Equal("发不出去", box.Text);
        await Ui.Box("你不在该会话中");
    });

    [Fact]
    public void J14_pushed_messages_and_call_invites_reach_the_window() => Ui.Run(async () =>
    {
        var li = await Ui.Other();
        // Fifteen messages fill the chat so the pushed message is appended to an already long
        // list.
        for (int i = 0; i < 15; i++) await li.SendTextAsync(101, "J14 填满 " + i);
        using var main = await Main();
        // Waits for the socket, otherwise the next message could reach the window only through the
        // periodic refresh.
        await Ui.Until(() => App.Ws.Connected, "WebSocket");
        var chat = await Open(main, 101);
        await Ui.Until(() => Bubbles(chat).Any(m => m.Body == "J14 填满 14"), "消息");
        await li.SendTextAsync(101, "J14 推送");
        await Ui.Until(() => Bubbles(chat).Any(m => m.Body == "J14 推送"), "推送的消息");
        var items = Ui.Field<Panel>(chat, "_messages").Controls;
        // The pushed bubble must follow the previous one with a gap of 0 to 8 px.
        Assert.InRange(items[items.Count - 1].Top - items[items.Count - 2].Bottom, 0, 8);
        await li.SendTextAsync(100, "J14 群消息");
        await Ui.Until(() => Rows(main).First(c => c.Id == 100).LastText == "J14 群消息", "列表刷新");

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", li.Token);
        // Sends a video call invite with a raw HTTP request carrying the second account's bearer
        // token; the window must answer with a message box.
        await http.PostAsync(Api.BaseUrl + "/api/calls/invite", new StringContent("{\"convId\":101,\"kind\":\"video\"}", System.Text.Encoding.UTF8, "application/json"));
        await Ui.Box("李四 来电");
    });

    [Fact]
    public void J20_profile_shows_avatar_name_phone_and_buttons() => Ui.Run(async () =>
    {
        using var main = await Main();
        // A left click at (20, 20) on the rail opens the profile page, as the following wait
        // shows.
        Ui.Call(Ui.Field<RailPanel>(main, "_rail"), "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 20, 20, 0));
        var content = Ui.Field<Panel>(main, "_content");
        await Ui.Until(() => Ui.All(content).OfType<ProfileAvatar>().Any(), "资料页");
        Assert.Equal("张三", Ui.All(content).OfType<ProfileAvatar>().Single().DisplayName);
        var texts = Ui.All(content).Select(c => c.Text).ToList();
        foreach (var t in new[] { "张三", Ui.Me, "钱包（USDT）", "设置", "朋友圈", "我的二维码", "通知中心", "退出登录" }) Assert.Contains(t, texts);
        Ui.Call(main, "SelectTab", 0);
        var chat = await Open(main, 101);
        // After switching back and opening a chat, the chat panel must be the only child of
        // _content, so no profile control stays underneath.
        Assert.Same(chat, content.GetChildAtPoint(new Point(content.Width / 2, content.Height / 2)));
        Assert.Equal(new Control[] { chat }, content.Controls.Cast<Control>());
    });

    [Fact]
    public void J27_the_window_hides_to_the_tray_and_the_tray_menu_brings_it_back() => Ui.Run(async () =>
    {
        using var main = await Main();
        // Closing hides the window instead of disposing it.
        main.Close();
        await Ui.Until(() => !main.Visible, "关闭即隐藏");
        Assert.False(main.IsDisposed);
        var menu = Ui.Field<NotifyIcon>(main, "_tray").ContextMenuStrip!;
        // The tray menu items, in this order.
        Assert.Equal(new[] { "显示主界面", "打开通话窗口", "打开微维直播", "退出" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
        menu.Items[0].PerformClick();
        await Ui.Until(() => main.Visible, "显示主界面");
        // Minimizing hides the window as well.
        main.WindowState = FormWindowState.Minimized;
        await Ui.Until(() => !main.Visible, "最小化到托盘");
    });
}
