// 替身：IxvaLio 的 IM 服务器在此无法获得，这个小程序代替它，在自己的状态上做真正的工作（约定见 ../shared/SERVER.md）。
// 状态在内存中，每次改动后写入 --state 文件；启动时读回，文件不存在时从 seed.json 构建。
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

var store = new Store(builder.Configuration["state"] ?? Path.Combine(AppContext.BaseDirectory, "state.json"));

app.MapGet("/pc-version.json", () => Results.File(Path.Combine(AppContext.BaseDirectory, "pc-version.json"), "application/json"));
app.MapGet("/files/{id}", (string id) =>
{
    FileRec? f;
    lock (store) f = store.S.Files.FirstOrDefault(x => x.Id == id);
    return f == null ? Results.NotFound() : Results.File(store.FilePath(f.Id), f.Mime, f.Name);
});
app.Map("/ws", async (HttpContext http) =>
{
    Sess? s;
    lock (store) s = store.S.Sessions.FirstOrDefault(x => x.Token == http.Request.Query["token"].ToString());
    if (s == null || !http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 401; return; }
    using var ws = await http.WebSockets.AcceptWebSocketAsync();
    var peer = new Peer(ws, s.Id, s.UserId);
    lock (store) store.Peers.Add(peer);
    var buf = new byte[4096];
    try { while (ws.State == WebSocketState.Open && (await ws.ReceiveAsync(buf, default)).MessageType != WebSocketMessageType.Close) { } }
    catch { }
    lock (store) store.Peers.Remove(peer);
});

void Route(string method, string pattern, Func<Ctx, object?> handler, bool auth = true) =>
    app.MapMethods(pattern, new[] { method }, async (HttpContext http) =>
    {
        JsonElement body = default;
        try
        {
            if (http.Request.HasFormContentType) await http.Request.ReadFormAsync();
            else if (http.Request.ContentLength > 0 || http.Request.ContentType != null)
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body);
                body = doc.RootElement.Clone();
            }
        }
        catch { return Results.Json(new { error = "请求格式错误" }, statusCode: 400); }
        lock (store)
        {
            try
            {
                Sess? s = null;
                if (auth)
                {
                    var h = http.Request.Headers.Authorization.ToString();
                    s = store.S.Sessions.FirstOrDefault(x => h == "Bearer " + x.Token) ?? throw new Err(401, "未登录或登录已过期");
                }
                var result = handler(new Ctx(store, http, s, body));
                if (method != "GET") store.Save();
                return Results.Json(result ?? new { ok = true });
            }
            catch (Err e) { return Results.Json(new { error = e.Message }, statusCode: e.Status); }
        }
    });

// ---- 账号 ----
Route("POST", "/api/auth/login", c =>
{
    var u = c.St.Users.FirstOrDefault(x => x.Phone == c.Str("phone") && x.Password == c.Str("password")) ?? throw new Err(401, "手机号或密码错误");
    var s = new Sess
    {
        Id = store.NextId(), Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(), UserId = u.Id,
        Ua = c.Http.Request.Headers.UserAgent.ToString(), Ip = c.Http.Connection.RemoteIpAddress?.ToString() ?? "", CreatedAt = Store.Now,
    };
    c.St.Sessions.Add(s);
    return new { token = s.Token, user = store.UserJson(u) };
}, auth: false);
Route("POST", "/api/auth/logout", c => { store.EndSessions(x => x.Id == c.Session.Id); return null; });
Route("PATCH", "/api/me", c =>
{
    var nick = c.Str("nickname").Trim();
    if (nick.Length == 0) throw new Err(400, "昵称不能为空");
    c.Me.Nickname = nick;
    c.Me.Signature = c.Str("signature").Trim();
    return new { user = store.UserJson(c.Me) };
});
Route("POST", "/api/me/password", c =>
{
    if (c.Str("oldPassword") != c.Me.Password) throw new Err(400, "原密码错误");
    var p = c.Str("newPassword");
    if (p.Length < 8 || !p.Any(char.IsLetter) || !p.Any(char.IsDigit)) throw new Err(400, "新密码至少 8 位，且须包含字母和数字");
    c.Me.Password = p;
    return null;
});
Route("GET", "/api/account/sessions", c => new
{
    sessions = c.St.Sessions.Where(s => s.UserId == c.Me.Id).Select(s => new { id = s.Id, ua = s.Ua, ip = s.Ip, current = s.Id == c.Session.Id, createdAt = s.CreatedAt }),
});
Route("POST", "/api/account/sessions/revoke-others", c => { store.EndSessions(s => s.UserId == c.Me.Id && s.Id != c.Session.Id); return null; });

