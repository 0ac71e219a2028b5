/*
 * Shows one conversation as a WinForms panel: a header with avatar and actions, a scrolling stack
 * of message bubbles, an input footer and a multi-select bar. The constructor builds the controls
 * and starts an async load. That load fetches messages and read positions through App.Api and
 * passes each message to Append. Append positions each control by a running y offset (_lastY) and
 * attaches a context menu. Sending, editing, recalling and deleting either append the server's
 * reply directly or call ReloadAsync, which disposes every bubble and loads again from the top.
 * Selection state (_selectMode, _selected) is shared between the context menu, mouse clicks and
 * the select bar.
 */
using System.Net.Http;
using System.Text.Json;

namespace IxvaLio.UI;

/// <summary>右侧聊天会话面板：复刻 Web 端 ChatView（气泡、发文字、图片、文件、语音、视频邀请）。</summary>
sealed class ChatPanel : UserControl
{
    /// <summary>
    /// Identifies the conversation for every API call made from this panel.
    /// </summary>
    public long ConvId { get; }
    public long PeerId { get; }
    public string TitleText { get; }
    /// <summary>
    /// True when the conversation type is "group"; it shows the group-info button and switches read
    /// receipts to a count of readers.
    /// </summary>
    private readonly bool _group;

    private readonly string _avatarUrl;
    private PictureBox _avatarPic; // 会话头像
    /// <summary>
    /// While true, a left click on a bubble toggles its selection instead of doing nothing.
    /// </summary>
    private bool _selectMode;
    /// <summary>
    /// Sender of the previously appended message, used to flag the start of a run of messages from
    /// one sender; 0 after construction or reload.
    /// </summary>
    private long _lastFromId;

    private readonly Label _title = new();
    private readonly Label _status = new();
    private readonly Panel _messages = new();
    private readonly TextBox _input = new();
    private readonly Button _send = new();
    /// <summary>
    /// Next free y position in logical (unscrolled) coordinates, starting at an 8 px top margin.
    /// </summary>
    private int _lastY = 8;
    /// <summary>
    /// One entry per reader returned by the server, holding that user's last read sequence number.
    /// </summary>
    private readonly List<(long uid, long lastRead)> _reads = new();
    /// <summary>
    /// Ids of the selected messages; a set, so toggling the same id twice deselects it.
    /// </summary>
    private readonly HashSet<long> _selected = new();
    private readonly Panel _selectBar = new();
    private readonly Label _selectCount = new();

    /// <summary>
    /// Raised with ConvId after a text or a picked image or file has been sent and appended;
    /// sticker sends reload instead and do not raise it.
    /// </summary>
    public event Action<long>? MessageSent;

    public ChatPanel(Conv conv)
    {
        // Comparing with the literal first makes a null conversation type count as not a group.
        ConvId = conv.Id; PeerId = conv.PeerId; _group = "group".Equals(conv.Type);
        _avatarUrl = conv.AvatarUrl;
        TitleText = conv.Name;
        Dock = DockStyle.Fill;
        BackColor = Theme.BgChat;
        BuildUi();
        // The load is fire-and-forget, so the constructor returns before any message is shown;
        // errors are reported inside LoadMessagesAsync.
        _ = LoadMessagesAsync();
    }

