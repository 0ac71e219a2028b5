/*
 * Wraps the chat server's HTTP API as one method per server call, nearly all of them going through
 * the private Req helper. Req joins BaseUrl with a path, adds a Bearer header from Token when it
 * is set, sends an optional JSON body, and returns the parsed root element. On a non-success
 * status it throws ApiException with the server's "error" text. A few methods map results into
 * Conv, Message or Contact lists, while most hand back the raw JsonElement. Token is shared state
 * that callers set after LoginAsync. UploadAsync and FetchVersionAsync build their own requests.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace IxvaLio;

/// <summary>HTTP API 客户端。</summary>
sealed class Api
{
    /// <summary>API 与 WebSocket 的根地址：设置了环境变量 IXVALIO_SERVER 时用它。</summary>
    internal static readonly string BaseUrl = Environment.GetEnvironmentVariable("IXVALIO_SERVER") is { Length: > 0 } server ? server.TrimEnd('/') : "https://im.chat-service.example";
    /// <summary>
    /// Read on every request; null or empty means requests go out with no Authorization header at
    /// all.
    /// </summary>
    public string? Token { get; set; }
    /// <summary>
    /// One HttpClient is reused for every call on this instance, uploads included; only
    /// FetchVersionAsync uses a separate client.
    /// </summary>
    readonly HttpClient http = new();

    /// <summary>
    /// A null naming policy keeps property names exactly as declared, so new { amountUsdt } is sent
    /// as {"amountUsdt":...}; the lowercase anonymous-type names are what the server receives.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };

    /// <summary>
    /// Checks the status before parsing, so an error body is only searched for its message. On
    /// success, an empty body yields default(JsonElement), whose ValueKind is Undefined, and the J
    /// helpers read that as empty values.
    /// </summary>
    async Task<JsonElement> Req(string method, string path, object? body = null)
    {
        // BaseUrl has any trailing slash trimmed and every path starts with '/', so the join
        // always yields exactly one slash, e.g. root + "/api/convs".
        using var req = new HttpRequestMessage(new HttpMethod(method), BaseUrl + path);
        if (!string.IsNullOrEmpty(Token)) req.Headers.Authorization = new("Bearer", Token);
        // A null body means no content at all (GET, DELETE); callers passing new() send a plain
        // object, which serializes to {}.
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        using var resp = await http.SendAsync(req).ConfigureAwait(false);
        var txt = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var msg = $"请求失败({(int)resp.StatusCode})";
            // Keeps the status text, e.g. "请求失败(401)", when the body is not JSON, is not an
            // object, or has a non-string "error"; each of those throws inside the try and is
            // swallowed.
            try { using var d = JsonDocument.Parse(txt); if (d.RootElement.TryGetProperty("error", out var e)) msg = e.GetString()!; } catch { }
            throw new ApiException(msg);
        }
        if (string.IsNullOrWhiteSpace(txt)) return default;
        using var doc = JsonDocument.Parse(txt);
        // Clone copies the root out of the document, which is disposed when the method returns;
        // the copy stays usable afterwards.
        return doc.RootElement.Clone();
    }

    public async Task<(string token, JsonElement user)> LoginAsync(string phone, string password)
    {
        var r = await Req("POST", "/api/auth/login", new { phone, password }).ConfigureAwait(false);
        var token = r.Str("token"); var user = r.Obj("user");
        // An empty 2xx body comes back Undefined, so both checks fail and this throws rather than
        // returning a blank session.
        if (string.IsNullOrEmpty(token) || user.ValueKind != JsonValueKind.Object) throw new ApiException("登录响应异常");
        return (token, user);
    }

    public Task LogoutAsync() => Req("POST", "/api/auth/logout", new());

    public async Task<List<Conv>> ConvsAsync()
    {
        var r = await Req("GET", "/api/convs").ConfigureAwait(false);
        var list = new List<Conv>();
        // A missing "convs" key or a non-array value gives an empty list rather than an error;
        // Conv.From maps each entry leniently.
        if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("convs", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var it in arr.EnumerateArray()) list.Add(Conv.From(it));
        return list;
    }

    public async Task<List<Message>> MessagesAsync(long convId, int limit = 50)
    {
        // limit goes straight into the query string; the default asks for 50 messages.
        var r = await Req("GET", $"/api/convs/{convId}/messages?limit={limit}").ConfigureAwait(false);
        var list = new List<Message>();
        if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("messages", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var it in arr.EnumerateArray()) list.Add(Message.From(it));
        return list;
    }

    public async Task<Message> SendTextAsync(long convId, string body)
    {
        var r = await Req("POST", $"/api/convs/{convId}/messages", new { type = "text", body }).ConfigureAwait(false);
        // If the reply lacks a "msg" object, Obj returns default and Message.From yields a message
        // with zero ids and Type "text".
        return Message.From(r.Obj("msg"));
    }

    public Task MarkReadAsync(long convId) => Req("POST", $"/api/convs/{convId}/read", new());

    public Task<JsonElement> BackupExportAsync() => Req("GET", "/api/backup/export");
    public Task<JsonElement> BackupImportAsync(JsonElement backup) => Req("POST", "/api/backup/import", new { backup });
    public Task<JsonElement> ConvReadsAsync(long convId) => Req("GET", $"/api/convs/{convId}/reads");
    public Task<JsonElement> AsrAsync(string fileId) => Req("POST", "/api/asr", new { fileId });

    public async Task<List<Contact>> ContactsAsync()
    {
        var r = await Req("GET", "/api/contacts").ConfigureAwait(false);
        var list = new List<Contact>();
        if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("contacts", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var it in arr.EnumerateArray()) list.Add(Contact.From(it));
        return list;
    }

    public async Task<Conv> DirectConvAsync(long userId)
    {
        var r = await Req("POST", "/api/convs/direct", new { userId }).ConfigureAwait(false);
        return Conv.From(r.Obj("conv"));
    }

    public Task<JsonElement> WalletAsync() => Req("GET", "/api/wallet");

    public Task<JsonElement> UsdtCreateAsync(string amountUsdt) => Req("POST", "/api/wallet/usdt/create", new { amountUsdt });
    public Task<JsonElement> UsdtAddressAsync() => Req("GET", "/api/wallet/usdt/address");
    public Task<JsonElement> UsdtAddressSetAsync(string address) => Req("POST", "/api/wallet/usdt/address", new { address });
    public Task<JsonElement> UsdtSyncAsync(string tradeNo) => Req("POST", "/api/wallet/usdt/sync", new { tradeNo });

    public Task<JsonElement> TransfersAsync() => Req("GET", "/api/transfers");
    public Task<JsonElement> TransferAcceptAsync(long id) => Req("POST", $"/api/transfers/{id}/accept", new());
    public Task<JsonElement> TransferReturnAsync(long id) => Req("POST", $"/api/transfers/{id}/return", new());
    /// <summary>
    /// amountAtoms is a whole number sent unchanged, whereas UsdtCreateAsync takes its amount as a
    /// string.
    /// </summary>
    public Task<JsonElement> TransferMoneyAsync(long toUserId, long amountAtoms, string note) => Req("POST", "/api/wallet/transfer", new { toUserId, amountAtoms, note });
    public Task<JsonElement> WithdrawAsync(long amountAtoms, string address) => Req("POST", "/api/wallet/withdraw", new { amountAtoms, address });

    /// <summary>上传用的媒体类型，按扩展名给出；不认识的扩展名用 fallback。</summary>
    public static string MimeOf(string path, string fallback) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp",
        ".mov" => "video/quicktime", ".m4v" => "video/x-m4v", ".webm" => "video/webm", ".mkv" => "video/x-matroska",
        _ => fallback
    };

    /// <summary>
    /// Sends multipart/form-data instead of JSON, so it cannot go through Req; it repeats Req's
    /// Bearer header and error-message handling. The whole file is read into memory first, and the
    /// parsed reply is what SendMediaAsync takes as its file argument.
    /// </summary>
    public async Task<JsonElement> UploadAsync(string path, string mime)
    {
        var bytes = File.ReadAllBytes(path);
        using var form = new MultipartFormDataContent();
        var fc = new ByteArrayContent(bytes); fc.Headers.ContentType = new(mime);
        // The part is named "file" and carries only the file name, without the local directory.
        form.Add(fc, "file", Path.GetFileName(path));
        using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/upload") { Content = form };
        if (!string.IsNullOrEmpty(Token)) req.Headers.Authorization = new("Bearer", Token);
        using var resp = await http.SendAsync(req).ConfigureAwait(false);
        var txt = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var msg = $"上传失败({(int)resp.StatusCode})";
            try { using var d = JsonDocument.Parse(txt); if (d.RootElement.TryGetProperty("error", out var e)) msg = e.GetString()!; } catch { }
            throw new ApiException(msg);
        }
        using var doc = JsonDocument.Parse(txt);
        return doc.RootElement.Clone();
    }

    public Task<JsonElement> SendMediaAsync(long convId, string type, string body, JsonElement file)
    {
        // Expects UploadAsync's reply with a "file" object; any missing field becomes "" or 0
        // through the J helpers.
        var f = file.Obj("file");
        // extra is serialized to a string first, so the request carries JSON text inside JSON,
        // e.g. "extra":"{\"fileId\":\"…\"}"; Message.From later parses that string to fill FileId.
        var extra = JsonSerializer.Serialize(new { fileId = f.Str("id"), name = f.Str("name"), size = f.Long("size"), mime = f.Str("mime") }, Json);
        return Req("POST", $"/api/convs/{convId}/messages", new { type, body, extra });
    }
    public Task<JsonElement> GroupDetailAsync(long convId) => Req("GET", $"/api/convs/{convId}");
    /// <summary>
    /// fields can be any object; its properties are serialized as given into the PATCH body, so
    /// only the keys supplied are sent.
    /// </summary>
    public Task<JsonElement> UpdateGroupAsync(long convId, object fields) => Req("PATCH", $"/api/groups/{convId}", fields);
    public Task<JsonElement> LeaveGroupAsync(long convId) => Req("POST", $"/api/groups/{convId}/leave", new());
    public Task<JsonElement> MuteMemberAsync(long convId, long userId, bool muted, int minutes) => Req("POST", $"/api/groups/{convId}/members/{userId}/mute", new { muted, minutes });

    public Task<JsonElement> ChangePasswordAsync(string oldPassword, string newPassword) => Req("POST", "/api/me/password", new { oldPassword, newPassword });
    public Task<JsonElement> SessionsAsync() => Req("GET", "/api/account/sessions");
    public Task<JsonElement> RevokeOtherSessionsAsync() => Req("POST", "/api/account/sessions/revoke-others", new());
    public Task<JsonElement> UpdateMeAsync(object fields) => Req("PATCH", "/api/me", fields);

    /// <summary>
    /// A positive userId narrows the feed to that user, while 0 or a negative value requests the
    /// unfiltered feed; the page size is fixed at 30.
    /// </summary>
    public Task<JsonElement> MomentsAsync(long userId = 0) => Req("GET", userId > 0 ? "/api/moments?limit=30&userId=" + userId : "/api/moments?limit=30");
    public async Task<JsonElement> CreateMomentAsync(string text, List<string> fileIds, string videoFileId = "")
    {
        // A dictionary instead of an anonymous type lets videoFileId be left out entirely when
        // empty rather than sent as ""; a null text is sent as "".
        var body = new Dictionary<string, object?> { ["text"] = text ?? "", ["fileIds"] = fileIds };
        if (!string.IsNullOrEmpty(videoFileId)) body["videoFileId"] = videoFileId;
        return await Req("POST", "/api/moments", body);
    }
    public Task<JsonElement> LikeMomentAsync(long id) => Req("POST", $"/api/moments/{id}/like", new());
    public Task<JsonElement> CommentMomentAsync(long id, string text) => Req("POST", $"/api/moments/{id}/comments", new { text });
    /// <summary>
    /// DELETE passes a null body, so the request has no content.
    /// </summary>
    public Task<JsonElement> DeleteMomentAsync(long id) => Req("DELETE", $"/api/moments/{id}", null);

    /// <summary>
    /// EscapeDataString keeps reserved characters from breaking the query, e.g. "a&amp;b" becomes
    /// "a%26b".
    /// </summary>
    public Task<JsonElement> SearchUsersAsync(string q) => Req("GET", "/api/users/search?q=" + Uri.EscapeDataString(q));
    public Task<JsonElement> AddFriendRequestAsync(long userId, string message) => Req("POST", "/api/contacts/requests", new { userId, message });
    public Task<JsonElement> FriendRequestsAsync() => Req("GET", "/api/contacts/requests");
    public Task<JsonElement> AcceptFriendRequestAsync(long id) => Req("POST", $"/api/contacts/requests/{id}/accept", new());
    public Task<JsonElement> UpdateContactRemarkAsync(long userId, string remark) => Req("PATCH", $"/api/contacts/{userId}", new { remark });
    public Task<JsonElement> DeleteContactAsync(long userId) => Req("DELETE", "/api/contacts/" + userId, null);
    public Task<JsonElement> BlocksAsync() => Req("GET", "/api/blocks");
    public Task<JsonElement> BlockUserAsync(long userId) => Req("POST", "/api/blocks", new { userId });
    public Task<JsonElement> UnblockAsync(long userId) => Req("DELETE", "/api/blocks/" + userId, null);
    public Task<JsonElement> QrUserAsync() => Req("GET", "/api/qr/user");
    public Task<JsonElement> QrGroupAsync(long convId) => Req("GET", $"/api/qr/group/{convId}");

    /// <summary>拉取版本信息 /pc-version.json（PC 站是静态文件，无 /api 前缀）。</summary>
    public async Task<JsonElement> FetchVersionAsync()
    {
        // Uses a separate short-lived client with a 10-second timeout and no Authorization header.
        // The version file lives under the site root from IXVALIO_SITE when that is set.
        // GetStringAsync throws HttpRequestException on a non-success status, not ApiException.
        using var c = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var s = await c.GetStringAsync((Environment.GetEnvironmentVariable("IXVALIO_SITE") is { Length: > 0 } site ? site.TrimEnd('/') : "https://www.chat-service.example") + "/pc-version.json").ConfigureAwait(false);
        using var d = JsonDocument.Parse(s);
        return d.RootElement.Clone();
    }

    public Task<JsonElement> EditMessageAsync(long messageId, string body) => Req("PATCH", "/api/messages/" + messageId, new { body });
    public Task<JsonElement> RecallMessageAsync(long messageId) => Req("POST", $"/api/messages/{messageId}/recall", new());
    /// <summary>
    /// ids is serialized as a JSON array, e.g. {"ids":[1,2]}.
    /// </summary>
    public Task<JsonElement> DeleteMessagesAsync(long[] ids) => Req("POST", "/api/messages/delete", new { ids });
    public Task<JsonElement> AddFavoriteAsync(long messageId) => Req("POST", "/api/favorites", new { messageId });
    public Task<JsonElement> FavoritesAsync() => Req("GET", "/api/favorites");
    public Task<JsonElement> SearchMessagesAsync(long convId, string q) => Req("GET", $"/api/convs/{convId}/messages/search?q={Uri.EscapeDataString(q)}");
    public Task<JsonElement> ForwardMessagesAsync(long[] ids, long[] convIds) => Req("POST", "/api/messages/forward", new { ids, convIds });
    public Task<JsonElement> NotificationsAsync() => Req("GET", "/api/notifications");
    public Task<JsonElement> AnnouncementsAsync() => Req("GET", "/api/announcements");
    /// <summary>
    /// Marks everything read through a fixed {"all":true} body instead of a list of ids.
    /// </summary>
    public Task<JsonElement> MarkNotificationsReadAsync() => Req("POST", "/api/notifications/read", new { all = true });
}

/// <summary>
/// Carries either the server's "error" text or a fallback status message; it is raised by Req,
/// UploadAsync and LoginAsync.
/// </summary>
sealed class ApiException : Exception
{
    public ApiException(string message) : base(message) { }
}