// ---- 会话与消息 ----
Route("GET", "/api/convs", c => new
{
    convs = c.St.Convs.Where(v => v.Has(c.Me.Id)).OrderByDescending(v => v.UpdatedAt).Select(v => store.ConvJson(v, c.Me, c.Base)).ToList(),
});
Route("POST", "/api/convs/direct", c =>
{
    var other = c.St.Users.FirstOrDefault(u => u.Id == c.Long("userId"));
    if (other == null || other.Id == c.Me.Id) throw new Err(400, "无法与该用户发起会话");
    if (store.Blocked(c.Me.Id, other.Id)) throw new Err(403, "对方在黑名单中");
    return new { conv = store.ConvJson(store.Direct(c.Me.Id, other.Id), c.Me, c.Base) };
});
Route("GET", "/api/convs/{id:long}", c =>
{
    var v = c.Conv();
    return new
    {
        conv = new { id = v.Id, type = v.Type, name = v.Name, notice = v.Notice },
        members = v.Members.Select(m => new { user = store.Brief(m.UserId), role = m.Role }),
    };
});
Route("GET", "/api/convs/{id:long}/messages", c =>
{
    var v = c.Conv();
    int limit = int.TryParse(c.Http.Request.Query["limit"], out var n) && n > 0 ? n : 50;
    var list = store.Visible(v, c.Me.Id).ToList();
    return new { messages = list.Skip(Math.Max(0, list.Count - limit)).Select(m => store.MsgJson(m, c.Base)) };
});
Route("POST", "/api/convs/{id:long}/messages", c =>
{
    var v = c.Conv();
    string type = c.Str("type") is { Length: > 0 } t ? t : "text", body = c.Str("body");
    if (v.Members.First(m => m.UserId == c.Me.Id).MutedUntil > Store.Now) throw new Err(403, "你已被禁言");
    if (v.Type == "direct" && v.Members.Any(m => m.UserId != c.Me.Id && store.Blocked(c.Me.Id, m.UserId))) throw new Err(403, "对方在黑名单中，消息无法发送");
    if (type == "text" && body.Trim().Length == 0) throw new Err(400, "消息不能为空");
    return new { msg = store.MsgJson(store.Post(v, c.Me, type, body, c.Str("extra"), c.Session.Id, c.Base), c.Base) };
});
Route("POST", "/api/convs/{id:long}/read", c =>
{
    var v = c.Conv();
    v.Members.First(m => m.UserId == c.Me.Id).LastReadSeq = v.LastSeq;
    return null;
});
Route("GET", "/api/convs/{id:long}/reads", c => new
{
    reads = c.Conv().Members.Where(m => m.UserId != c.Me.Id).Select(m => new { userId = m.UserId, lastReadSeq = m.LastReadSeq }),
});
Route("GET", "/api/convs/{id:long}/messages/search", c =>
{
    var q = c.Http.Request.Query["q"].ToString();
    return new { messages = store.Visible(c.Conv(), c.Me.Id).Where(m => m.Body.Contains(q)).Select(m => store.MsgJson(m, c.Base)) };
});
Route("PATCH", "/api/messages/{id:long}", c =>
{
    var m = c.OwnMsg();
    if (m.Type != "text") throw new Err(400, "只能编辑文字消息");
    var body = c.Str("body").Trim();
    if (body.Length == 0) throw new Err(400, "消息不能为空");
    m.Body = body;
    return new { msg = store.MsgJson(m, c.Base) };
});
Route("POST", "/api/messages/{id:long}/recall", c =>
{
    var m = c.OwnMsg();
    m.Type = "system"; m.Body = c.Me.Nickname + " 撤回了一条消息"; m.Extra = "";
    return new { msg = store.MsgJson(m, c.Base) };
});
Route("POST", "/api/messages/delete", c =>
{
    foreach (var id in c.Ids("ids"))
        if (store.CanSee(id, c.Me.Id) is { } m) m.HiddenFor.Add(c.Me.Id);
    return null;
});
Route("POST", "/api/messages/forward", c =>
{
    var msgs = c.Ids("ids").Select(id => store.CanSee(id, c.Me.Id)).OfType<Msg>().ToList();
    foreach (var v in c.Ids("convIds").Select(id => c.St.Convs.FirstOrDefault(x => x.Id == id && x.Has(c.Me.Id))).OfType<Conv>())
        foreach (var m in msgs) store.Post(v, c.Me, m.Type, m.Body, m.Extra, c.Session.Id, c.Base);
    return null;
});
Route("POST", "/api/favorites", c =>
{
    var m = store.CanSee(c.Long("messageId"), c.Me.Id) ?? throw new Err(404, "消息不存在");
    c.St.Favorites.Add(new Fav { UserId = c.Me.Id, MessageId = m.Id, CreatedAt = Store.Now });
    return null;
});
Route("POST", "/api/upload", c =>
{
    var file = c.Http.Request.Form.Files["file"] ?? throw new Err(400, "缺少文件");
    var f = new FileRec { Id = "f" + store.NextId(), Name = Path.GetFileName(file.FileName), Size = file.Length, Mime = file.ContentType ?? "application/octet-stream", Owner = c.Me.Id };
    Directory.CreateDirectory(Path.GetDirectoryName(store.FilePath(f.Id))!);
    using (var fs = File.Create(store.FilePath(f.Id))) file.CopyTo(fs);
    c.St.Files.Add(f);
    return new { file = new { id = f.Id, name = f.Name, size = f.Size, mime = f.Mime, url = c.Base + "/files/" + f.Id } };
});
// 替身：语音识别服务无法获得，识别结果就是上传文件去掉扩展名的文件名。
Route("POST", "/api/asr", c =>
{
    var f = c.St.Files.FirstOrDefault(x => x.Id == c.Str("fileId")) ?? throw new Err(404, "文件不存在");
    return new { text = Path.GetFileNameWithoutExtension(f.Name) };
});