    private void BuildUi()
    {
        // ---- 头部 ----
        var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Theme.Card };
        _title.Text = TitleText; _title.Font = Theme.FontName; _title.ForeColor = Theme.Text; _title.AutoSize = false;
        _title.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        _title.Bounds = new(62, 10, 300, 22);
        _status.Bounds = new(62, 31, 320, 16);
        _avatarPic = new PictureBox { Bounds = new(14, 10, 38, 38), SizeMode = PictureBoxSizeMode.CenterImage, BackColor = System.Drawing.Color.Transparent };
        // Must run after _avatarPic is assigned, because LoadChatAvatarAsync returns early when
        // the picture box is null.
        _ = LoadChatAvatarAsync();
        _status.Text = "微信在线 · 消息实时同步"; _status.Font = Theme.FontSmall; _status.ForeColor = Theme.Sub;
        var voice = new Button { Text = "语音" };
        var video = new Button { Text = "视频" };
        var search = new Button { Text = "搜索" };
        // Only the search button goes through this loop; the other header buttons are styled
        // separately below.
        foreach (var b in new[] { search })
        {
            b.FlatStyle = FlatStyle.Flat; b.Font = Theme.FontUI; b.ForeColor = Theme.Text;
            b.Bounds = new(0, 0, 62, 32); b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            b.FlatAppearance.BorderColor = Theme.Line;
            b.Click += (_, _) => SearchDialog();
        }
        var info = new Button { Text = "群信息" };
        info.FlatStyle = FlatStyle.Flat; info.Font = Theme.FontUI; info.ForeColor = Theme.Text;
        info.Bounds = new(0, 0, 72, 32); info.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        info.FlatAppearance.BorderColor = Theme.Line;
        // The group-info button exists for every conversation but is shown only for groups.
        info.Visible = _group;
        info.Click += (_, _) => { using var f = new GroupInfoForm(ConvId, TitleText); f.ShowDialog(this); };
        var sticker = new Button { Text = "表情包" };
        sticker.FlatStyle = FlatStyle.Flat; sticker.Font = Theme.FontUI; sticker.ForeColor = Theme.Text;
        sticker.Bounds = new(0, 0, 72, 32); sticker.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        sticker.FlatAppearance.BorderColor = Theme.Line;
        sticker.Click += async (_, _) => await SendStickerAsync();
        foreach (var b in new[] { voice, video })
        {
            b.FlatStyle = FlatStyle.Flat; b.Font = Theme.FontUI; b.ForeColor = Theme.Text;
            b.Bounds = new(0, 0, 66, 32); b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            b.FlatAppearance.BorderColor = Theme.Line;
        }
        voice.Click += (_, _) => OpenCall("audio");
        video.Click += (_, _) => OpenCall("video");
        header.Controls.AddRange(new Control[] { _avatarPic, _title, _status, search, info, sticker, voice, video });
        // The action buttons are right-anchored and placed from the header's right edge. For a
        // header 800 px wide, search lands at x=424 and video at x=718, leaving 16 px to the right
        // of the 66 px video button.
        header.Resize += (_, _) =>
        {
            search.Location = new(header.Width - 376, 12);
            info.Location = new(header.Width - 304, 12);
            sticker.Location = new(header.Width - 232, 12);
            voice.Location = new(header.Width - 158, 12);
            video.Location = new(header.Width - 82, 12);
        };
        var callTip = new ToolTip();
        callTip.SetToolTip(voice, "PC 版原生通话引擎接入中：当前将打开网页版通话页");
        callTip.SetToolTip(video, "PC 版原生通话引擎接入中：当前将打开网页版通话页");

        // ---- 消息区 ----
        _messages.Dock = DockStyle.Fill;
        _messages.AutoScroll = true;
        _messages.BackColor = Theme.BgChat;
        // Each resize restacks every control and recomputes its left edge, because own bubbles are
        // aligned to the right edge.
        _messages.Resize += (_, _) => Relayout();

