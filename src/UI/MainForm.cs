/*
 * The main window lays out a navigation rail, a list column and a content area. The list column
 * shows either conversations or contacts, and the content area holds either a ChatPanel or a
 * profile card. SelectTab sets _tab, which decides what the list renders; LoadConvsAsync and
 * LoadContactsAsync replace the cached lists from App.Api and redraw only when their tab is
 * current. New data arrives from a 30-second timer, from App.WsEvent pushes handled in OnWsEvent,
 * and after the open chat sends a message. A user close hides the window to the tray, and only
 * ExitApp and Logout set _exiting so that a close goes through.
 */
using System.Text.Json;

namespace IxvaLio.UI;

internal sealed class MainForm : Form
{
    private readonly RailPanel _rail = new();
    private readonly Panel _listHost = new();
    private readonly Label _listTitle = new();
    private readonly FlowLayoutPanel _listFlow = new();
    /// <summary>
    /// Assigned in the constructor rather than by an initializer because its buttons' handlers call
    /// instance methods, which a field initializer cannot reference; it is visible only on the
    /// contacts tab.
    /// </summary>
    private readonly FlowLayoutPanel _contactTools;
    private readonly Panel _content = new();
    private readonly NotifyIcon _tray = new();
    /// <summary>
    /// RefreshAsync runs every 30 seconds; the timer is started in the constructor, before the
    /// window is first shown.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 30000 };

    /// <summary>
    /// The one open conversation panel, or null before any chat is opened and after ShowProfile;
    /// OpenChat disposes the previous panel before replacing it.
    /// </summary>
    private ChatPanel? _chat;
    /// <summary>
    /// Created once by StartCallOnline and left null if its construction threw.
    /// </summary>
    private CallOnlineForm? _callOnline;
    private List<Conv> _convs = new();
    private List<Contact> _contacts = new();
    /// <summary>
    /// 0 is messages, 1 is contacts, and any other value is the profile; it starts at 0 to match
    /// the list title set in the constructor.
    /// </summary>
    private int _tab;
    /// <summary>
    /// Lets OnFormClosing pass a close through instead of hiding to the tray; set only by Logout
    /// and ExitApp.
    /// </summary>
    private bool _exiting;

    public MainForm()
    {
        Text = "pelsanex";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(940, 620);
        Size = new Size(1120, 740);
        BackColor = Theme.BgList;
        Font = Theme.FontUI;
        // If icon extraction fails, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // 导航栏
        _rail.Dock = DockStyle.Left;
        _rail.Width = 68;
        // The profile button goes to index 2, which SelectTab handles in the same branch as any
        // index other than 0 or 1.
        _rail.ProfileClicked += (_, _) => SelectTab(2);
        _rail.NavSelected += (_, index) => SelectTab(index);

        // 列表区
        _listHost.Dock = DockStyle.Left;
        _listHost.Width = 300;
        _listHost.BackColor = Theme.BgList;

        _listTitle.Dock = DockStyle.Top;
        _listTitle.Height = 52;
        _listTitle.Font = Theme.FontName;
        _listTitle.ForeColor = Theme.Text;
        _listTitle.TextAlign = ContentAlignment.MiddleLeft;
        _listTitle.Padding = new Padding(18, 0, 0, 0);
        _listTitle.Text = "消息";

        _listFlow.Dock = DockStyle.Fill;
        _listFlow.AutoScroll = true;
        _listFlow.FlowDirection = FlowDirection.TopDown;
        _listFlow.WrapContents = false;
        _listFlow.BackColor = Theme.BgList;
        _listFlow.Padding = new Padding(0, 4, 0, 0);
        // Rows are re-widened whenever the list resizes so that they keep filling its width.
        _listFlow.Resize += (_, _) => ResizeRows();

        _contactTools = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 44, Visible = false, Padding = new Padding(6),
            BackColor = Theme.BgList, WrapContents = false
        };
        _contactTools.Controls.Add(ToolButton("加好友", async (_, _) => await AddFriendAsync()));
        _contactTools.Controls.Add(ToolButton("好友申请", async (_, _) => await FriendRequestsAsync()));
        _contactTools.Controls.Add(ToolButton("黑名单", async (_, _) => await BlockListAsync()));

