/*
 * Drives the contacts tab of the main window: each test signs in, shows MainForm, switches to tab
 * 1 and waits for ContactRow controls before acting. Contacts and Row read each row's private
 * _contact field, so assertions check the data behind a row rather than its painted text.
 * Context-menu actions and dialogs are answered by handlers queued with Ui.Next before the call
 * that opens the modal. Results are checked in the window and, where the server matters, through
 * App.Api or a second client from Ui.Other.
 */
using IxvaLio.UI;
using static IxvaLio.Tests.MainTests;

namespace IxvaLio.Tests;

public class ContactsTests
{
    /// <summary>
    /// Builds on MainTests.Main, which only waited for conversation rows; the contacts list fills
    /// separately, so this waits again until at least one ContactRow exists.
    /// </summary>
    static async Task<MainForm> ContactsTab()
    {
        var main = await Main();
        Ui.Call(main, "SelectTab", 1);
        await Ui.Until(() => Ui.All(main).OfType<ContactRow>().Any(), "通讯录");
        return main;
    }

    static List<Contact> Contacts(MainForm main) => Ui.All(main).OfType<ContactRow>().Select(r => Ui.Field<Contact>(r, "_contact")).ToList();
    /// <summary>
    /// First throws InvalidOperationException when no row has that name, so after a rename the
    /// caller must wait for the new name before looking it up.
    /// </summary>
    static ContactRow Row(MainForm main, string name) => Ui.All(main).OfType<ContactRow>().First(r => Ui.Field<Contact>(r, "_contact").Name == name);

    [Fact]
    public void J15_contacts_show_name_and_phone_and_a_click_opens_the_chat() => Ui.Run(async () =>
    {
        using var main = await ContactsTab();
        Assert.Contains(Contacts(main), c => c.Name == "王五" && c.Sub == "13800000003");
        // The old rows are captured before re-rendering so the test can prove RenderContactList
        // disposes them instead of leaving them in the control tree.
        var rows = Ui.All(main).OfType<ContactRow>().ToList();
        Ui.Call(main, "RenderContactList");
        Assert.All(rows, r => Assert.True(r.IsDisposed));
        Ui.Click(Row(main, "王五"));
        // Ui.Click raises OnClick directly and opening the chat is asynchronous, so the test polls
        // until _chat shows conversation 102.
        await Ui.Until(() => Ui.Field<ChatPanel?>(main, "_chat")?.ConvId == 102, "打开私聊");
    });

    [Fact]
    public void J16_contact_menu_sets_a_remark_shows_moments_blocks_and_deletes() => Ui.Run(async () =>
    {
        using var main = await ContactsTab();
        // Queued before the menu click because the remark prompt is modal; the watcher timer hands
        // the next modal form to this handler.
        Ui.Next(Dialogs.Fill("老李"));
        Ui.Menu(Row(main, "李四"), "设置备注");
        await Ui.Until(() => Contacts(main).Any(c => c.Name == "老李"), "备注");
        // Setting the remark back to the seed name keeps later lookups, here and in other tests,
        // working with the original nickname.
        Ui.Next(Dialogs.Fill("李四"));
        Ui.Menu(Row(main, "老李"), "设置备注");
        await Ui.Until(() => Contacts(main).Any(c => c.Name == "李四"), "改回备注");

        Ui.Menu(Row(main, "李四"), "查看朋友圈");
        await Ui.Until(() => Application.OpenForms.OfType<MomentsForm>().Any(f => f.Text == "李四 的朋友圈"), "朋友圈");
        Application.OpenForms.OfType<MomentsForm>().First().Close();

        Ui.Menu(Row(main, "郑十"), "加入黑名单");
        await Ui.Until(() => !Contacts(main).Any(c => c.Name == "郑十"), "拉黑");
        // Blocking is checked on the server too: the block list must hold an entry whose user
        // nickname matches.
        Assert.Contains(Ui.Items(await App.Api.BlocksAsync(), "blocks"), b => J.Str(J.Obj(b, "user"), "nickname") == "郑十");
        Ui.Menu(Row(main, "吴九"), "删除好友");
        await Ui.Until(() => !Contacts(main).Any(c => c.Name == "吴九"), "删除好友");
        // Deletion is checked from the other side: the deleted account, signed in separately, no
        // longer lists the signed-in user.
        var wu = await Ui.Other("13800000007");
        Assert.DoesNotContain(await wu.ContactsAsync(), c => c.Name == "张三");
    });

