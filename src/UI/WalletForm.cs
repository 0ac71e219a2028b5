using System.Globalization;
using System.Text.Json;

namespace IxvaLio.UI;

/// <summary>钱包：余额、USDT 充值、提现地址、提现、给好友转账、转账记录。金额以 USDT 输入，按 1 USDT = 1,000,000 atoms 发送。</summary>
internal sealed class WalletForm : Form
{
    private readonly Label _balance = new() { Width = 440, Height = 40, Font = Theme.FontTitle, ForeColor = Theme.Text };
    private readonly Label _address = new() { Width = 440, Height = 40, ForeColor = Theme.Sub };
    private readonly Label _order = new() { Width = 440, Height = 60, ForeColor = Theme.Sub };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 30, ForeColor = Theme.Sub, Padding = new Padding(18, 4, 0, 0) };
    private string _tradeNo = "";
    private string _savedAddress = "";

    public WalletForm()
    {
        Text = "钱包（USDT）";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(520, 620);
        Font = Theme.FontUI;
        BackColor = Theme.BgList;

        var title = new Label { Text = "钱包", Font = Theme.FontTitle, ForeColor = Theme.Text, Dock = DockStyle.Top, Height = 46, Padding = new Padding(18, 10, 0, 0) };
        var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(18) };
        body.Controls.Add(_balance);
        var topUp = SettingsForm.Btn("USDT 充值");
        topUp.Click += async (_, _) => await TopUpAsync();
        body.Controls.Add(topUp);
        var sync = SettingsForm.Btn("刷新充值状态");
        sync.Click += async (_, _) => await SyncAsync();
        body.Controls.Add(sync);
        body.Controls.Add(_order);
        body.Controls.Add(_address);
        var setAddress = SettingsForm.Btn("设置提现地址");
        setAddress.Click += async (_, _) => await SetAddressAsync();
        body.Controls.Add(setAddress);
        var withdraw = SettingsForm.Btn("提现");
        withdraw.Click += async (_, _) => await WithdrawAsync();
        body.Controls.Add(withdraw);
        var transfer = SettingsForm.Btn("转账");
        transfer.Click += async (_, _) => await TransferAsync();
        body.Controls.Add(transfer);
        var records = SettingsForm.Btn("转账记录");
        records.Click += async (_, _) => await TransfersAsync();
        body.Controls.Add(records);

        Controls.Add(body);
        Controls.Add(_status);
        Controls.Add(title);
        Shown += async (_, _) => { await LoadBalanceAsync(); await LoadAddressAsync(); };
    }

    private static string Usdt(long atoms) => (atoms / 1_000_000m).ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>正数且最多 6 位小数才算有效金额。</summary>
    private bool TryAmount(string text, out long atoms)
    {
        atoms = 0;
        if (decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var usdt) && usdt > 0 && decimal.Round(usdt, 6) == usdt)
        {
            atoms = (long)(usdt * 1_000_000m);
            return true;
        }
        MessageBox.Show(this, "请输入大于 0 的金额（最多 6 位小数）", "提示");
        return false;
    }

    private async Task LoadBalanceAsync()
    {
        try { _balance.Text = "余额：" + Usdt(J.Long(await App.Api.WalletAsync(), "balanceAtoms")) + " USDT"; }
        catch (Exception ex) { _status.Text = "加载失败：" + ex.Message; }
    }

    private async Task LoadAddressAsync()
    {
        try
        {
            _savedAddress = J.Str(await App.Api.UsdtAddressAsync(), "address");
            _address.Text = "提现地址：" + (_savedAddress.Length == 0 ? "未设置" : _savedAddress);
        }
        catch (Exception ex) { _status.Text = "加载失败：" + ex.Message; }
    }

    private async Task TopUpAsync()
    {
        if (Prompt.Show("USDT 充值", new[] { ("充值金额（USDT）", "") }, out var v) == null || !TryAmount(v[0], out _)) return;
        try
        {
            var order = await App.Api.UsdtCreateAsync(v[0].Trim());
            _tradeNo = J.Str(order, "tradeNo");
            _order.Text = "订单号：" + _tradeNo + "\n请向地址转入 " + J.Str(order, "amountUsdt") + " USDT：" + J.Str(order, "address");
            _status.Text = "充值订单已创建，付款后点击“刷新充值状态”";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "充值失败"); }
    }

    private async Task SyncAsync()
    {
        if (_tradeNo.Length == 0) { MessageBox.Show(this, "请先创建充值订单", "提示"); return; }
        try
        {
            var status = J.Str(await App.Api.UsdtSyncAsync(_tradeNo), "status");
            _status.Text = status == "paid" ? "充值已到账" : "订单 " + _tradeNo + " 尚未到账";
            await LoadBalanceAsync();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "刷新失败"); }
    }

    private async Task SetAddressAsync()
    {
        if (Prompt.Show("设置提现地址", new[] { ("USDT（TRC20）地址", _savedAddress) }, out var v) == null) return;
        try
        {
            await App.Api.UsdtAddressSetAsync(v[0].Trim());
            await LoadAddressAsync();
            _status.Text = "提现地址已保存";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "保存失败"); }
    }

    private async Task WithdrawAsync()
    {
        if (Prompt.Show("提现", new[] { ("提现金额（USDT）", "") }, out var v) == null || !TryAmount(v[0], out var atoms)) return;
        try
        {
            await App.Api.WithdrawAsync(atoms, _savedAddress);
            _status.Text = "提现申请已提交";
            await LoadBalanceAsync();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "提现失败"); }
    }

    private async Task TransferAsync()
    {
        try
        {
            var contacts = await App.Api.ContactsAsync();
            using var form = new Form { Text = "转账给", Size = new(420, 460), StartPosition = FormStartPosition.CenterParent, Font = Theme.FontUI };
            var list = new ListBox { Dock = DockStyle.Fill, Font = Theme.FontUI };
            foreach (var c in contacts) list.Items.Add(c.Name + "  " + c.Sub);
            list.DoubleClick += (_, _) => { if (list.SelectedIndex >= 0) form.DialogResult = DialogResult.OK; };
            form.Controls.Add(list);
            if (form.ShowDialog(this) != DialogResult.OK || list.SelectedIndex < 0) return;
            var to = contacts[list.SelectedIndex];
            if (Prompt.Show("转账给 " + to.Name, new[] { ("金额（USDT）", ""), ("备注", "") }, out var v) == null || !TryAmount(v[0], out var atoms)) return;
            await App.Api.TransferMoneyAsync(to.UserId, atoms, v[1].Trim());
            _status.Text = "已向 " + to.Name + " 转账 " + Usdt(atoms) + " USDT";
            await LoadBalanceAsync();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "转账失败"); }
    }

    private async Task TransfersAsync()
    {
        try
        {
            var data = await App.Api.TransfersAsync();
            var items = new List<JsonElement>();
            using var form = new Form { Text = "转账记录（双击待收款的转账处理）", Size = new(520, 460), StartPosition = FormStartPosition.CenterParent, Font = Theme.FontUI };
            var list = new ListBox { Dock = DockStyle.Fill, Font = Theme.FontUI };
            if (data.TryGetProperty("transfers", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var t in arr.EnumerateArray())
                {
                    items.Add(t);
                    bool incoming = J.Bool(t, "incoming");
                    var status = J.Str(t, "status") switch { "pending" => "待收款", "accepted" => "已收款", "returned" => "已退回", var s => s };
                    list.Items.Add((incoming ? "收到 " + J.Str(J.Obj(t, "from"), "nickname") : "转给 " + J.Str(J.Obj(t, "to"), "nickname"))
                        + "  " + Usdt(J.Long(t, "amountAtoms")) + " USDT  " + J.Str(t, "note") + "  [" + status + "]  " + Theme.TimeText(J.Long(t, "createdAt")));
                }
            if (items.Count == 0) list.Items.Add("暂无转账记录");
            list.DoubleClick += async (_, _) =>
            {
                int i = list.SelectedIndex;
                if (i < 0 || i >= items.Count || !J.Bool(items[i], "incoming") || J.Str(items[i], "status") != "pending") return;
                var answer = MessageBox.Show(form, "收下这笔转账？\n是：收款　否：退回", "转账", MessageBoxButtons.YesNoCancel);
                if (answer == DialogResult.Cancel) return;
                try
                {
                    long id = J.Long(items[i], "id");
                    if (answer == DialogResult.Yes) await App.Api.TransferAcceptAsync(id); else await App.Api.TransferReturnAsync(id);
                    _status.Text = answer == DialogResult.Yes ? "已收款" : "已退回";
                    form.Close();
                    await LoadBalanceAsync();
                }
                catch (Exception ex) { MessageBox.Show(form, ex.Message, "操作失败"); }
            };
            form.Controls.Add(list);
            form.ShowDialog(this);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "加载失败"); }
    }
}
