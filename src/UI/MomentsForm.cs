/*
 * Shows a scrolling feed of moment cards, either the general feed or, when a positive user id is
 * given, one user's feed, and lets the viewer publish, like, comment on and delete posts.
 * LoadAsync fetches the feed from App.Api and rebuilds the whole list from the returned JSON,
 * calling BuildCard once per entry. It runs when the form is first shown and again after each
 * successful like, comment, delete or publish, so cards are rebuilt from server data rather than
 * patched in place. Images on a card load in the background through LoadImageAsync. Clicking an
 * image or a video button opens the link through OpenWebUrl.
 */
using System.Diagnostics;
using System.Text.Json;

namespace IxvaLio.UI;

internal sealed class MomentsForm : Form
{
    /// <summary>
    /// Passed unchanged to MomentsAsync on every load; a value above zero also switches the window
    /// and header titles to the named user's feed.
    /// </summary>
    private readonly long _userId;
    private readonly FlowLayoutPanel _list = new();
    private readonly Label _status = new();
    /// <summary>
    /// Captured once at construction; a card shows its delete button only when the post's userId
    /// equals this value.
    /// </summary>
    private readonly long _myId = App.Current.Uid;

    public MomentsForm(long userId = 0, string? titleName = null)
    {
        _userId = userId;
        Text = "朋友圈";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(680, 760);
        Font = Theme.FontUI;
        // A missing name falls back to a generic placeholder, so the title is never built from
        // null.
        if (userId > 0) Text = (titleName ?? "TA") + " 的朋友圈";
        BackColor = Theme.BgList;

        var header = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Theme.Card };
        var title = new Label { Text = "朋友圈", Font = Theme.FontTitle, ForeColor = Theme.Text, AutoSize = true, Location = new Point(16, 12) };
        if (userId > 0) title.Text = (titleName ?? "TA") + " 的朋友圈";
        var publish = new Button { Text = "发表", FlatStyle = FlatStyle.Flat, BackColor = Theme.Green, ForeColor = Color.White, Bounds = new Rectangle(0, 10, 80, 32), Anchor = AnchorStyles.Right | AnchorStyles.Top };
        publish.Click += async (_, _) => await PublishAsync();
        header.Controls.Add(title);
        header.Controls.Add(publish);
        // Keeps the publish button 96 px from the header's right edge; a header 664 px wide puts
        // it at x = 568.
        header.Resize += (_, _) => publish.Location = new Point(header.Width - 96, 10);

        _list.Dock = DockStyle.Fill;
        _list.FlowDirection = FlowDirection.TopDown;
        _list.WrapContents = false;
        _list.AutoScroll = true;
        _list.BackColor = Theme.BgList;
        _list.Padding = new Padding(12);
        _status.Dock = DockStyle.Bottom;
        _status.Height = 28;
        _status.ForeColor = Theme.Sub;
        _status.Padding = new Padding(14, 4, 0, 0);

