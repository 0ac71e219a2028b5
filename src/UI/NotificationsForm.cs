/*
 * Shows either the user's notifications or the system announcements in one list box, switched by
 * two header buttons. Each loader clears the list, flattens every JSON item into one text line,
 * and reports the count in the status bar. The notification view loads when the form is first
 * shown, and after filling it the notifications are marked read on the server; the announcement
 * view marks nothing.
 */
using System.Text.Json;

namespace IxvaLio.UI;

internal sealed class NotificationsForm : Form
{
    private readonly ListBox _list = new();
    private readonly Label _status = new();

    public NotificationsForm()
    {
        Text = "通知中心";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(520, 620);
        Font = Theme.FontUI;
        BackColor = Theme.BgList;
        var header = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Theme.Card };
        var notify = new Button { Text = "消息通知", Bounds = new Rectangle(12, 8, 100, 32), FlatStyle = FlatStyle.Flat };
        notify.Click += async (_, _) => await LoadNotificationsAsync();
        var announce = new Button { Text = "系统公告", Bounds = new Rectangle(120, 8, 100, 32), FlatStyle = FlatStyle.Flat };
        announce.Click += async (_, _) => await LoadAnnouncementsAsync();
        header.Controls.Add(notify);
        header.Controls.Add(announce);
        _list.Dock = DockStyle.Fill;
        _list.Font = Theme.FontUI;
        // With IntegralHeight off, the list fills the docked area exactly instead of shrinking to
        // whole rows.
        _list.IntegralHeight = false;
        _list.ItemHeight = 28;
        _status.Dock = DockStyle.Bottom;
        _status.Height = 28;
        _status.ForeColor = Theme.Sub;
        _status.Padding = new Padding(12, 4, 0, 0);
        // Added in reverse of docking priority: the header takes the top, the status bar the
        // bottom, and the list fills the rest.
        Controls.Add(_list);
        Controls.Add(_status);
        Controls.Add(header);
        Shown += async (_, _) => await LoadNotificationsAsync();
    }

    private async Task LoadNotificationsAsync()
    {
        _status.Text = "加载中…";
        try
        {
            var result = await App.Api.NotificationsAsync();
            _list.Items.Clear();
            if (result.TryGetProperty("notifications", out var items) && items.ValueKind == JsonValueKind.Array)
                foreach (var item in items.EnumerateArray())
                {
                    var from = J.Obj(item, "from");
                    var name = J.Str(from, "nickname");
                    // A sender nickname becomes a prefix with a full-width colon; without one the
                    // line starts with the text. Two spaces and the formatted time follow.
                    _list.Items.Add((string.IsNullOrEmpty(name) ? "" : name + "：") + J.Str(item, "text") + "  " + Theme.TimeText(J.Long(item, "createdAt")));
                }
            // An empty result shows a single placeholder item.
            if (_list.Items.Count == 0) _list.Items.Add("暂无通知");
            _status.Text = "共 " + _list.Items.Count + " 条通知";
            // Marking read runs only after the list is filled; if it fails, the list stays but the
            // status line shows the error.
            await App.Api.MarkNotificationsReadAsync();
        }
        catch (Exception ex) { _status.Text = "加载失败：" + ex.Message; }
    }

    private async Task LoadAnnouncementsAsync()
    {
        _status.Text = "加载中…";
        try
        {
            var result = await App.Api.AnnouncementsAsync();
            _list.Items.Clear();
            if (result.TryGetProperty("announcements", out var items) && items.ValueKind == JsonValueKind.Array)
                foreach (var item in items.EnumerateArray())
                    _list.Items.Add("【" + J.Str(item, "title") + "】" + J.Str(item, "body") + "  " + Theme.TimeText(J.Long(item, "createdAt")));
            if (_list.Items.Count == 0) _list.Items.Add("暂无公告");
            _status.Text = "共 " + _list.Items.Count + " 条公告";
        }
        catch (Exception ex) { _status.Text = "加载失败：" + ex.Message; }
    }
}
