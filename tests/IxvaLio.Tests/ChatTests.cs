/*
 * Exercises the chat panel and the group info window: sending picked images, files and stickers,
 * the message context menu, multi-select deletion, voice to text, message search, and the group
 * notice, muting, QR link and leaving. Each test reaches private members by name, then checks both
 * the server's messages or group data through App.Api and the controls shown. Several end by
 * signing out and expecting the not-signed-in message for the same action.
 */
using IxvaLio.UI;
using static IxvaLio.Tests.MainTests;

namespace IxvaLio.Tests;

public class ChatTests
{
    /// <summary>
    /// Writes a test file into the temp folder, overwriting any earlier copy. A .png name copies
    /// the app's Assets/logo.png so it is a real image, and bytes is ignored. Any other name gets
    /// that many zero bytes: for example, 3 * 1024 gives the 3 KB shown for j6-report.bin.
    /// </summary>
    static string TempFile(string name, int bytes)
    {
        var path = Path.Combine(Path.GetTempPath(), name);
        if (name.EndsWith(".png")) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "logo.png"), path, true);
        else File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    [Fact]
    public void J6_picked_image_and_file_are_uploaded_and_shown() => Ui.Run(async () =>
    {
        using var main = await Main();
        var chat = await Open(main, 102);
        Ui.Next(Dialogs.PickFile(TempFile("j6.png", 0)));
        await Ui.CallAsync(chat, "PickAndSendAsync", true);
        Ui.Next(Dialogs.PickFile(TempFile("j6-report.bin", 3 * 1024)));
        await Ui.CallAsync(chat, "PickAndSendAsync", false);
        // Takes the newest two messages, newest first: sent[0] is the file sent second and sent[1]
        // is the image sent first.
        var sent = (await App.Api.MessagesAsync(102)).AsEnumerable().Reverse().Take(2).ToList();
        Assert.Equal(("file", "image"), (sent[0].Type, sent[1].Type));
        Assert.All(sent, m => Assert.NotEqual("", m.FileUrl));
        var area = Ui.Field<Panel>(chat, "_messages");
        await Ui.Until(() => Ui.All(area).OfType<PictureBox>().Any(p => p.Image != null), "图片气泡");
        var file = Ui.All(area).OfType<LinkLabel>().Single(l => l.Text == "[文件] j6-report.bin  3 KB");
        // Layout checks: the file bubble must fit inside the message area's width, and the control
        // after it must start at or below its bottom edge.
        Assert.True(file.Right <= area.ClientSize.Width, "文件气泡超出右边");
        Assert.True(area.Controls[area.Controls.IndexOf(file) + 1].Top >= file.Bottom, "未读被文件气泡盖住");
    });

    [Fact]
    public void J7_a_picked_sticker_goes_out_as_an_image_with_its_file() => Ui.Run(async () =>
    {
        using var main = await Main();
        var chat = await Open(main, 102);
        // Handles the sticker picker once it opens. It must offer two stickers, and Task.Yield
        // puts the click in a later continuation rather than in the handler's first synchronous
        // part.
        Ui.Next(async f =>
        {
            var stickers = Ui.All(f).OfType<PictureBox>().ToList();
            Assert.Equal(2, stickers.Count);
            await Task.Yield();
            Ui.Click(stickers[0]);
        });
        await Ui.CallAsync(chat, "SendStickerAsync");
        var last = (await App.Api.MessagesAsync(102)).Last();
        Assert.Equal(("image", "[表情包]"), (last.Type, last.Body));
        Assert.NotEqual("", last.FileUrl);
        await Ui.Until(() => Ui.All(Ui.Field<Panel>(chat, "_messages")).OfType<PictureBox>().Any(), "表情包图片");
    });

    /// <summary>
    /// Finds a bubble by the body of its private message. When several bubbles share that text, the
    /// last one found is used.
    /// </summary>
    static MessageBubble Bubble(ChatPanel chat, string body) =>
        Ui.All(chat).OfType<MessageBubble>().Last(b => Ui.Field<IxvaLio.Message>(b, "_message").Body == body);

    [Fact]
    public void J8_message_menu_edits_recalls_favourites_forwards_deletes_and_copies() => Ui.Run(async () =>
    {
        await Ui.SignIn();
        await App.Api.SendTextAsync(102, "J8 原文");
        await App.Api.SendTextAsync(102, "J8 撤回我");
        await App.Api.SendTextAsync(102, "J8 删掉我");
        using var main = await Main();
        var chat = await Open(main, 102);
        await Ui.Until(() => Bubbles(chat).Any(m => m.Body == "J8 删掉我"), "消息");

        Ui.Menu(Bubble(chat, "J8 原文"), "复制");
        Assert.Equal("J8 原文", Clipboard.GetText());
        Ui.Next(Dialogs.Fill("J8 改过"));
        Ui.Menu(Bubble(chat, "J8 原文"), "编辑");
        await Ui.Until(() => Bubbles(chat).Any(m => m.Body == "J8 改过"), "编辑");
        Ui.Menu(Bubble(chat, "J8 撤回我"), "撤回");
        // A recalled message is replaced in the list by a recall notice rather than removed.
        await Ui.Until(() => Bubbles(chat).Any(m => m.Body == "张三 撤回了一条消息"), "撤回");
        Ui.Menu(Bubble(chat, "J8 改过"), "收藏");
        await Ui.Box("已收藏");
        Ui.Next(Dialogs.DoubleClickItem("产品讨论群"));
        Ui.Menu(Bubble(chat, "J8 改过"), "转发");
        await Ui.Box("已转发");
        // Conversation 100 is the group double-clicked in the forward dialog, the same one the
        // group info test opens, so the forwarded text must be its last message.
        Assert.Equal("J8 改过", (await App.Api.MessagesAsync(100)).Last().Body);
        Ui.Menu(Bubble(chat, "J8 删掉我"), "删除");
        await Ui.Until(() => !Bubbles(chat).Any(m => m.Body == "J8 删掉我"), "删除");
        Assert.DoesNotContain(await App.Api.MessagesAsync(102), m => m.Body == "J8 删掉我");
    });

    [Fact]
    public void J8_multi_select_marks_only_the_chosen_bubble_then_deletes_the_selection() => Ui.Run(async () =>
    {
        await Ui.SignIn();
        await App.Api.SendTextAsync(102, "J8 多选一");
        await App.Api.SendTextAsync(102, "J8 多选二");
        await App.Api.SendMediaAsync(102, "file", "", await App.Api.UploadAsync(TempFile("j8.bin", 10), "application/octet-stream"));
        using var main = await Main();
        var chat = await Open(main, 102);
        await Ui.Until(() => Bubbles(chat).Any(m => m.Body == "J8 多选二") && Ui.All(chat).OfType<LinkLabel>().Any(), "消息");
        var file = Ui.All(chat).OfType<LinkLabel>().Last();
        // Keeps only plain Label controls that sit beside the file link, matched by exact type so
        // LinkLabel is excluded. Their colours are compared after selection.
        var receipts = Ui.All(chat).OfType<Label>().Where(l => l.GetType() == typeof(Label) && l.Parent == file.Parent).ToList();
        var before = receipts.Select(l => l.BackColor).ToList();
        Ui.Menu(file, "多选");
        Ui.Call(file, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
        // The file link keeps Theme.BubbleSelf both while selected and after cancelling, and its
        // sibling labels keep their colours, so selecting does not repaint these controls.
        Assert.Equal(Theme.BubbleSelf, file.BackColor);
        Ui.Click(chat, "取消");
        Assert.Equal(Theme.BubbleSelf, file.BackColor);
        Assert.NotEmpty(receipts);
        Assert.Equal(before, receipts.Select(l => l.BackColor));
        Ui.Menu(Bubble(chat, "J8 多选一"), "多选");
        // Entering multi-select from one bubble's menu marks that bubble alone. A later click on
        // another bubble adds it, which gives the count of 2.
        Assert.Equal(new[] { "J8 多选一" }, Ui.All(chat).OfType<MessageBubble>().Where(b => b.Selected).Select(b => Ui.Field<IxvaLio.Message>(b, "_message").Body));
        Ui.Call(Bubble(chat, "J8 多选二"), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 50, 10, 0));
        Assert.Equal("已选择 2 条", Ui.Field<Label>(chat, "_selectCount").Text);
        var shown = Ui.Field<Panel>(chat, "_messages").Controls.Cast<Control>().ToList();
        await Ui.CallAsync(chat, "DeleteSelectedAsync");
        Assert.DoesNotContain(await App.Api.MessagesAsync(102), m => m.Body.StartsWith("J8 多选"));
        Assert.DoesNotContain(Bubbles(chat), m => m.Body.StartsWith("J8 多选"));
        Assert.False(Ui.Field<Panel>(chat, "_selectBar").Visible);
        // Every control shown before deleting is disposed afterwards, so the message area is
        // rebuilt rather than reused.
        Assert.All(shown, c => Assert.True(c.IsDisposed));

        // Starts a selection and then signs out, so deleting must fail with the not-signed-in
        // message.
        Ui.Menu(Ui.All(chat).OfType<MessageBubble>().Last(), "多选");
        await App.Api.LogoutAsync();
        Ui.Click(chat, "删除");
        await Ui.Box("未登录或登录已过期");
    });

    [Fact]
    public void J8_voice_to_text_shows_the_recognised_words() => Ui.Run(async () =>
    {
        var li = await Ui.Other();
        // The expected recognised words are the uploaded file's name without its extension.
        var up = await li.UploadAsync(TempFile("明天见.bin", 10), "audio/mpeg");
        await li.SendMediaAsync(101, "voice", "", up);
        using var main = await Main();
        var chat = await Open(main, 101);
        var area = Ui.Field<Panel>(chat, "_messages");
        await Ui.Until(() => Ui.All(area).OfType<LinkLabel>().Any(l => l.Text.StartsWith("[语音] 明天见")), "语音气泡");
        Ui.Menu(Ui.All(area).OfType<LinkLabel>().Last(l => l.Text.StartsWith("[语音]")), "转文字");
        await Ui.Box("明天见");
    });

    [Fact]
    public void J9_search_lists_matching_bodies_or_says_none() => Ui.Run(async () =>
    {
        using var main = await Main();
        var chat = await Open(main, 101);
        var results = new List<string>();
        Ui.Next(async f =>
        {
            var input = Ui.All(f).OfType<TextBox>().Single();
            var list = Ui.All(f).OfType<ListBox>().Single();
            foreach (var q in new[] { "吃饭", "不存在的词" })
            {
                input.Text = q;
                // Clearing first makes the wait below see the new query's items instead of the
                // previous query's.
                list.Items.Clear();
                Ui.Call(input, "OnKeyDown", new KeyEventArgs(Keys.Enter));
                await Ui.Until(() => list.Items.Count > 0, "搜索结果");
                results.AddRange(list.Items.Cast<string>());
            }
            f.Close();
        });
        Ui.Call(chat, "SearchDialog");
        // Expects one matching body for the first query and the fallback line for a word that
        // matches nothing.
        Assert.Equal(new[] { "明天一起吃饭吧", "没有匹配的消息" }, results);
    });

    [Fact]
    public void J10_group_info_notice_roles_mute_and_qr() => Ui.Run(async () =>
    {
        await Ui.SignIn();
        using var form = await Ui.Shown(new GroupInfoForm(100, "产品讨论群"));
        var members = Ui.Field<ListBox>(form, "_members");
        await Ui.Until(() => members.Items.Count == 3, "成员");
        Assert.Equal(new[] { "张三（群主）", "李四（管理员）", "王五" }, members.Items.Cast<string>());
        var quit = Ui.Find<Button>(form, "退出群聊");
        Assert.True(quit.Parent!.ClientRectangle.Contains(quit.Bounds));
        Ui.Field<TextBox>(form, "_notice").Text = "J10 新公告";
        await Ui.CallAsync(form, "UpdateNoticeAsync");
        Assert.Equal("J10 新公告", J.Str(J.Obj(await App.Api.GroupDetailAsync(100), "conv"), "notice"));
        // Index 2 is the third member, the one listed without a role. The status then reports a
        // ten-minute mute.
        members.SelectedIndex = 2;
        await Ui.CallAsync(form, "MuteAsync");
        Assert.Equal("已禁言 10 分钟", Ui.Field<Label>(form, "_status").Text);
        var wang = await Ui.Other("13800000003");
        Assert.Equal("你已被禁言", (await Assert.ThrowsAsync<ApiException>(() => wang.SendTextAsync(100, "说话"))).Message);
        // Acts as that member to show that muting someone fails without the owner or admin role.
        // The token is restored afterwards so the later steps run as the signed-in user.
        App.Api.Token = wang.Token;
        using var asWang = await Ui.Shown(new GroupInfoForm(100, "产品讨论群"));
        await Ui.Until(() => Ui.Field<ListBox>(asWang, "_members").Items.Count == 3, "王五看到的成员");
        Ui.Field<ListBox>(asWang, "_members").SelectedIndex = 0;
        await Ui.CallAsync(asWang, "MuteAsync");
        await Ui.Box("仅群主或管理员可操作");
        App.Api.Token = App.Current.Token;

        Ui.Click(form, "群二维码");
        await Ui.Until(() => Ui.Field<Label>(form, "_status").Text.StartsWith("群二维码链接已复制"), "二维码");
        // The copied link ends with the QR path for group 100.
        Assert.EndsWith("/qr/group/100", Clipboard.GetText());

        await App.Api.LogoutAsync();
        Ui.Click(form, "禁言选中成员");
        await Ui.Box("未登录或登录已过期");
    });

    [Fact]
    public void J10_an_owner_who_leaves_hands_the_group_on() => Ui.Run(async () =>
    {
        await Ui.SignIn();
        using var form = await Ui.Shown(new GroupInfoForm(103, "读书会"));
        await Ui.CallAsync(form, "LeaveAsync");
        await Ui.Box("已退出群聊");
        Assert.DoesNotContain(await App.Api.ConvsAsync(), c => c.Id == 103);
        var sun = await Ui.Other("13800000005");
        // After the owner leaves, the first member another account sees has the owner role, so
        // ownership passed on.
        Assert.Equal("owner", J.Str(Ui.Items(await sun.GroupDetailAsync(103), "members")[0], "role"));
    });
}