    [Fact]
    public void J17_add_friend_searches_by_phone_and_sends_the_request() => Ui.Run(async () =>
    {
        using var main = await ContactsTab();
        Ui.Next(async f =>
        {
            // Single throws unless the add-friend dialog has exactly one TextBox.
            Ui.All(f).OfType<TextBox>().Single().Text = "13800000005";
            Ui.Click(f, "搜索");
            // DoubleClickItem returns a handler, and it is applied at once to the same dialog to
            // pick the search result.
            await Dialogs.DoubleClickItem("孙七")(f);
            await Ui.Box("好友申请已发送");
            // Mono ignores Close() on a form that a message box still disables; DialogResult ends it once the box is gone.
            f.DialogResult = DialogResult.Cancel;
        });
        await Ui.CallAsync(main, "AddFriendAsync");
        var sun = await Ui.Other("13800000005");
        var req = Ui.Items(await sun.FriendRequestsAsync(), "incoming").First();
        Assert.Equal(("张三", "pending"), (J.Str(J.Obj(req, "from"), "nickname"), J.Str(req, "status")));
    });

    [Fact]
    public void J18_friend_requests_are_accepted_with_a_double_click() => Ui.Run(async () =>
    {
        using var main = await ContactsTab();
        // The first call runs before any request exists, so the empty-list message box is
        // expected.
        await Ui.CallAsync(main, "FriendRequestsAsync");
        await Ui.Box("暂无待处理的好友申请");
        var zhou = await Ui.Other("13800000006");
        // Sends the request to user id 1, the id the QR test expects for the account Ui.Me signs
        // in as.
        await zhou.AddFriendRequestAsync(1, "你好");
        Ui.Next(Dialogs.DoubleClickItem("周八 请求加你为好友"));
        await Ui.CallAsync(main, "FriendRequestsAsync");
        await Ui.Until(() => Contacts(main).Any(c => c.Name == "周八"), "新好友");
    });

    [Fact]
    public void J19_block_list_unblocks_with_a_double_click() => Ui.Run(async () =>
    {
        using var main = await ContactsTab();
        var tools = Ui.Field<FlowLayoutPanel>(main, "_contactTools");
        // Layout checks: the block-list button must fit inside the toolbar, and the first contact
        // row must start below it.
        Assert.True(tools.ClientRectangle.Contains(Ui.Find<Button>(tools, "黑名单").Bounds));
        var first = Ui.All(main).OfType<ContactRow>().First();
        Assert.True(first.Parent!.Top + first.Top >= tools.Bottom);
        // Clears every existing block first (J16 adds one), so the empty-list message does not
        // depend on test order.
        foreach (var b in Ui.Items(await App.Api.BlocksAsync(), "blocks")) await App.Api.UnblockAsync(J.Long(J.Obj(b, "user"), "id"));
        await Ui.CallAsync(main, "BlockListAsync");
        await Ui.Box("黑名单为空");
        // Blocks user id 4 so the list holds exactly one entry for the handler to double-click.
        await App.Api.BlockUserAsync(4);
        Ui.Next(Dialogs.DoubleClickItem("赵六"));
        await Ui.CallAsync(main, "BlockListAsync");
        await Ui.Box("已移出黑名单");
        Assert.Empty(Ui.Items(await App.Api.BlocksAsync(), "blocks"));
    });
}