        // WinForms docks the last-added control first, so the title takes the top, the tools sit
        // below it, and the flow panel fills the rest.
        _listHost.Controls.Add(_listFlow);
        _listHost.Controls.Add(_contactTools);
        _listHost.Controls.Add(_listTitle);

        _content.Dock = DockStyle.Fill;
        _content.BackColor = Theme.BgChat;

        // The same reverse docking order places the rail at the far left, the list host beside it,
        // and the content area in the remaining space.
        Controls.Add(_content);
        Controls.Add(_listHost);
        Controls.Add(_rail);

        BuildTray();

        // The context is captured on the thread that builds the form, before WsEvent is
        // subscribed.
        App.Ui = SynchronizationContext.Current;
        App.WsEvent += OnWsEvent;
        // The WinForms timer ticks on the UI thread, so RefreshAsync and the redraws it triggers
        // run there.
        _refresh.Tick += async (_, _) => await RefreshAsync();
        _refresh.Start();

        // Connecting and the first loads wait until the window is displayed; conversations load
        // before contacts, and the call window is created last.
        Shown += async (_, _) =>
        {
            App.EnsureConnected();
            await LoadConvsAsync();
            await LoadContactsAsync();
            StartCallOnline();
        };
        FormClosing += OnFormClosing;
        // Minimizing hides the window instead; the tray double-click and the tray menu restore it
        // with Show and a Normal window state.
        Resize += (_, _) =>
        {
            if (WindowState == FormWindowState.Minimized)
            {
                Hide();
                _tray.ShowBalloonTip(1200, "pelsanex", "已最小化到托盘，双击图标可恢复。", ToolTipIcon.None);
            }
        };
    }

    // ---------------------------------------------------------------------
    // 托盘
    // ---------------------------------------------------------------------

    private void StartCallOnline()
    {
        // Both the setup and the invite handler swallow every exception, so a failing call window
        // does not interrupt startup.
        try
        {
            // Repeated calls keep the single existing instance.
            if (_callOnline != null) return;
            _callOnline = new CallOnlineForm();
            _callOnline.CallIncoming += () =>
            {
                try
                {
                    _tray.ShowBalloonTip(3000, "通话邀请", "收到语音/视频通话，正在打开通话窗口…", ToolTipIcon.Info);
                    // Re-shows the tray icon in case it was hidden before the call window is
                    // brought up.
                    if (!_tray.Visible)
                        _tray.Visible = true;
                    _callOnline.ShowCallWindow();
                }
                catch { /* 忽略 */ }
            };
            // The form is shown once, creating its window, and HideToBackground is then called on
            // it, so it stays alive without being displayed until CallIncoming or the tray menu
            // opens it.
            _callOnline.Show();
            _callOnline.HideToBackground();
        }
        catch { /* 忽略 */ }
    }

    private void BuildTray()
    {
        try { _tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        _tray.Text = "pelsanex";
        _tray.Visible = true;
        var menu = new ContextMenuStrip();
        // WindowState is reset after Show because the window may have been hidden while minimized
        // by the Resize handler.
        menu.Items.Add("显示主界面", null, (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
        menu.Items.Add("打开通话窗口", null, (_, _) => { _callOnline?.ShowCallWindow(); });
        // Each click creates a new LiveForm owned by this window.
        menu.Items.Add("打开微维直播", null, (_, _) => new LiveForm().Show(this));
        menu.Items.Add("退出", null, (_, _) => ExitApp());
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
    }

    // ---------------------------------------------------------------------
    // 通讯录：好友操作
    // ---------------------------------------------------------------------

    private static Button ToolButton(string text, EventHandler click)
    {
        // Gives the three contact toolbar buttons a shared look; the right margin of 8 spaces them
        // apart in the flow panel.
        var b = new Button { Text = text, Width = 92, Height = 32 };
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = Theme.Card;
        b.ForeColor = Theme.Text;
        b.Font = Theme.FontUI;
        b.Margin = new Padding(0, 0, 8, 0);
        b.FlatAppearance.BorderColor = Theme.Line;
        b.Click += click;
        return b;
    }

    /// <summary>
    /// Builds a new menu for each contact row, with each handler closing over that contact. Remark,
    /// block and delete reload the contacts on success and show the exception message on failure.
    /// </summary>
    private ContextMenuStrip ContactMenu(Contact contact)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("查看朋友圈", null, (_, _) => new MomentsForm(contact.UserId, contact.Name).Show(this));
        menu.Items.Add("设置备注", null, async (_, _) =>
        {
            // A null result from Prompt.Show counts as cancel; v[0] is the single field's value,
            // trimmed before it is sent.
            if (Prompt.Show("设置备注", new[] { ("备注名（最多 20 字）", contact.Name) }, out var v) == null) return;
            try { await App.Api.UpdateContactRemarkAsync(contact.UserId, v[0].Trim()); await LoadContactsAsync(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "备注失败"); }
        });
        menu.Items.Add("加入黑名单", null, async (_, _) =>
        {
            if (MessageBox.Show("拉黑后将解除好友关系，确定？", "提示", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try { await App.Api.BlockUserAsync(contact.UserId); await LoadContactsAsync(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "拉黑失败"); }
        });
        menu.Items.Add("删除好友", null, async (_, _) =>
        {
            if (MessageBox.Show($"确定删除好友「{contact.Name}」？", "提示", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try { await App.Api.DeleteContactAsync(contact.UserId); await LoadContactsAsync(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "删除失败"); }
        });
        return menu;
    }

    private async Task AddFriendAsync()
    {
        // The dialog is modal. Its search and request handlers run while ShowDialog is open, and
        // the using declaration disposes the form after it closes.
        using var form = new Form
        {
            Text = "添加朋友",
            Size = new Size(460, 480),
            StartPosition = FormStartPosition.CenterParent,
            Font = Theme.FontUI
        };
        var input = new TextBox { Bounds = new Rectangle(16, 16, 300, 32), PlaceholderText = "手机号或昵称" };
        var search = new Button { Text = "搜索", Bounds = new Rectangle(324, 16, 100, 32) };
        var list = new ListBox { Bounds = new Rectangle(16, 60, 408, 360), Font = Theme.FontUI };
        form.Controls.AddRange(new Control[] { input, search, list });

        // Holds the returned users in the same order as the list items, so SelectedIndex finds the
        // matching JSON; both collections are cleared together on each search.
        var found = new List<JsonElement>();
        search.Click += async (_, _) =>
        {
            try
            {
                var r = await App.Api.SearchUsersAsync(input.Text.Trim());
                list.Items.Clear();
                found.Clear();
                // A response without a users array leaves the list empty without an error.
                if (r.TryGetProperty("users", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var u in arr.EnumerateArray())
                    {
                        found.Add(u);
                        list.Items.Add($"{J.Str(u, "nickname")}  {J.Str(u, "phone")}");
                    }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "搜索失败"); }
        };
        list.DoubleClick += async (_, _) =>
        {
            // Guards against no selection and against an index beyond the current results.
            if (list.SelectedIndex < 0 || list.SelectedIndex >= found.Count) return;
            var u = found[list.SelectedIndex];
            try
            {
                // The greeting is built from the signed-in user's nickname.
                await App.Api.AddFriendRequestAsync(J.Long(u, "id"), "你好，我是" + App.Current.Nickname);
                MessageBox.Show("好友申请已发送", "提示");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "发送失败"); }
        };
        form.ShowDialog(this);
    }

    private async Task FriendRequestsAsync()
    {
        try
        {
            // Only incoming requests whose status is "pending" are listed. pending and labels are
            // filled in step, so list index i maps to pending[i].
            var j = await App.Api.FriendRequestsAsync();
            var pending = new List<JsonElement>();
            var labels = new List<string>();
            if (j.TryGetProperty("incoming", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var f in arr.EnumerateArray())
                {
                    if (J.Str(f, "status") != "pending") continue;
                    pending.Add(f);
                    labels.Add($"{J.Str(J.Obj(f, "from"), "nickname")} 请求加你为好友");
                }
            // With nothing pending, a message is shown and no dialog opens.
            if (labels.Count == 0)
            {
                MessageBox.Show("暂无待处理的好友申请", "提示");
                return;
            }
            using var form = new Form { Text = "好友申请", Size = new Size(420, 420), StartPosition = FormStartPosition.CenterParent, Font = Theme.FontUI };
            var list = new ListBox { Dock = DockStyle.Fill, Font = Theme.FontUI };
            foreach (var l in labels) list.Items.Add(l);
            form.Controls.Add(list);
            list.DoubleClick += async (_, _) =>
            {
                int i = list.SelectedIndex;
                if (i < 0) return;
                try
                {
                    // On success the dialog closes and the contacts reload so that the new friend
                    // appears; if accepting throws, the dialog stays open for another try.
                    await App.Api.AcceptFriendRequestAsync(J.Long(pending[i], "id"));
                    MessageBox.Show("已同意", "提示");
                    form.Close();
                    await LoadContactsAsync();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "操作失败"); }
            };
            form.ShowDialog(this);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "加载失败"); }
    }

    private async Task BlockListAsync()
    {
        try
        {
            // blocks and labels are filled in step, and each entry's label and unblock id both
            // come from its nested user object.
            var j = await App.Api.BlocksAsync();
            var blocks = new List<JsonElement>();
            var labels = new List<string>();
            if (j.TryGetProperty("blocks", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var b in arr.EnumerateArray())
                {
                    blocks.Add(b);
                    labels.Add(J.Str(J.Obj(b, "user"), "nickname"));
                }
            // With an empty list, a message is shown and no dialog opens.
            if (labels.Count == 0)
            {
                MessageBox.Show("黑名单为空", "提示");
                return;
            }
            using var form = new Form { Text = "黑名单（双击移出）", Size = new Size(380, 420), StartPosition = FormStartPosition.CenterParent, Font = Theme.FontUI };
            var list = new ListBox { Dock = DockStyle.Fill, Font = Theme.FontUI };
            foreach (var l in labels) list.Items.Add(l);
            form.Controls.Add(list);
            list.DoubleClick += async (_, _) =>
            {
                int i = list.SelectedIndex;
                if (i < 0) return;
                try
                {
                    await App.Api.UnblockAsync(J.Long(J.Obj(blocks[i], "user"), "id"));
                    MessageBox.Show("已移出黑名单", "提示");
                    form.Close();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "操作失败"); }
            };
            form.ShowDialog(this);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "加载失败"); }
    }

    /// <summary>
    /// Shows the link as read-only text with copy and open buttons. Clipboard and process-start
    /// failures are ignored.
    /// </summary>
    private void ShowQr(string title, string url)
    {
        using var form = new Form { Text = title, Size = new Size(460, 220), StartPosition = FormStartPosition.CenterParent, Font = Theme.FontUI };
        var hint = new Label { Text = "在手机浏览器打开以下链接，或复制后用 App 扫码：", Location = new Point(16, 16), AutoSize = true };
        var box = new TextBox { Text = url, Bounds = new Rectangle(16, 46, 420, 30), ReadOnly = true };
        var copy = new Button { Text = "复制链接", Bounds = new Rectangle(16, 90, 100, 32) };
        var open = new Button { Text = "浏览器打开", Bounds = new Rectangle(126, 90, 120, 32) };
        copy.Click += (_, _) => { try { Clipboard.SetText(url); } catch { } };
        // UseShellExecute is set so that the URL is passed to the system's default handler rather
        // than started as an executable.
        open.Click += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { } };
        form.Controls.AddRange(new Control[] { hint, box, copy, open });
        form.ShowDialog(this);
    }

    // ---------------------------------------------------------------------
    // 标签
    // ---------------------------------------------------------------------

    private void SelectTab(int index)
    {
        // _tab is set before rendering because RenderConvList and RenderContactList return early
        // unless it matches their tab.
        _tab = index;
        _rail.Active = index;
        _rail.Invalidate();
        if (index == 0)
        {
            _listTitle.Text = "消息";
            _listHost.Visible = true;
            _contactTools.Visible = false;
            RenderConvList();
        }
        else if (index == 1)
        {
            _listTitle.Text = "通讯录";
            _listHost.Visible = true;
            _contactTools.Visible = true;
            RenderContactList();
        }
        else
        {
            // Hiding the list column lets the content area fill the space for the profile card.
            _listHost.Visible = false;
            ShowProfile();
        }
    }

    // ---------------------------------------------------------------------
    // 数据
    // ---------------------------------------------------------------------

    private async Task RefreshAsync()
    {
        // Only conversations refresh on the timer, and only while the messages tab is open;
        // EnsureConnected runs on every tick.
        if (_tab == 0) await LoadConvsAsync();
        App.EnsureConnected();
    }

    private async Task LoadConvsAsync()
    {
        try
        {
            // On failure the previous list and the current rows are kept, and the error is
            // swallowed.
            _convs = await App.Api.ConvsAsync();
            if (_tab == 0) RenderConvList();
        }
        catch { }
    }

    private async Task LoadContactsAsync()
    {
        try
        {
            _contacts = await App.Api.ContactsAsync();
            if (_tab == 1) RenderContactList();
        }
        catch { }
    }

    private void RenderConvList()
    {
        // Loads that finish on another tab still update _convs, but they do not redraw the list.
        if (_tab != 0) return;
        _listFlow.SuspendLayout();
        // Disposing rows before Clear matters because Controls.Clear only detaches controls and
        // does not dispose them. Every re-render would otherwise leak the old rows' handles.
        // Dispose removes each row from the collection, so a copy is walked.
        foreach (var c in _listFlow.Controls.Cast<Control>().ToArray()) c.Dispose();
        _listFlow.Controls.Clear();
        foreach (var conv in _convs)
        {
            // Each row's handler captures its own conv, because the foreach variable is new on
            // each iteration.
            var row = new ConvRow(conv);
            row.Opened += (_, _) => OpenChat(conv);
            _listFlow.Controls.Add(row);
        }
        _listFlow.ResumeLayout();
        // Called after ResumeLayout so that the scrollbar's visibility reflects the new rows.
        ResizeRows();
    }

    private void RenderContactList()
    {
        if (_tab != 1) return;
        _listFlow.SuspendLayout();
        // A row does not dispose the menu it was given, so each menu goes with its row.
        foreach (var c in _listFlow.Controls.Cast<Control>().ToArray()) { c.ContextMenuStrip?.Dispose(); c.Dispose(); }
        _listFlow.Controls.Clear();
        foreach (var contact in _contacts)
        {
            var row = new ContactRow(contact);
            row.Opened += async (_, _) => await OpenContactAsync(contact);
            row.ContextMenuStrip = ContactMenu(contact);
            _listFlow.Controls.Add(row);
        }
        _listFlow.ResumeLayout();
        ResizeRows();
    }

    private void ResizeRows()
    {
        // Example: a client width of 300 with the vertical scrollbar showing and a 17-pixel bar
        // gives 283; rows never get narrower than 200.
        int w = _listFlow.ClientSize.Width - (_listFlow.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0);
        foreach (Control c in _listFlow.Controls) c.Width = Math.Max(200, w);
    }

    private async Task OpenContactAsync(Contact contact)
    {
        try
        {
            // The direct conversation returned for that user is opened like any conversation from
            // the list; a failure shows a warning and leaves the current view as it is.
            var conv = await App.Api.DirectConvAsync(contact.UserId);
            OpenChat(conv);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ---------------------------------------------------------------------
    // 打开会话
    // ---------------------------------------------------------------------

    private async void OpenChat(Conv conv)
    {
        // A failed mark-read is ignored so that the chat still opens.
        try { await App.Api.MarkReadAsync(conv.Id); } catch { }
        if (_chat != null)
        {
            // The old panel is detached and disposed before the new one replaces it.
            _content.Controls.Remove(_chat);
            _chat.Dispose();
        }
        _chat = new ChatPanel(conv);
        // 自己发出的消息也刷新会话列表，和收到推送时一样。
        _chat.MessageSent += sent => _ = LoadConvsAsync();
        // The profile card may still be in _content: it is disposed so the chat is all that is there.
        foreach (var card in _content.Controls.Cast<Control>().ToArray()) card.Dispose();
        _content.Controls.Add(_chat);
        // The local unread count is cleared so that the row redrawn next shows the conversation as
        // read without waiting for a reload.
        conv.Unread = 0;
        if (_tab == 0) RenderConvList();
    }

    // ---------------------------------------------------------------------
    // 我的
    // ---------------------------------------------------------------------

    private void ShowProfile()
    {
        // The card is rebuilt on every visit from the current App.Current values, after any chat
        // panel is closed and cleared.
        if (_chat != null) { _content.Controls.Remove(_chat); _chat.Dispose(); _chat = null; }
        // So is an earlier profile card.
        foreach (var old in _content.Controls.Cast<Control>().ToArray()) old.Dispose();
        _content.Controls.Clear();

        var card = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card };
        var avatar = new ProfileAvatar { Size = new Size(96, 96), Location = new Point(60, 70) };
        avatar.DisplayName = App.Current.Nickname;
        avatar.Id = App.Current.Uid;
        var name = new Label { Text = App.Current.Nickname, Font = new Font("Microsoft YaHei UI", 16, FontStyle.Bold), ForeColor = Theme.Text, AutoSize = true, Location = new Point(60, 180) };
        var phone = new Label { Text = App.Current.Phone, Font = Theme.FontUI, ForeColor = Theme.Sub, AutoSize = true, Location = new Point(60, 212) };
        var note = new Label { Text = "服务器：https://im.chat-server.example", Font = Theme.FontSmall, ForeColor = Theme.Sub, AutoSize = true, Location = new Point(60, 244) };

        var wallet = new Button { Text = "钱包（USDT）" };
        wallet.FlatStyle = FlatStyle.Flat;
        wallet.Font = Theme.FontUI;
        wallet.ForeColor = Theme.Text;
        wallet.BackColor = Theme.BgList;
        wallet.Size = new Size(180, 40);
        wallet.Location = new Point(60, 250);
        wallet.FlatAppearance.BorderColor = Theme.Line;
        // Each dialog here is created per click and disposed by using once it closes.
        wallet.Click += (_, _) => { using var f = new WalletForm(); f.ShowDialog(this); };

        var moments = new Button { Text = "朋友圈" };
        moments.FlatStyle = FlatStyle.Flat;
        moments.Font = Theme.FontUI;
        moments.ForeColor = Theme.Text;
        moments.BackColor = Theme.BgList;
        moments.Size = new Size(180, 40);
        moments.Location = new Point(60, 406);
        moments.FlatAppearance.BorderColor = Theme.Line;
        // Opened with 0L and null, unlike the contact menu, which passes the contact's id and
        // name.
        moments.Click += (_, _) => { using var f = new MomentsForm(0L, null); f.ShowDialog(this); };

        var qrMe = new Button { Text = "我的二维码" };
        qrMe.FlatStyle = FlatStyle.Flat;
        qrMe.Font = Theme.FontUI;
        qrMe.ForeColor = Theme.Text;
        qrMe.BackColor = Theme.BgList;
        qrMe.Size = new Size(180, 40);
        qrMe.Location = new Point(60, 458);
        qrMe.FlatAppearance.BorderColor = Theme.Line;
        qrMe.Click += async (_, _) =>
        {
            // The link is read from the response's "url" field; errors show the exception message.
            try { var j = await App.Api.QrUserAsync(); ShowQr("我的二维码", J.Str(j, "url")); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "提示"); }
        };

        var notify = new Button { Text = "通知中心" };
        notify.FlatStyle = FlatStyle.Flat;
        notify.Font = Theme.FontUI;
        notify.ForeColor = Theme.Text;
        notify.BackColor = Theme.BgList;
        notify.Size = new Size(180, 40);
        notify.Location = new Point(60, 510);
        notify.FlatAppearance.BorderColor = Theme.Line;
        notify.Click += (_, _) => { using var f = new NotificationsForm(); f.ShowDialog(this); };

        // The buttons use absolute locations, so their order in AddRange does not affect where
        // they appear.
        var settings = new Button { Text = "设置", Size = new Size(180, 40), Location = new Point(60, 302) };
        settings.FlatStyle = FlatStyle.Flat;
        settings.Font = Theme.FontUI;
        settings.ForeColor = Theme.Text;
        settings.BackColor = Theme.BgList;
        settings.FlatAppearance.BorderColor = Theme.Line;
        settings.Click += (_, _) => { using var f = new SettingsForm(); f.ShowDialog(this); };

        var logout = new Button { Text = "退出登录" };
        logout.FlatStyle = FlatStyle.Flat;
        logout.Font = Theme.FontUI;
        logout.ForeColor = Theme.Text;
        logout.BackColor = Theme.BgList;
        logout.Size = new Size(180, 40);
        logout.Location = new Point(60, 562);
        logout.FlatAppearance.BorderColor = Theme.Line;
        logout.Click += (_, _) => Logout();

        card.Controls.AddRange(new Control[] { avatar, name, phone, note, wallet, settings, moments, qrMe, notify, logout });
        _content.Controls.Add(card);
    }

    private void Logout()
    {
        // Only an explicit Yes continues.
        if (MessageBox.Show(this, "确定退出登录？", "pelsanex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        App.Logout();
        // _exiting is set before Close so that OnFormClosing lets the close go through instead of
        // hiding the window; Application.Restart then starts a new instance.
        _exiting = true;
        Close();
        Application.Restart();
    }

    // ---------------------------------------------------------------------
    // WS 事件
    // ---------------------------------------------------------------------

    private void OnWsEvent(JsonElement e)
    {
        // Handles "msg" and "call:invite"; every other op is ignored.
        string op = J.Str(e, "op");
        if (op == "msg")
        {
            var m0 = J.Obj(e, "msg");
            if (m0.ValueKind == JsonValueKind.Object)
            {
                var m = Message.From(m0);
                // Mine is worked out by comparing the sender id with the signed-in user id.
                m.Mine = m.FromId == App.Current.Uid;
                // A message for the open conversation is appended to it. Otherwise a balloon
                // appears only when this window lacks focus and the message came from someone
                // else.
                if (_chat != null && _chat.ConvId == m.ConvId)
                    _chat.Append(m);
                else if (!ContainsFocus && m.FromId != App.Current.Uid)
                    _tray.ShowBalloonTip(1500, m.FromName, m.Display, ToolTipIcon.None);
                // The conversation list reloads in both cases so that its order and unread counts
                // follow the new message.
                _ = LoadConvsAsync();
            }
        }
        else if (op == "call:invite")
        {
            var from = J.Obj(e, "from");
            // Falls back to a generic label when the event has no from object.
            string nick = from.ValueKind == JsonValueKind.Object ? J.Str(from, "nickname") : "好友";
            MessageBox.Show(this, $"{nick} 来电：请使用手机 App 或网页版接听（PC 原生通话引擎接入中）。", "微维来电", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Closes started by ExitApp or Logout pass through unchanged.
        if (_exiting) return;
        // Only a user close is cancelled and turned into hiding; other reasons, such as
        // Application.Exit or a system shutdown, let the form close.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            _tray.ShowBalloonTip(1200, "pelsanex", "已最小化到托盘，双击图标可恢复。", ToolTipIcon.None);
        }
    }

    private void ExitApp()
    {
        // _exiting is set first so that the closes triggered by Application.Exit are not turned
        // into hiding; the tray icon is hidden so that it does not linger after exit.
        _exiting = true;
        _tray.Visible = false;
        App.Ws.Disconnect();
        Application.Exit();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribes from the static event so that App no longer holds this form and calls
            // OnWsEvent on it after disposal.
            App.WsEvent -= OnWsEvent;
            _tray.Visible = false;
            _tray.Dispose();
            try { _callOnline?.Dispose(); } catch { }
            _refresh.Dispose();
        }
        base.Dispose(disposing);
    }
}