// ---- 通讯录 ----
Route("GET", "/api/contacts", c => new
{
    contacts = c.St.Friends.Where(f => f.Owner == c.Me.Id).Select(f => new
    {
        user = store.UserJson(store.User(f.UserId)), remark = f.Remark,
        convId = c.St.Convs.FirstOrDefault(v => v.Type == "direct" && v.Has(c.Me.Id) && v.Has(f.UserId))?.Id ?? 0,
    }),
});
Route("PATCH", "/api/contacts/{id:long}", c =>
{
    var f = c.St.Friends.FirstOrDefault(x => x.Owner == c.Me.Id && x.UserId == c.Id) ?? throw new Err(404, "对方不是你的好友");
    var remark = c.Str("remark");
    if (remark.Length > 20) throw new Err(400, "备注最多 20 个字");
    f.Remark = remark;
    return null;
});
Route("DELETE", "/api/contacts/{id:long}", c => { store.Unfriend(c.Me.Id, c.Id); return null; });
Route("GET", "/api/users/search", c =>
{
    var q = c.Http.Request.Query["q"].ToString();
    return new { users = c.St.Users.Where(u => u.Id != c.Me.Id && (u.Phone == q || u.Nickname.Contains(q))).Select(store.UserJson) };
});
Route("POST", "/api/contacts/requests", c =>
{
    var to = c.St.Users.FirstOrDefault(u => u.Id == c.Long("userId"));
    if (to == null) throw new Err(400, "用户不存在");
    if (to.Id == c.Me.Id) throw new Err(400, "不能添加自己为好友");
    if (store.IsFriend(c.Me.Id, to.Id)) throw new Err(400, "你们已经是好友");
    if (store.Blocked(c.Me.Id, to.Id)) throw new Err(403, "对方在黑名单中");
    c.St.Requests.Add(new FriendReq { Id = store.NextId(), FromId = c.Me.Id, ToId = to.Id, Message = c.Str("message"), CreatedAt = Store.Now });
    store.Notify(to.Id, c.Me.Id, "请求添加你为好友");
    return null;
});
Route("GET", "/api/contacts/requests", c => new
{
    incoming = c.St.Requests.Where(r => r.ToId == c.Me.Id).OrderByDescending(r => r.CreatedAt)
        .Select(r => new { id = r.Id, status = r.Status, from = store.Brief(r.FromId), message = r.Message, createdAt = r.CreatedAt }),
});
Route("POST", "/api/contacts/requests/{id:long}/accept", c =>
{
    var r = c.St.Requests.FirstOrDefault(x => x.Id == c.Id && x.ToId == c.Me.Id) ?? throw new Err(404, "好友申请不存在");
    r.Status = "accepted";
    foreach (var (a, b) in new[] { (r.FromId, r.ToId), (r.ToId, r.FromId) })
        if (!store.IsFriend(a, b)) c.St.Friends.Add(new Friend { Owner = a, UserId = b });
    store.Notify(r.FromId, c.Me.Id, "通过了你的好友申请");
    return null;
});
Route("GET", "/api/blocks", c => new { blocks = c.St.Blocks.Where(b => b.Owner == c.Me.Id).Select(b => new { user = store.UserJson(store.User(b.UserId)) }) });
Route("POST", "/api/blocks", c =>
{
    var u = c.St.Users.FirstOrDefault(x => x.Id == c.Long("userId") && x.Id != c.Me.Id) ?? throw new Err(400, "用户不存在");
    if (!c.St.Blocks.Any(b => b.Owner == c.Me.Id && b.UserId == u.Id)) c.St.Blocks.Add(new Block { Owner = c.Me.Id, UserId = u.Id });
    store.Unfriend(c.Me.Id, u.Id);
    return null;
});
Route("DELETE", "/api/blocks/{id:long}", c => { c.St.Blocks.RemoveAll(b => b.Owner == c.Me.Id && b.UserId == c.Id); return null; });