        // Docked controls are laid out from the last added to the first, so the header takes the
        // top, the status bar the bottom, and the list fills what remains.
        Controls.Add(_list);
        Controls.Add(_status);
        Controls.Add(header);
        // Loading waits for Shown so the window and its status text are visible before the network
        // call starts.
        Shown += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _status.Text = "加载中…";
        try
        {
            // A failed request leaves the existing cards untouched and writes the error to the
            // status bar.
            var result = await App.Api.MomentsAsync(_userId);
            // Layout is suspended while the list is swapped, so the panel reflows once instead of
            // once per card.
            _list.SuspendLayout();
            // Clear only detaches the cards, so they are disposed first, with the pictures they show.
            foreach (var c in _list.Controls.Cast<Control>().ToArray()) { foreach (var p in c.Controls.OfType<PictureBox>()) p.Image?.Dispose(); c.Dispose(); }
            _list.Controls.Clear();
            // A response without a moments array is treated like an empty feed.
            if (result.TryGetProperty("moments", out var moments) && moments.ValueKind == JsonValueKind.Array)
                foreach (var m in moments.EnumerateArray())
                    _list.Controls.Add(BuildCard(m));
            if (_list.Controls.Count == 0)
                _list.Controls.Add(new Label { Text = "暂无朋友圈动态", ForeColor = Theme.Sub, AutoSize = true, Margin = new Padding(8) });
            _list.ResumeLayout();
            _status.Text = "共 " + _list.Controls.Count + " 条";
        }
        catch (Exception ex) { _status.Text = "加载失败：" + ex.Message; }
    }

    /// <summary>
    /// Lays out one post top-down with a running y offset: name and time, optional text, up to
    /// three images, an optional video button, then the action row. The final y becomes the card
    /// height. For a post with 20 px of text and two images, y goes 38 → 64 → 190 → 224.
    /// </summary>
    private Control BuildCard(JsonElement m)
    {
        var card = new Panel { Width = 620, Height = 120, BackColor = Theme.Card, Margin = new Padding(0, 0, 0, 10), Padding = new Padding(12) };
        // A post with only a name and buttons ends at y = 72, and this handler lifts the card back
        // to 120.
        card.Resize += (_, _) => card.Height = Math.Max(120, card.Height);
        var user = J.Obj(m, "user");
        var nick = new Label { Text = J.Str(user, "nickname"), ForeColor = Theme.Text, Font = Theme.FontName, Location = new Point(12, 10), AutoSize = true };
        var time = new Label { Text = Theme.TimeText(J.Long(m, "createdAt")), ForeColor = Theme.Sub, Font = Theme.FontSmall, Location = new Point(520, 12), AutoSize = true };
        card.Controls.Add(nick);
        card.Controls.Add(time);

        int y = 38;
        string text = J.Str(m, "text");
        if (!string.IsNullOrEmpty(text))
        {
            // A zero MaximumSize height caps the width at 590 px and lets AutoSize wrap the text;
            // the resulting Height then advances y.
            var body = new Label { Text = text, ForeColor = Theme.Text, Location = new Point(12, y), AutoSize = true, MaximumSize = new Size(590, 0) };
            card.Controls.Add(body);
            y += body.Height + 6;
        }
        // A missing images property yields a default JsonElement whose ValueKind is Undefined, so
        // imageCount is 0 instead of throwing.
        var images = m.TryGetProperty("images", out var imgs) ? imgs : default;
        int imageCount = images.ValueKind == JsonValueKind.Array ? images.GetArrayLength() : 0;
        if (imageCount > 0)
        {
            int left = 0;
            // left counts only placed images, so empty URLs leave no gap and at most three
            // thumbnails appear, 128 px apart, even when more are listed.
            for (int i = 0; i < imageCount && left < 3; i++)
            {
                var url = images[i].GetString();
                if (string.IsNullOrEmpty(url)) continue;
                var pic = new PictureBox { Width = 120, Height = 120, Location = new Point(12 + left * 128, y), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(235, 235, 235), Cursor = Cursors.Hand };
                // Links not starting with http are treated as server-relative paths and get the
                // fixed server base prepended.
                var full = url.StartsWith("http") ? url : "https://im.chatapp.example" + url;
                // Not awaited, so the card is returned at once and the picture fills in later.
                _ = LoadImageAsync(pic, full);
                // OpenWebUrl launches only absolute http or https links; any error from starting
                // the browser is swallowed.
                pic.Click += (_, _) => { try { OpenWebUrl(full); } catch { } };
                card.Controls.Add(pic);
                left++;
            }
            // One row height for all thumbnails: 120 px plus 6 px spacing.
            y += 126;
        }
        string video = J.Str(m, "videoUrl");
        if (!string.IsNullOrEmpty(video))
        {
            var play = new Button { Text = "▶ 播放视频", FlatStyle = FlatStyle.Flat, Bounds = new Rectangle(12, y, 120, 32), ForeColor = Theme.Green };
            var full = video.StartsWith("http") ? video : "https://im.chatapp.example" + video;
            play.Click += (_, _) => { try { OpenWebUrl(full); } catch { } };
            card.Controls.Add(play);
            y += 40;
        }
        var likes = m.TryGetProperty("likes", out var ls) ? ls : default;
        int likeCount = likes.ValueKind == JsonValueKind.Array ? likes.GetArrayLength() : 0;
        // Shows the action opposite to likedByMe and appends the count only when it is positive,
        // e.g. 赞(3).
        var likeButton = new Button { Text = (J.Bool(m, "likedByMe") ? "取消赞" : "赞") + (likeCount > 0 ? "(" + likeCount + ")" : ""), FlatStyle = FlatStyle.Flat, Bounds = new Rectangle(12, y, 80, 28) };
        likeButton.Click += async (_, _) =>
        {
            // After the request the whole feed reloads, which rebuilds this card and its label
            // from fresh data.
            try { await App.Api.LikeMomentAsync(J.Long(m, "id")); await LoadAsync(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "点赞失败"); }
        };
        var commentButton = new Button { Text = "评论", FlatStyle = FlatStyle.Flat, Bounds = new Rectangle(100, y, 80, 28) };
        commentButton.Click += async (_, _) => await CommentAsync(J.Long(m, "id"));
        // Hidden unless the post's author matches the signed-in user in _myId.
        var deleteButton = new Button { Text = "删除", FlatStyle = FlatStyle.Flat, Bounds = new Rectangle(188, y, 80, 28), Visible = J.Long(m, "userId") == _myId };
        deleteButton.Click += async (_, _) =>
        {
            // Nothing is sent unless the user answers Yes.
            if (MessageBox.Show(this, "删除这条动态？", "提示", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try { await App.Api.DeleteMomentAsync(J.Long(m, "id")); await LoadAsync(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "删除失败"); }
        };
        card.Controls.Add(likeButton);
        card.Controls.Add(commentButton);
        card.Controls.Add(deleteButton);
        y += 34;
        // Setting the height raises Resize, whose handler applies the 120 px minimum.
        card.Height = y;
        return card;
    }

    /// <summary>
    /// Returns without action for anything that is not an absolute http or https URI, so only web
    /// links reach the shell.
    /// </summary>
    private static void OpenWebUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return;
        // UseShellExecute lets the operating system open the link in the default browser.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// Downloads one image with its own client and a 15 s timeout; any failure, including timeout
    /// or undecodable data, leaves the grey placeholder showing.
    /// </summary>
    private static async Task LoadImageAsync(PictureBox pic, string url)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var bytes = await client.GetByteArrayAsync(url);
            // The stream is left open: the image reads from it for as long as it lives.
            var stream = new MemoryStream(bytes);
            var img = Image.FromStream(stream);
            // BeginInvoke moves the assignment onto the thread that owns the picture box, since
            // this continuation may run on another thread.
            pic.BeginInvoke(new Action(() => pic.Image = img));
        }
        catch { }
    }

    /// <summary>
    /// A null result from Prompt.Show or blank text cancels; otherwise the trimmed text is sent and
    /// the feed reloaded.
    /// </summary>
    private async Task CommentAsync(long id)
    {
        if (Prompt.Show("评论", new[] { ("评论内容", "") }, out var result) == null || result[0].Trim().Length == 0) return;
        try
        {
            await App.Api.CommentMomentAsync(id, result[0].Trim());
            await LoadAsync();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "评论失败"); }
    }

    /// <summary>
    /// Builds a modal compose dialog on the fly. Each picked file is uploaded immediately and only
    /// its returned file id is kept. Pressing 发表 then creates the post from the trimmed text and
    /// those ids.
    /// </summary>
    private async Task PublishAsync()
    {
        var panel = new Panel { Width = 420, Height = 180 };
        var text = new TextBox { Multiline = true, Bounds = new Rectangle(10, 10, 400, 100) };
        var pick = new Button { Text = "选择图片", Bounds = new Rectangle(10, 120, 100, 32) };
        // One id is added per successful image upload across repeated picks; the button text shows
        // the running count.
        var selected = new List<string>();
        // Stays empty until a video upload succeeds; a later video pick replaces it.
        string videoFileId = "";
        pick.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = "图片|*.jpg;*.jpeg;*.png;*.gif;*.webp" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                var upload = await App.Api.UploadAsync(dialog.FileName, Api.MimeOf(dialog.FileName, "image/jpeg"));
                selected.Add(J.Str(J.Obj(upload, "file"), "id"));
                pick.Text = "已选 " + selected.Count + " 张";
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "上传失败"); }
        };
        var pickVideo = new Button { Text = "选择视频", Bounds = new Rectangle(120, 120, 100, 32) };
        pickVideo.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = "视频|*.mp4;*.mov;*.m4v;*.webm;*.mkv" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                var upload = await App.Api.UploadAsync(dialog.FileName, Api.MimeOf(dialog.FileName, "video/mp4"));
                videoFileId = J.Str(J.Obj(upload, "file"), "id");
                pickVideo.Text = "已选视频";
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "上传失败"); }
        };
        panel.Controls.Add(text);
        panel.Controls.Add(pick);
        panel.Controls.Add(pickVideo);
        using var dlg = new Form { Text = "发表朋友圈", Size = new Size(460, 260), StartPosition = FormStartPosition.CenterParent, Font = Theme.FontUI };
        panel.Dock = DockStyle.Fill;
        // Clicking closes the dialog with OK; closing any other way returns another result and
        // nothing is posted.
        var buttons = new Button { Text = "发表", Dock = DockStyle.Bottom, Height = 36, DialogResult = DialogResult.OK };
        dlg.Controls.Add(panel);
        dlg.Controls.Add(buttons);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // When a video was uploaded, the image ids are dropped and an empty list is sent, so a
            // post carries either images or one video.
            await App.Api.CreateMomentAsync(text.Text.Trim(), string.IsNullOrEmpty(videoFileId) ? selected : new List<string>(), videoFileId);
            await LoadAsync();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "发表失败"); }
    }
}