        // ---- 输入栏 ----
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 132, BackColor = Theme.Card };
        _input.Multiline = true; _input.BorderStyle = BorderStyle.FixedSingle;
        _input.Font = Theme.FontMsg; _input.BackColor = System.Drawing.Color.FromArgb(247, 247, 247);
        _input.Bounds = new(14, 10, 10, 74); _input.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        _input.Text = "";
        _input.PlaceholderText = "输入消息，Ctrl+Enter 发送";
        _send.Text = "发送"; _send.FlatStyle = FlatStyle.Flat; _send.FlatAppearance.BorderSize = 0;
        _send.BackColor = Theme.Green; _send.ForeColor = System.Drawing.Color.White;
        _send.Font = Theme.FontUI; _send.Bounds = new(0, 10, 88, 34);
        _send.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _send.Click += async (_, _) => await SendAsync();
        var imgBtn = new Button { Text = "图片" };
        imgBtn.FlatStyle = FlatStyle.Flat; imgBtn.Font = Theme.FontUI; imgBtn.ForeColor = Theme.Text;
        imgBtn.Bounds = new(14, 90, 64, 30);
        imgBtn.FlatAppearance.BorderColor = Theme.Line;
        imgBtn.Click += async (_, _) => await PickAndSendAsync(true);
        var fileBtn = new Button { Text = "文件" };
        fileBtn.FlatStyle = FlatStyle.Flat; fileBtn.Font = Theme.FontUI; fileBtn.ForeColor = Theme.Text;
        fileBtn.Bounds = new(84, 90, 64, 30);
        fileBtn.FlatAppearance.BorderColor = Theme.Line;
        fileBtn.Click += async (_, _) => await PickAndSendAsync(false);
        var tip = new Label { Text = "Enter 换行 · Ctrl+Enter 发送", Font = Theme.FontSmall, ForeColor = Theme.Sub, Bounds = new(156, 96, 260, 18) };
        footer.Controls.AddRange(new Control[] { _input, _send, imgBtn, fileBtn, tip });
        // 多选和转发入口现在放在右键菜单里；输入区保持紧凑干净。
        _selectBar.Dock = DockStyle.Bottom; _selectBar.Height = 46; _selectBar.Visible = false; _selectBar.BackColor = Theme.Card;
        // The select bar starts hidden and is shown only by EnterSelectMode.
        _selectCount.AutoSize = true; _selectCount.Location = new(14, 14); _selectCount.ForeColor = Theme.Text;
        var fav = new Button { Text = "收藏", Bounds = new(120, 8, 70, 30) }; fav.FlatStyle = FlatStyle.Flat;
        // Favorite errors are handled per message inside FavoriteSelectedAsync, so no try is
        // needed here.
        fav.Click += async (_, _) => await FavoriteSelectedAsync();
        var fwd = new Button { Text = "转发", Bounds = new(196, 8, 70, 30) }; fwd.FlatStyle = FlatStyle.Flat;
        // A failed request is shown, and the selection stays for another try.
        fwd.Click += async (_, _) => { try { await ForwardSelectedAsync(); } catch (Exception ex) { ShowToast(ex.Message); } };
        var del = new Button { Text = "删除", Bounds = new(272, 8, 70, 30) }; del.FlatStyle = FlatStyle.Flat;
        del.Click += async (_, _) => { try { await DeleteSelectedAsync(); } catch (Exception ex) { ShowToast(ex.Message); } };
        var cancel = new Button { Text = "取消", Bounds = new(348, 8, 70, 30) }; cancel.FlatStyle = FlatStyle.Flat;
        cancel.Click += (_, _) => ExitSelectMode();
        _selectBar.Controls.AddRange(new Control[] { _selectCount, fav, fwd, del, cancel });
        // Leaves 100 px on the right for the send button. In a 700 px footer, the input is 572 px
        // wide and the 88 px send button starts at x=598.
        footer.Resize += (_, _) =>
        {
            _input.Width = footer.Width - 14 - 14 - 100;
            _send.Location = new(footer.Width - 14 - 88, 10);
        };

        // 控件添加顺序：后添加的 Dock=Fill 先布局，保证 Fill 不覆盖底部输入栏
        Controls.Add(_messages);
        Controls.Add(_selectBar);
        Controls.Add(footer);
        Controls.Add(header);

        _input.KeyDown += async (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.Enter)
            {
                // Suppressing the key press keeps the multiline box from inserting a newline for
                // the Ctrl+Enter that triggers the send.
                e.SuppressKeyPress = true;
                await SendAsync();
            }
        };
    }

    private async Task LoadChatAvatarAsync()
    {
        // No URL means no request; the picture box simply stays empty.
        if (string.IsNullOrEmpty(_avatarUrl) || _avatarPic == null) return;
        try
        {
            // Relative avatar paths are prefixed with the service's base address; anything already
            // starting with "http" is used as is.
            string u = _avatarUrl.StartsWith("http") ? _avatarUrl : "https://im.chat.example" + _avatarUrl;
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            var bytes = await http.GetByteArrayAsync(u);
            // The stream is left open: the image reads from it for as long as it lives.
            var ms = new System.IO.MemoryStream(bytes);
            _avatarPic.Image = System.Drawing.Image.FromStream(ms);
        }
        catch { }
    }


    private async Task SendStickerAsync()
    {
        using var form = new StickerForm();
        // Nothing is sent when the dialog is cancelled or no file was chosen.
        if (form.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(form.SelectedFile))
        {
            try
            {
                // The chosen sticker is uploaded as PNG and sent as an image message. SendMediaAsync
                // takes the upload response itself, as PickAndSendAsync hands it. The whole
                // conversation is then reloaded instead of appending one bubble.
                var file = await App.Api.UploadAsync(form.SelectedFile, "image/png");
                await App.Api.SendMediaAsync(ConvId, "image", "[表情包]", file);
                await ReloadAsync();
            }
            catch (Exception ex) { ShowToast("表情包发送失败：" + ex.Message); }
        }
    }

    private async Task LoadMessagesAsync()
    {
        try
        {
            // Requests this conversation's messages with a count of 50, then fetches read
            // positions before appending, so each own message can show its receipt.
            var list = await App.Api.MessagesAsync(ConvId, 50);
            try
            {
                var rr = await App.Api.ConvReadsAsync(ConvId);
                // Clearing happens only after the reads request succeeded. If that request throws,
                // the previous entries stay and the messages still load.
                _reads.Clear();
                if (rr.TryGetProperty("reads", out var rs) && rs.ValueKind == JsonValueKind.Array)
                    foreach (var r in rs.EnumerateArray())
                        _reads.Add((J.Long(r, "userId"), J.Long(r, "lastReadSeq")));
            }
            catch { }
            long mine = App.Current.Uid;
            foreach (var m in list)
            {
                // Ownership is decided here by comparing the sender with the signed-in user's id;
                // Append relies on it for side, color and receipts.
                m.Mine = m.FromId == mine;
                Append(m);
            }
        }
        catch (Exception ex)
        {
            ShowToast("消息加载失败：" + ex.Message);
        }
        finally
        {
            // Runs even after a failed load, so the view always ends at the latest content.
            ScrollToBottom();
        }
    }

    public void Append(Message message)
    {
        // Guards against async callers appending after the panel has been closed.
        if (IsDisposed) return;
        // A message starts a new sender run when its sender differs from the previous one. The
        // very first message after a load counts as a run start unless its FromId is 0.
        bool first = message.FromId != _lastFromId;
        _lastFromId = message.FromId;
        Control bubbleCtrl;
        // An image without a file URL falls through to a plain text bubble.
        if ("image".Equals(message.Type) && !string.IsNullOrEmpty(message.FileUrl))
            bubbleCtrl = ImageBubble(message);
        else if ("file".Equals(message.Type) || "voice".Equals(message.Type) || "video".Equals(message.Type))
            bubbleCtrl = FileBubble(message);
        else
            bubbleCtrl = new MessageBubble(message, first);
        bubbleCtrl.Tag = message;
        _messages.Controls.Add(bubbleCtrl);
        // Own messages sit 20 px from the right edge but never left of 16 px. With a 600 px client
        // area, a 220 px image goes to x=360.
        int x = message.Mine ? Math.Max(16, _messages.ClientSize.Width - bubbleCtrl.Width - 20) : 16;
        // AutoScrollPosition.Y is zero or negative, so adding it turns the logical offset into
        // client coordinates. With _lastY=400 and 150 px scrolled, the control is placed at y=250.
        bubbleCtrl.Location = new(x, _lastY + _messages.AutoScrollPosition.Y);
        _lastY += bubbleCtrl.Height + 6;

        // Receipts are shown only for own messages that have a server sequence number.
        if (message.Mine && message.Seq > 0)
        {
            int cnt = 0;
            // A reader counts when their last read sequence has reached this message. With reads
            // at 10, 5 and 12 and Seq 10, two readers count, and a group shows 2 of 3.
            foreach (var r in _reads) if (r.lastRead >= message.Seq) cnt++;
            string label = _group ? (cnt > 0 ? "已读 " + cnt + "/" + _reads.Count : "未读") : (cnt > 0 ? "已读" : "未读");
            var rl = new Label { Text = label, Font = Theme.FontSmall, ForeColor = Theme.Sub, AutoSize = true };
            rl.Location = new(Math.Max(16, _messages.ClientSize.Width - 80), _lastY + _messages.AutoScrollPosition.Y);
            _lastY += rl.Height + 2;
            _messages.Controls.Add(rl);
        }

        AttachMessageMenu(bubbleCtrl, message);

        // Scrolls when the new content ends more than 20 px below the bottom of the visible area.
        if (_messages.VerticalScroll.Value + _messages.ClientSize.Height < _lastY - 20)
            ScrollToBottom();
    }

    private void Relayout()
    {
        // Restacks every control in collection order with a 6 px gap, so read labels get the same
        // gap as bubbles here.
        int y = 8;
        foreach (Control c in _messages.Controls)
        {
            c.Location = new(c.Location.X, y + _messages.AutoScrollPosition.Y);
            y += c.Height + 6;
        }
        _lastY = y;
        foreach (Control c in _messages.Controls)
        {
            // A bubble keeps the side of its message (own on the right). A read-receipt label has no
            // message, so its side is inferred from whether its right edge is past the middle.
            int x = (c.Tag is Message m ? m.Mine : c.Right > _messages.ClientSize.Width / 2) ? _messages.ClientSize.Width - c.Width - 20 : 16;
            c.Location = new(x, c.Location.Y);
            // Clamps the left edge so no control ends closer than 20 px to the right edge.
            c.Left = Math.Min(c.Left, _messages.ClientSize.Width - c.Width - 20);
        }
    }

    private void ScrollToBottom()
    {
        // Setting the scroll position to the full content height is followed by scrolling the last
        // control into view, which also covers the case where _lastY exceeds the scrollable range.
        _messages.AutoScrollPosition = new(0, _lastY);
        if (_messages.Controls.Count > 0)
            _messages.ScrollControlIntoView(_messages.Controls[_messages.Controls.Count - 1]);
    }

    private async Task SendAsync()
    {
        // Whitespace-only input is ignored.
        string text = _input.Text.Trim();
        if (string.IsNullOrEmpty(text)) return;
        // The box is cleared before the request, so a second Ctrl+Enter during the send finds no
        // text and returns.
        _input.Text = "";
        try
        {
            var m = await App.Api.SendTextAsync(ConvId, text);
            m.Mine = true;
            Append(m);
            ScrollToBottom();
            MessageSent?.Invoke(ConvId);
        }
        catch (Exception ex)
        {
            // On failure the text is put back so the user can retry without retyping.
            _input.Text = text;
            MessageBox.Show(this, ex.Message, "发送失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static string Abs(string url)
    {
        // Returns an empty string for anything that is not an absolute http or https URL. The
        // click handlers treat an empty result as nothing to open.
        if (string.IsNullOrEmpty(url)) return "";
        string full = url.StartsWith("http") ? url : "https://im.chat.example" + url;
        return Uri.TryCreate(full, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) ? full : "";
    }

    private static string ExtraStr(Message m, string key, string fallback)
    {
        try
        {
            // A null or empty Extra is parsed as an empty object. Malformed JSON, a missing key or
            // a non-string value all yield the fallback.
            using var doc = JsonDocument.Parse(string.IsNullOrEmpty(m.Extra) ? "{}" : m.Extra);
            return doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : fallback;
        }
        catch { return fallback; }
    }

    private Control ImageBubble(Message m)
    {
        // The box has a fixed 220×160 size and is tinted like a text bubble of the same side while
        // the image loads.
        var pic = new PictureBox { Width = 220, Height = 160, SizeMode = PictureBoxSizeMode.Zoom, BackColor = m.Mine ? Theme.BubbleSelf : Theme.BubbleOther, Cursor = Cursors.Hand };
        string url = Abs(m.FileUrl);
        // The download runs on the thread pool so the UI keeps stacking bubbles; the image is
        // handed back through BeginInvoke.
        _ = Task.Run(async () =>
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                var bytes = await http.GetByteArrayAsync(url);
                // The stream is left open: the image reads from it for as long as it lives.
                var ms = new System.IO.MemoryStream(bytes);
                var img = System.Drawing.Image.FromStream(ms);
                // BeginInvoke marshals the assignment onto the UI thread. If the box has already
                // been disposed, the call throws and the catch drops the image.
                pic.BeginInvoke(() => pic.Image = img);
            }
            catch { }
        });
        // Opens the full image with the system's default handler for the URL; launch failures are
        // ignored.
        pic.Click += (_, _) => { if (url.Length == 0) return; try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { } };
        return pic;
    }

    private Control FileBubble(Message m)
    {
        // The display name comes from Extra, with a generic fallback when it is missing.
        string name = ExtraStr(m, "name", "文件");
        long size = 0;
        // Size is read only when it is a JSON number; anything else leaves 0, which hides the size
        // text.
        try { using var d = JsonDocument.Parse(string.IsNullOrEmpty(m.Extra) ? "{}" : m.Extra); var r = d.RootElement; if (r.TryGetProperty("size", out var sv) && sv.ValueKind == JsonValueKind.Number) size = sv.GetInt64(); } catch { }
        var label = new LinkLabel();
        // Size is shown in whole kilobytes by integer division, so 1500 bytes shows as 1 KB and
        // 5000 bytes as 4 KB.
        label.Text = "[" + ("voice".Equals(m.Type) ? "语音" : "video".Equals(m.Type) ? "视频" : "文件") + "] " + name + (size > 0 ? "  " + (size / 1024) + " KB" : "");
        label.AutoSize = true; label.Font = Theme.FontMsg; label.LinkColor = Theme.Text;
        label.BackColor = m.Mine ? Theme.BubbleSelf : Theme.BubbleOther;
        label.Padding = new(12, 9, 12, 9);
        label.Cursor = Cursors.Hand;
        string url = Abs(m.FileUrl);
        label.Click += (_, _) => { if (url.Length == 0) return; try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { } };
        return label;
    }

    private async Task PickAndSendAsync(bool image)
    {
        using var dialog = new OpenFileDialog
        {
            Filter = image ? "图片|*.jpg;*.jpeg;*.png;*.gif;*.webp" : "所有文件|*.*",
            Title = image ? "选择图片" : "选择文件"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // For images the MIME type is derived from the file, defaulting to image/jpeg; other
            // files are always uploaded as octet-stream.
            string mime = image ? Api.MimeOf(dialog.FileName, "image/jpeg") : "application/octet-stream";
            var file = await App.Api.UploadAsync(dialog.FileName, mime);
            // The new message is read from the "msg" property of the send response. Images carry a
            // placeholder body and files an empty one.
            var msg = Message.From(J.Obj(await App.Api.SendMediaAsync(ConvId, image ? "image" : "file", image ? "[图片]" : "", file), "msg"));
            msg.Mine = true;
            Append(msg); ScrollToBottom(); MessageSent?.Invoke(ConvId);
        }
        catch (Exception ex) { ShowToast("发送失败：" + ex.Message); }
    }

    public async Task ReloadAsync()
    {
        // Bubbles are disposed, not only removed. Layout state is reset so the reloaded list
        // stacks from the top again with a fresh sender run.
        // Dispose removes each bubble from the collection, so a copy is walked.
        foreach (var c in _messages.Controls.Cast<Control>().ToArray()) c.Dispose();
        _messages.Controls.Clear();
        _lastY = 8; _lastFromId = 0;
        await LoadMessagesAsync();
    }

    private void EnterSelectMode(Message first, Control bubble)
    {
        // The selection starts empty, so only the message the menu was opened on is selected.
        _selectMode = true;
        _selected.Clear();
        _selectBar.Visible = true;
        // Only the message the menu was opened on starts out selected.
        ToggleSelect(first, bubble);
    }

    private void ExitSelectMode()
    {
        _selectMode = false;
        _selected.Clear();
        _selectBar.Visible = false;
        // Text bubbles are reset through their Selected flag. Image and file bubbles get their
        // side's bubble color back, while read labels, which have no message tag, are left alone.
        foreach (Control c in _messages.Controls)
        {
            if (c is MessageBubble b) { b.Selected = false; b.Invalidate(); }
            else if (c.Tag is Message m) c.BackColor = m.Mine ? Theme.BubbleSelf : Theme.BubbleOther;
        }
    }

    private void ToggleSelect(Message m, Control bubble)
    {
        // Toggles membership, so clicking a selected message deselects it.
        if (_selected.Contains(m.Id)) _selected.Remove(m.Id); else _selected.Add(m.Id);
        if (bubble is MessageBubble mb) { mb.Selected = _selected.Contains(m.Id); mb.Invalidate(); }
        else bubble.BackColor = _selected.Contains(m.Id) ? Color.FromArgb(180, 149, 236, 105) : m.Mine ? Theme.BubbleSelf : Theme.BubbleOther;
        UpdateSelectBar();
    }

    private void UpdateSelectBar() => _selectCount.Text = "已选择 " + _selected.Count + " 条";

    private async Task FavoriteSelectedAsync()
    {
        // Each favorite is requested separately; a failure on one does not stop the rest, and the
        // toast reports the size of the selection.
        foreach (long id in _selected) { try { await App.Api.AddFavoriteAsync(id); } catch { } }
        ShowToast("已收藏 " + _selected.Count + " 条");
        ExitSelectMode();
    }

    private async Task ForwardSelectedAsync()
    {
        // An empty selection does nothing; request errors propagate to the button handler, which
        // keeps the selection.
        if (_selected.Count == 0) return;
        var convs = await App.Api.ConvsAsync();
        using var form = new Form { Text = "转发到", Size = new(420, 460), StartPosition = FormStartPosition.CenterParent, Font = Theme.FontUI };
        var list = new ListBox { Dock = DockStyle.Fill, Font = Theme.FontUI };
        foreach (var c in convs) list.Items.Add(c.Name);
        // A double-click closes the dialog with OK only when a row is selected; closing the window
        // otherwise forwards nothing.
        list.DoubleClick += (_, _) => { if (list.SelectedIndex >= 0) form.DialogResult = DialogResult.OK; };
        form.Controls.Add(list);
        if (form.ShowDialog(this) != DialogResult.OK || list.SelectedIndex < 0) return;
        // The list rows follow the order of convs, so the selected index identifies the target
        // conversation.
        await App.Api.ForwardMessagesAsync(_selected.ToArray(), new[] { convs[list.SelectedIndex].Id });
        ShowToast("已转发");
        ExitSelectMode();
    }

    private async Task DeleteSelectedAsync()
    {
        if (_selected.Count == 0) return;
        // Nothing is deleted unless the user confirms.
        if (MessageBox.Show(this, "删除选中的 " + _selected.Count + " 条消息？", "提示", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        await App.Api.DeleteMessagesAsync(_selected.ToArray());
        // Select mode is left before the reload, because the reload disposes the bubbles the
        // selection referred to.
        ExitSelectMode();
        await ReloadAsync();
    }

    private void AttachMessageMenu(Control bubble, Message m)
    {
        var menu = new ContextMenuStrip();
        // Copy is offered only for text and system messages; clipboard errors are ignored.
        if (m.Type == "text" || m.Type == "system")
            menu.Items.Add("复制", null, (_, _) => { try { Clipboard.SetText(m.Body); } catch { } });
        if ("voice".Equals(m.Type) && !string.IsNullOrEmpty(m.FileId))
            menu.Items.Add("转文字", null, async (_, _) => { try { var r = await App.Api.AsrAsync(m.FileId); string t = J.Str(r, "text"); if (string.IsNullOrEmpty(t)) t = "未识别到内容"; MessageBox.Show(this, t, "语音转文字"); } catch (Exception ex) { ShowToast(ex.Message); } });
        menu.Items.Add("多选", null, (_, _) => EnterSelectMode(m, bubble));
        menu.Items.Add("收藏", null, async (_, _) => { try { await App.Api.AddFavoriteAsync(m.Id); ShowToast("已收藏"); } catch (Exception ex) { ShowToast(ex.Message); } });
        menu.Items.Add("转发", null, async (_, _) => await ForwardAsync(m));
        // Recall and edit are offered only for the user's own text messages; both reload the whole
        // conversation afterwards.
        if (m.Mine && m.Type == "text")
        {
            menu.Items.Add("撤回", null, async (_, _) =>
            {
                try { await App.Api.RecallMessageAsync(m.Id); await ReloadAsync(); }
                catch (Exception ex) { ShowToast(ex.Message); }
            });
        }
        menu.Items.Add("删除", null, async (_, _) =>
        {
            // Deleting a single message asks for confirmation, then reloads.
            if (MessageBox.Show(this, "删除这条消息？", "提示", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try { await App.Api.DeleteMessagesAsync(new[] { m.Id }); await ReloadAsync(); }
            catch (Exception ex) { ShowToast(ex.Message); }
        });
        if (m.Mine && m.Type == "text")
            menu.Items.Add("编辑", null, async (_, _) =>
            {
                // Cancelling the prompt or entering only whitespace leaves the message unchanged.
                if (Prompt.Show("编辑消息", new[] { ("内容", m.Body) }, out string[] values) == null || values[0].Trim().Length == 0) return;
                try { await App.Api.EditMessageAsync(m.Id, values[0].Trim()); await ReloadAsync(); }
                catch (Exception ex) { ShowToast(ex.Message); }
            });
        bubble.ContextMenuStrip = menu;
        // The right button still opens the context menu; only the left button toggles selection,
        // and only in select mode.
        bubble.MouseDown += (_, e) => { if (_selectMode && e.Button == MouseButtons.Left) ToggleSelect(m, bubble); };
    }

    private async Task ForwardAsync(Message m)
    {
        try
        {
            var convs = await App.Api.ConvsAsync();
            using var form = new Form { Text = "转发到", Size = new(420, 460), StartPosition = FormStartPosition.CenterParent, Font = Theme.FontUI };
            var list = new ListBox { Dock = DockStyle.Fill, Font = Theme.FontUI };
            // The list is filled in the order of convs, so the selected index picks the matching
            // conversation.
            foreach (var c in convs) list.Items.Add(c.Name);
            list.DoubleClick += (_, _) => { if (list.SelectedIndex >= 0) form.DialogResult = DialogResult.OK; };
            form.Controls.Add(list);
            if (form.ShowDialog(this) != DialogResult.OK || list.SelectedIndex < 0) return;
            await App.Api.ForwardMessagesAsync(new[] { m.Id }, new[] { convs[list.SelectedIndex].Id });
            ShowToast("已转发");
        }
        catch (Exception ex) { ShowToast(ex.Message); }
    }

    /// <summary>
    /// Opens a modal search window. Each Enter press runs a new server search over this
    /// conversation and lists the matching message bodies.
    /// </summary>
    private void SearchDialog()
    {
        using var form = new Form { Text = "搜索聊天记录", Size = new(460, 520), StartPosition = FormStartPosition.CenterParent, Font = Theme.FontUI };
        var input = new TextBox { Bounds = new(12, 12, 430, 32), PlaceholderText = "输入关键词" };
        var list = new ListBox { Bounds = new(12, 52, 430, 420), Font = Theme.FontUI };
        form.Controls.AddRange(new Control[] { input, list });
        input.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            try
            {
                var r = await App.Api.SearchMessagesAsync(ConvId, input.Text.Trim());
                list.Items.Clear();
                if (r.TryGetProperty("messages", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var m in arr.EnumerateArray()) list.Items.Add(J.Str(m, "body"));
                // A placeholder row is shown when nothing matched or the response had no message
                // array.
                if (list.Items.Count == 0) list.Items.Add("没有匹配的消息");
            }
            catch (Exception ex) { MessageBox.Show(form, ex.Message, "搜索失败"); }
        };
        form.ShowDialog(this);
    }

    private void OpenCall(string kind)
    {
        try
        {
            // The call window is shown modeless and owned by this panel, so chatting continues
            // while it is open.
            new CallForm(ConvId, _group, PeerId, TitleText, kind).Show(this);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "打开通话窗口失败：" + ex.Message, "晨帆通话", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Despite the name, this is a modal information box that blocks until dismissed.
    /// </summary>
    private void ShowToast(string text)
    {
        MessageBox.Show(this, text, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
