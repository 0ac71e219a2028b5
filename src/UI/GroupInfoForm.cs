/*
 * A dialog for one group conversation, keyed by the conversation id passed in. Once shown, it
 * fetches the group detail, fills the notice box and the member list, and keeps a parallel list of
 * member ids at the same indexes as the list rows. Each toolbar button calls one API method:
 * publish the edited notice, fetch a group QR link, mute the selected member for 10 minutes after
 * re-checking membership, or leave the group after confirmation. Outcomes are reported in the
 * status label or in a message box.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace IxvaLio.UI;

/// <summary>群聊信息：群公告、成员列表、禁言、二维码、退群。</summary>
internal sealed class GroupInfoForm : Form
{
    private readonly long _convId;
    private readonly TextBox _notice = new();
    private readonly ListBox _members = new();
    /// <summary>
    /// Holds user ids in the same order as the rows of _members, so a selected row index maps to an
    /// id. Both lists are cleared and refilled together so they stay aligned.
    /// </summary>
    private readonly List<long> _memberIds = new();
    private readonly Label _status = new();

    public GroupInfoForm(long convId, string name)
    {
        _convId = convId;
        Text = "群信息 · " + name;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(600, 560);
        Font = Theme.FontUI;
        BackColor = Theme.BgList;

        var title = new Label
        {
            Text = name,
            Font = Theme.FontTitle,
            ForeColor = Theme.Text,
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(16, 10, 0, 0)
        };

        var card = new Panel { Dock = DockStyle.Top, Height = 150, Padding = new Padding(16) };
        var nLabel = new Label { Text = "群公告", ForeColor = Theme.Sub, Dock = DockStyle.Top, Height = 24 };
        _notice.Multiline = true;
        _notice.Dock = DockStyle.Fill;
        _notice.BorderStyle = BorderStyle.FixedSingle;
        // The Fill text box is added before the Top label so that the label docks first and the
        // text box takes the space left below it.
        card.Controls.Add(_notice);
        card.Controls.Add(nLabel);

        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            Padding = new Padding(12, 8, 12, 8)
        };
        var save = Btn("发布公告");
        save.Click += async (_, _) => await UpdateNoticeAsync();
        var mute = Btn("禁言选中成员");
        mute.Click += async (_, _) => await MuteAsync();
        var qr = Btn("群二维码");
        qr.Click += async (_, _) =>
        {
            try
            {
                // Copies the returned url to the clipboard, then opens it in a browser only when
                // it parses as an absolute http or https address. A failed launch is ignored, and
                // the status still reports that the link was copied. API or clipboard errors go to
                // the status label instead.
                var url = J.Str(await App.Api.QrGroupAsync(_convId), "url");
                Clipboard.SetText(url);
                if (Uri.TryCreate(url, UriKind.Absolute, out var link)
                    && (link.Scheme == Uri.UriSchemeHttps || link.Scheme == Uri.UriSchemeHttp))
                {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true }); } catch { }
                }
                _status.Text = "群二维码链接已复制，并已尝试在浏览器打开";
            }
            catch (Exception ex) { _status.Text = "生成群二维码失败：" + ex.Message; }
        };
        var quit = Btn("退出群聊");
        quit.Click += async (_, _) => await LeaveAsync();
        toolbar.Controls.Add(save); toolbar.Controls.Add(qr); toolbar.Controls.Add(mute); toolbar.Controls.Add(quit);

        _status.Dock = DockStyle.Bottom;
        _status.Height = 28;
        _status.ForeColor = Theme.Sub;
        _status.Padding = new Padding(16, 4, 0, 0);

        _members.Dock = DockStyle.Fill;
        _members.IntegralHeight = false;
        _members.ItemHeight = 30;
        _members.Font = Theme.FontUI;

        // The last control added docks first. The title goes to the very top with the card below
        // it, the toolbar goes to the bottom edge with the status label above it, and the members
        // list fills the space that remains.
        Controls.Add(_members);
        Controls.Add(_status);
        Controls.Add(toolbar);
        Controls.Add(card);
        Controls.Add(title);

        // Loading waits for Shown, so the controls are filled only after the form is on screen.
        Shown += async (_, _) => await LoadAsync();
    }

    private static Button Btn(string text)
    {
        var b = new Button { Text = text, Width = 130, Height = 34 };
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = Theme.Card;
        b.ForeColor = Theme.Text;
        b.Margin = new Padding(0, 0, 8, 0);
        return b;
    }

    private async Task LoadAsync()
    {
        try
        {
            var data = await App.Api.GroupDetailAsync(_convId);
            var conv = J.Obj(data, "conv");
            _notice.Text = J.Str(conv, "notice");
            _members.Items.Clear();
            _memberIds.Clear();
            if (data.TryGetProperty("members", out var members) && members.ValueKind == JsonValueKind.Array)
            {
                foreach (var u in members.EnumerateArray())
                {
                    var user = J.Obj(u, "user");
                    var role = J.Str(u, "role");
                    // Owner and admin roles get a suffix on the row. Any other role, or a missing
                    // one, gets none.
                    var tag = role == "owner" ? "（群主）" : role == "admin" ? "（管理员）" : "";
                    _members.Items.Add(J.Str(user, "nickname") + tag);
                    _memberIds.Add(J.Long(user, "id"));
                }
            }
            // The count comes from the rows just added, so it is zero when the response has no
            // members array.
            _status.Text = "成员 " + _members.Items.Count + " 人 · 长按操作可在手机端完成";
        }
        catch (Exception e) { _status.Text = "加载失败：" + e.Message; }
    }

    private async Task UpdateNoticeAsync()
    {
        try
        {
            // The notice is sent trimmed, as the only property of the update body.
            await App.Api.UpdateGroupAsync(_convId, new { notice = _notice.Text.Trim() });
            _status.Text = "群公告已更新";
        }
        catch (Exception e) { MessageBox.Show(this, e.Message, "发布公告失败"); }
    }

    private async Task MuteAsync()
    {
        if (_members.SelectedIndex < 0) { MessageBox.Show(this, "请先在列表中选择成员", "提示"); return; }
        // 重新拉取一份，确认列表里选中的那个 userId 仍在群里（成员可能已变动，不能按索引取）
        JsonElement data;
        try { data = await App.Api.GroupDetailAsync(_convId); }
        catch (Exception e) { MessageBox.Show(this, e.Message, "禁言失败（仅群主可操作）"); return; }
        long userId = 0;
        // The stored id at the selected index is looked up in the freshly fetched member list. If
        // that id is gone, or the index is past the end of the id list, userId stays 0 and the
        // method returns without a message.
        if (data.TryGetProperty("members", out var list) && list.ValueKind == JsonValueKind.Array && _members.SelectedIndex < _memberIds.Count)
        {
            foreach (var m in list.EnumerateArray())
            {
                if (J.Long(J.Obj(m, "user"), "id") == _memberIds[_members.SelectedIndex])
                {
                    userId = J.Long(J.Obj(m, "user"), "id");
                    break;
                }
            }
        }
        if (userId <= 0) return;
        // The mute always lasts a fixed 10 minutes. Failures are shown in a message box rather
        // than in the status label.
        try { await App.Api.MuteMemberAsync(_convId, userId, true, 10); _status.Text = "已禁言 10 分钟"; }
        catch (Exception e) { MessageBox.Show(this, e.Message, "禁言失败（仅群主可操作）"); }
    }

    private async Task LeaveAsync()
    {
        // Only a Yes answer continues. The form closes only after the leave call succeeds.
        if (MessageBox.Show(this, "确定退出该群？", "退出群聊", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        try { await App.Api.LeaveGroupAsync(_convId); MessageBox.Show(this, "已退出群聊", "提示"); Close(); }
        catch (Exception e) { MessageBox.Show(this, e.Message, "退群失败"); }
    }
}