// ---- 群 ----
Route("PATCH", "/api/groups/{id:long}", c =>
{
    var v = c.Manage();
    v.Notice = c.Str("notice");
    return null;
});
Route("POST", "/api/groups/{id:long}/leave", c =>
{
    var v = c.Conv();
    var me = v.Members.First(m => m.UserId == c.Me.Id);
    v.Members.Remove(me);
    if (me.Role == "owner" && v.Members.Count > 0) v.Members[0].Role = "owner";
    return null;
});
Route("POST", "/api/groups/{id:long}/members/{userId:long}/mute", c =>
{
    var m = c.Manage().Members.FirstOrDefault(x => x.UserId == long.Parse((string)c.Http.Request.RouteValues["userId"]!)) ?? throw new Err(404, "成员不存在");
    m.MutedUntil = c.Body.Bool("muted") ? Store.Now + c.Long("minutes") * 60_000 : 0;
    return null;
});
Route("GET", "/api/qr/user", c => new { url = c.Base + "/qr/user/" + c.Me.Id });
Route("GET", "/api/qr/group/{id:long}", c => new { url = c.Base + "/qr/group/" + c.Conv().Id });

// ---- 朋友圈 ----
Route("GET", "/api/moments", c =>
{
    long uid = long.TryParse(c.Http.Request.Query["userId"], out var x) ? x : 0;
    if (uid > 0 && uid != c.Me.Id && !store.IsFriend(c.Me.Id, uid)) throw new Err(403, "只能查看好友的朋友圈");
    int limit = int.TryParse(c.Http.Request.Query["limit"], out var n) && n > 0 ? n : 30;
    return new
    {
        moments = c.St.Moments.Where(m => uid > 0 ? m.UserId == uid : store.SeesMoments(c.Me.Id, m.UserId))
            .OrderByDescending(m => m.CreatedAt).ThenByDescending(m => m.Id).Take(limit).Select(m => new
            {
                id = m.Id, userId = m.UserId, user = store.Brief(m.UserId), text = m.Text,
                images = m.FileIds.Select(f => c.Base + "/files/" + f),
                videoUrl = m.VideoFileId.Length > 0 ? c.Base + "/files/" + m.VideoFileId : "",
                likes = m.Likes.Select(l => new { userId = l, nickname = store.User(l).Nickname }),
                likedByMe = m.Likes.Contains(c.Me.Id), createdAt = m.CreatedAt,
            }),
    };
});
Route("POST", "/api/moments", c =>
{
    var ids = c.Body.TryGetProperty("fileIds", out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().Select(e => e.GetString() ?? "").ToList() : new List<string>();
    var m = new Moment { Id = store.NextId(), UserId = c.Me.Id, Text = c.Str("text").Trim(), FileIds = ids, VideoFileId = c.Str("videoFileId"), CreatedAt = Store.Now };
    if (m.Text.Length == 0 && ids.Count == 0 && m.VideoFileId.Length == 0) throw new Err(400, "内容不能为空");
    if (ids.Append(m.VideoFileId).Where(i => i.Length > 0).Any(i => !c.St.Files.Any(f => f.Id == i))) throw new Err(400, "文件不存在");
    c.St.Moments.Add(m);
    return new { id = m.Id };
});
Route("POST", "/api/moments/{id:long}/like", c =>
{
    var m = c.Moment();
    if (m.Likes.Remove(c.Me.Id)) return null;
    m.Likes.Add(c.Me.Id);
    store.Notify(m.UserId, c.Me.Id, "赞了你的朋友圈");
    return null;
});
Route("POST", "/api/moments/{id:long}/comments", c =>
{
    var m = c.Moment();
    var text = c.Str("text").Trim();
    if (text.Length == 0) throw new Err(400, "评论不能为空");
    m.Comments.Add(new Comment { UserId = c.Me.Id, Text = text, CreatedAt = Store.Now });
    store.Notify(m.UserId, c.Me.Id, "评论了你的朋友圈：" + text);
    return null;
});
Route("DELETE", "/api/moments/{id:long}", c =>
{
    var m = c.Moment();
    if (m.UserId != c.Me.Id) throw new Err(403, "只能删除自己的动态");
    c.St.Moments.Remove(m);
    return null;
});

// ---- 通知、公告、备份 ----
Route("GET", "/api/notifications", c => new
{
    notifications = c.St.Notifications.Where(n => n.UserId == c.Me.Id).OrderByDescending(n => n.Id)
        .Select(n => new { id = n.Id, from = store.Brief(n.FromId), text = n.Text, read = n.Read, createdAt = n.CreatedAt }),
});
Route("POST", "/api/notifications/read", c => { foreach (var n in c.St.Notifications.Where(n => n.UserId == c.Me.Id)) n.Read = true; return null; });
Route("GET", "/api/announcements", c => new
{
    announcements = c.St.Announcements.OrderByDescending(a => a.CreatedAt).Select(a => new { id = a.Id, title = a.Title, body = a.Body, createdAt = a.CreatedAt }),
});
Route("GET", "/api/backup/export", c => new
{
    backup = new
    {
        version = 1, userId = c.Me.Id, exportedAt = Store.Now,
        messages = c.St.Convs.Where(v => v.Has(c.Me.Id)).SelectMany(v => store.Visible(v, c.Me.Id)).Select(m => store.MsgJson(m, c.Base)),
    },
});
Route("POST", "/api/backup/import", c =>
{
    var b = c.Body.TryGetProperty("backup", out var x) ? x : default;
    if (b.ValueKind != JsonValueKind.Object || !b.TryGetProperty("messages", out var arr) || arr.ValueKind != JsonValueKind.Array) throw new Err(400, "备份文件无效：缺少 messages");
    int imported = 0, skipped = 0;
    foreach (var e in arr.EnumerateArray())
    {
        var m = c.St.Msgs.FirstOrDefault(y => y.Id == e.Long("id"));
        if (m != null && m.HiddenFor.Contains(c.Me.Id) && c.St.Convs.Any(v => v.Id == m.ConvId && v.Has(c.Me.Id))) { m.HiddenFor.Remove(c.Me.Id); imported++; }
        else skipped++;
    }
    return new { imported, skipped };
});

// ---- 钱包（账本是服务器自己的；USDT 网络是计费替身，见 Store.Order） ----
var usdtAmount = new Regex(@"^\d+(\.\d{1,6})?$");
var tronAddress = new Regex("^T[A-Za-z0-9]{33}$");
Route("GET", "/api/wallet", c => new { balanceAtoms = c.Me.Balance });
Route("POST", "/api/wallet/usdt/create", c =>
{
    var amount = c.Str("amountUsdt").Trim();
    if (!usdtAmount.IsMatch(amount) || decimal.Parse(amount) <= 0) throw new Err(400, "金额须为正数，最多 6 位小数");
    var id = store.NextId();
    var o = new Order { TradeNo = "U" + Store.Now + id, UserId = c.Me.Id, AmountUsdt = amount, Address = "T" + Convert.ToHexString(SHA256.HashData(BitConverter.GetBytes(id)))[..33] };
    c.St.Orders.Add(o);
    return new { tradeNo = o.TradeNo, amountUsdt = o.AmountUsdt, address = o.Address, status = o.Status };
});
Route("POST", "/api/wallet/usdt/sync", c =>
{
    var o = c.St.Orders.FirstOrDefault(x => x.TradeNo == c.Str("tradeNo") && x.UserId == c.Me.Id) ?? throw new Err(404, "订单不存在");
    if (o.Paid && o.Status != "paid") { o.Status = "paid"; c.Me.Balance += (long)(decimal.Parse(o.AmountUsdt) * 1_000_000m); }
    return new { status = o.Status };
});
Route("POST", "/test/usdt/paid", c =>
{
    (c.St.Orders.FirstOrDefault(x => x.TradeNo == c.Str("tradeNo")) ?? throw new Err(404, "订单不存在")).Paid = true;
    return null;
}, auth: false);
Route("GET", "/api/wallet/usdt/address", c => new { address = c.Me.UsdtAddress });
Route("POST", "/api/wallet/usdt/address", c =>
{
    var a = c.Str("address").Trim();
    if (!tronAddress.IsMatch(a)) throw new Err(400, "提现地址格式不正确");
    c.Me.UsdtAddress = a;
    return null;
});
Route("POST", "/api/wallet/withdraw", c =>
{
    long amount = c.Long("amountAtoms");
    if (amount <= 0 || amount > c.Me.Balance) throw new Err(400, "提现金额无效或余额不足");
    if (!tronAddress.IsMatch(c.Str("address"))) throw new Err(400, "提现地址格式不正确");
    c.Me.Balance -= amount;
    c.St.Withdrawals.Add(new Withdrawal { Id = store.NextId(), UserId = c.Me.Id, AmountAtoms = amount, Address = c.Str("address"), CreatedAt = Store.Now });
    return null;
});
Route("POST", "/api/wallet/transfer", c =>
{
    long to = c.Long("toUserId"), amount = c.Long("amountAtoms");
    if (!store.IsFriend(c.Me.Id, to)) throw new Err(400, "只能向好友转账");
    if (amount <= 0 || amount > c.Me.Balance) throw new Err(400, "转账金额无效或余额不足");
    c.Me.Balance -= amount;
    var t = new Transfer { Id = store.NextId(), FromId = c.Me.Id, ToId = to, AmountAtoms = amount, Note = c.Str("note"), CreatedAt = Store.Now };
    c.St.Transfers.Add(t);
    var text = "转账 " + (amount / 1_000_000m).ToString("0.######") + " USDT";
    store.Post(store.Direct(c.Me.Id, to), c.Me, "transfer", text, JsonSerializer.Serialize(new { transferId = t.Id, amountAtoms = amount, note = t.Note }), c.Session.Id, c.Base);
    store.Notify(to, c.Me.Id, "向你" + text);
    return new { id = t.Id };
});
Route("GET", "/api/transfers", c => new
{
    transfers = c.St.Transfers.Where(t => t.FromId == c.Me.Id || t.ToId == c.Me.Id).OrderByDescending(t => t.Id).Select(t => new
    {
        id = t.Id, from = store.Brief(t.FromId), to = store.Brief(t.ToId), amountAtoms = t.AmountAtoms, note = t.Note,
        status = t.Status, incoming = t.ToId == c.Me.Id, createdAt = t.CreatedAt,
    }),
});
foreach (var accept in new[] { true, false })
    Route("POST", "/api/transfers/{id:long}/" + (accept ? "accept" : "return"), c =>
    {
        var t = c.St.Transfers.FirstOrDefault(x => x.Id == c.Id && x.ToId == c.Me.Id) ?? throw new Err(404, "转账不存在");
        if (t.Status != "pending") throw new Err(400, "该转账已处理");
        t.Status = accept ? "accepted" : "returned";
        store.User(accept ? t.ToId : t.FromId).Balance += t.AmountAtoms;
        return null;
    });

// ---- 通话邀请（另一端客户端发起通话） ----
Route("POST", "/api/calls/invite", c =>
{
    var v = c.St.Convs.FirstOrDefault(x => x.Id == c.Long("convId") && x.Has(c.Me.Id)) ?? throw new Err(403, "你不在该会话中");
    store.Push(v.Members.Select(m => m.UserId).Where(u => u != c.Me.Id), new { op = "call:invite", convId = v.Id, kind = c.Str("kind"), from = store.Brief(c.Me.Id) }, 0);
    return null;
});

app.Run();

sealed class Err(int status, string message) : Exception(message) { public int Status { get; } = status; }

sealed record Peer(WebSocket Ws, long SessionId, long UserId) { public SemaphoreSlim Lock { get; } = new(1, 1); }

sealed class Ctx(Store store, HttpContext http, Sess? session, JsonElement body)
{
    public State St => store.S;
    public HttpContext Http => http;
    public JsonElement Body => body;
    public Sess Session => session!;
    public User Me => store.User(session!.UserId);
    public string Base => http.Request.Scheme + "://" + http.Request.Host;
    public long Id => long.Parse((string)http.Request.RouteValues["id"]!);
    public string Str(string name) => body.Str(name);
    public long Long(string name) => body.Long(name);
    public IEnumerable<long> Ids(string name) => body.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().Select(e => e.GetInt64()).ToList() : new List<long>();
    public Conv Conv() => St.Convs.FirstOrDefault(v => v.Id == Id && v.Has(Me.Id)) ?? throw new Err(403, "你不在该会话中");
    public Conv Manage()
    {
        var v = Conv();
        if (v.Members.First(m => m.UserId == Me.Id).Role is not ("owner" or "admin")) throw new Err(403, "仅群主或管理员可操作");
        return v;
    }
    public Msg OwnMsg()
    {
        var m = store.CanSee(Id, Me.Id) ?? throw new Err(404, "消息不存在");
        return m.FromId == Me.Id ? m : throw new Err(403, "只能操作自己的消息");
    }
    public Moment Moment() => St.Moments.FirstOrDefault(m => m.Id == Id && store.SeesMoments(Me.Id, m.UserId)) ?? throw new Err(404, "动态不存在");
}

static class JsonExt
{
    public static string Str(this JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    public static long Long(this JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.TryGetInt64(out var x) ? x : 0;
    public static bool Bool(this JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
}

sealed class Store
{
    static readonly JsonSerializerOptions FileJson = new(JsonSerializerDefaults.Web) { IncludeFields = true, WriteIndented = true };
    readonly string _path;
    public State S;
    public readonly List<Peer> Peers = new();

    public Store(string path)
    {
        _path = Path.GetFullPath(path);
        S = JsonSerializer.Deserialize<State>(File.ReadAllText(File.Exists(_path) ? _path : Path.Combine(AppContext.BaseDirectory, "seed.json")), FileJson)!;
        Save();
    }

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public long NextId() => ++S.NextId;
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(S, FileJson));
        File.Move(_path + ".tmp", _path, true);
    }
    public string FilePath(string id) => Path.Combine(_path + ".files", id);

    public User User(long id) => S.Users.First(u => u.Id == id);
    public object UserJson(User u) => new { id = u.Id, nickname = u.Nickname, phone = u.Phone, signature = u.Signature };
    public object Brief(long id) => new { id, nickname = S.Users.FirstOrDefault(u => u.Id == id)?.Nickname ?? "" };
    public bool IsFriend(long a, long b) => S.Friends.Any(f => f.Owner == a && f.UserId == b);
    public bool Blocked(long a, long b) => S.Blocks.Any(x => (x.Owner == a && x.UserId == b) || (x.Owner == b && x.UserId == a));
    public bool SeesMoments(long me, long author) => author == me || IsFriend(me, author);
    public void Unfriend(long a, long b) => S.Friends.RemoveAll(f => (f.Owner == a && f.UserId == b) || (f.Owner == b && f.UserId == a));
    public void Notify(long to, long from, string text)
    {
        if (to != from) S.Notifications.Add(new Notice { Id = NextId(), UserId = to, FromId = from, Text = text, CreatedAt = Now });
    }

    public IEnumerable<Msg> Visible(Conv v, long me) => S.Msgs.Where(m => m.ConvId == v.Id && !m.HiddenFor.Contains(me)).OrderBy(m => m.Seq);
    public Msg? CanSee(long id, long me) => S.Msgs.FirstOrDefault(m => m.Id == id && !m.HiddenFor.Contains(me) && S.Convs.Any(v => v.Id == m.ConvId && v.Has(me)));

    public Conv Direct(long a, long b)
    {
        var v = S.Convs.FirstOrDefault(x => x.Type == "direct" && x.Has(a) && x.Has(b));
        if (v != null) return v;
        v = new Conv { Id = NextId(), Type = "direct", UpdatedAt = Now, Members = { new Member { UserId = a }, new Member { UserId = b } } };
        S.Convs.Add(v);
        return v;
    }

    public object ConvJson(Conv v, User me, string root)
    {
        var visible = Visible(v, me.Id).ToList();
        var last = visible.LastOrDefault();
        long read = v.Members.First(m => m.UserId == me.Id).LastReadSeq;
        var peer = v.Type == "direct" ? v.Members.Select(m => m.UserId).FirstOrDefault(u => u != me.Id) : 0;
        return new
        {
            id = v.Id, type = v.Type, name = v.Name, avatarUrl = "", updatedAt = v.UpdatedAt,
            unread = visible.Count(m => m.Seq > read && m.FromId != me.Id),
            peer = peer == 0 ? null : new { id = peer, nickname = User(peer).Nickname, online = Peers.Any(p => p.UserId == peer) },
            lastMsg = last == null ? null : new { type = last.Type, body = last.Body, createdAt = last.CreatedAt },
        };
    }

    public object MsgJson(Msg m, string root)
    {
        string fileId = "";
        try { using var d = JsonDocument.Parse(m.Extra); fileId = d.RootElement.Str("fileId"); } catch { }
        return new
        {
            id = m.Id, convId = m.ConvId, fromId = m.FromId, from = Brief(m.FromId), type = m.Type, body = m.Body, extra = m.Extra,
            fileUrl = fileId.Length > 0 && S.Files.Any(f => f.Id == fileId) ? root + "/files/" + fileId : "", seq = m.Seq, createdAt = m.CreatedAt,
        };
    }

    /// <summary>存入消息并推送给各成员的所有连接（发送方自己的这个会话除外）。</summary>
    public Msg Post(Conv v, User from, string type, string body, string extra, long exceptSession, string root)
    {
        var m = new Msg { Id = NextId(), ConvId = v.Id, FromId = from.Id, Seq = ++v.LastSeq, Type = type, Body = body, Extra = extra, CreatedAt = Now };
        S.Msgs.Add(m);
        v.UpdatedAt = m.CreatedAt;
        Push(v.Members.Select(x => x.UserId), new { op = "msg", msg = MsgJson(m, root) }, exceptSession);
        return m;
    }

    public void Push(IEnumerable<long> users, object payload, long exceptSession)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
        var ids = users.ToHashSet();
        foreach (var p in Peers.Where(p => ids.Contains(p.UserId) && p.SessionId != exceptSession).ToList())
            _ = Task.Run(async () =>
            {
                await p.Lock.WaitAsync();
                try { await p.Ws.SendAsync(bytes, WebSocketMessageType.Text, true, default); } catch { }
                finally { p.Lock.Release(); }
            });
    }

    /// <summary>结束会话：令牌失效，连接关闭。</summary>
    public void EndSessions(Func<Sess, bool> which)
    {
        var ended = S.Sessions.Where(which).Select(s => s.Id).ToHashSet();
        S.Sessions.RemoveAll(s => ended.Contains(s.Id));
        foreach (var p in Peers.Where(p => ended.Contains(p.SessionId)).ToList()) { Peers.Remove(p); p.Ws.Abort(); }
    }
}

sealed class State
{
    public long NextId = 1000;
    public List<User> Users = new();
    public List<Sess> Sessions = new();
    public List<Friend> Friends = new();
    public List<FriendReq> Requests = new();
    public List<Block> Blocks = new();
    public List<Conv> Convs = new();
    public List<Msg> Msgs = new();
    public List<Fav> Favorites = new();
    public List<FileRec> Files = new();
    public List<Moment> Moments = new();
    public List<Notice> Notifications = new();
    public List<Announcement> Announcements = new();
    public List<Order> Orders = new();
    public List<Withdrawal> Withdrawals = new();
    public List<Transfer> Transfers = new();
}

sealed class User { public long Id, Balance; public string Phone = "", Password = "", Nickname = "", Signature = "", UsdtAddress = ""; }
sealed class Sess { public long Id, UserId, CreatedAt; public string Token = "", Ua = "", Ip = ""; }
sealed class Friend { public long Owner, UserId; public string Remark = ""; }
sealed class FriendReq { public long Id, FromId, ToId, CreatedAt; public string Message = "", Status = "pending"; }
sealed class Block { public long Owner, UserId; }
sealed class Member { public long UserId, LastReadSeq, MutedUntil; public string Role = "member"; }
sealed class Conv
{
    public long Id, UpdatedAt, LastSeq;
    public string Type = "direct", Name = "", Notice = "";
    public List<Member> Members = new();
    public bool Has(long user) => Members.Any(m => m.UserId == user);
}
sealed class Msg { public long Id, ConvId, FromId, Seq, CreatedAt; public string Type = "text", Body = "", Extra = ""; public List<long> HiddenFor = new(); }
sealed class Fav { public long UserId, MessageId, CreatedAt; }
sealed class FileRec { public string Id = "", Name = "", Mime = ""; public long Size, Owner; }
sealed class Comment { public long UserId, CreatedAt; public string Text = ""; }
sealed class Moment { public long Id, UserId, CreatedAt; public string Text = "", VideoFileId = ""; public List<string> FileIds = new(); public List<long> Likes = new(); public List<Comment> Comments = new(); }
sealed class Notice { public long Id, UserId, FromId, CreatedAt; public string Text = ""; public bool Read; }
sealed class Announcement { public long Id, CreatedAt; public string Title = "", Body = ""; }
/// <summary>替身：USDT 网络无法获得，订单一直是 pending，只有测试自己的 /test/usdt/paid 能标记已付；提现一直是 pending。</summary>
sealed class Order { public string TradeNo = "", AmountUsdt = "", Address = "", Status = "pending"; public long UserId; public bool Paid; }
sealed class Withdrawal { public long Id, UserId, AmountAtoms, CreatedAt; public string Address = "", Status = "pending"; }
sealed class Transfer { public long Id, FromId, ToId, AmountAtoms, CreatedAt; public string Note = "", Status = "pending"; }
