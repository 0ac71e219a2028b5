/*
 * Maps server JSON into three plain client models, reading every field through the J helpers so
 * that absent or mistyped fields fall back to empty values instead of throwing. Conv fills gaps
 * from nested objects, taking its name from the peer and its time and preview text from the last
 * message via Message.Preview. Message recovers its file id from the JSON text held in Extra.
 * Contact prefers a remark over the nickname.
 */
using System.Text.Json;

namespace IxvaLio;

/// <summary>会话模型。</summary>
sealed class Conv
{
    public long Id;
    public string Type = "direct";
    public string Name = "";
    public string AvatarUrl = "";
    public long PeerId;
    public string PeerName = "";
    public bool PeerOnline;
    public string LastText = "";
    public long LastAt;
    public int Unread;

    public static Conv From(JsonElement e)
    {
        var c = new Conv
        {
            Id = e.Long("id"),
            Type = e.Str("type"),
            Name = e.Str("name"),
            AvatarUrl = e.Str("avatarUrl"),
            LastAt = e.Long("updatedAt"),
            Unread = e.Int("unread"),
        };
        var peer = e.Obj("peer");
        if (peer.ValueKind == JsonValueKind.Object)
        {
            c.PeerId = peer.Long("id");
            c.PeerName = peer.Str("nickname");
            c.PeerOnline = peer.Bool("online");
        }
        // An empty "name" is replaced by the peer's nickname; with no peer object it stays empty.
        if (string.IsNullOrEmpty(c.Name)) c.Name = c.PeerName;
        var lastMsg = e.Obj("lastMsg");
        if (lastMsg.ValueKind == JsonValueKind.Object)
        {
            c.LastText = Message.Preview(lastMsg.Str("type"), lastMsg.Str("body"));
            // updatedAt takes priority; the last message's createdAt is used only when updatedAt
            // is absent or not positive.
            if (c.LastAt <= 0) c.LastAt = lastMsg.Long("createdAt");
        }
        return c;
    }
}

/// <summary>消息模型。</summary>
sealed class Message
{
    public long Id;
    public long ConvId;
    public long FromId;
    public string FromName = "";
    public string Type = "text";
    public string Body = "";
    public string FileUrl = "";
    public string FileId = "";
    public string Extra = "";
    public long CreatedAt;
    public long Seq;
    public bool Mine;

    public static Message From(JsonElement e)
    {
        var m = new Message
        {
            Id = e.Long("id"),
            ConvId = e.Long("convId"),
            FromId = e.Long("fromId"),
            Type = e.Str("type"),
            Body = e.Str("body"),
            CreatedAt = e.Long("createdAt"),
            Seq = e.Long("seq"),
            FileUrl = e.Str("fileUrl"),
            Extra = e.Str("extra"),
        };
        // A missing or non-string type reads as "", which is normalised to "text" so Display and
        // Preview treat it as plain text.
        if (string.IsNullOrEmpty(m.Type)) m.Type = "text";
        var from = e.Obj("from");
        if (from.ValueKind == JsonValueKind.Object) m.FromName = from.Str("nickname");
        try
        {
            // Extra is itself JSON text. Any failure, whether invalid JSON, a non-object root or a
            // non-string fileId, is swallowed and leaves FileId as "".
            if (!string.IsNullOrEmpty(m.Extra))
            {
                using var d = JsonDocument.Parse(m.Extra);
                if (d.RootElement.TryGetProperty("fileId", out var f)) m.FileId = f.GetString() ?? "";
            }
        }
        catch { }
        return m;
    }

    /// <summary>用于会话预览的文本（非文本类型显示标签）。</summary>
    public string Display => Type switch
    {
        "text" or "system" => Body,
        _ => Preview(Type, Body),
    };

    /// <summary>
    /// Labels non-text kinds and returns the body unchanged for any other type, e.g. ("image",
    /// "x.png") gives "[图片]" while ("text", "hi") gives "hi".
    /// </summary>
    public static string Preview(string type, string body) => type switch
    {
        "image" => "[图片]",
        "voice" => "[语音]",
        "video" => "[视频]",
        "file" => "[文件]",
        "location" => "[位置]",
        "card" => "[名片]",
        "redpacket" => "[红包]",
        "transfer" => "[转账]",
        _ => body,
    };
}

/// <summary>好友模型。</summary>
sealed class Contact
{
    public long UserId;
    public string Name = "";      // remark 优先，否则昵称
    public string Sub = "";       // 手机号
    public long ConvId;           // 已有 direct 会话（0 则需创建）

    public static Contact From(JsonElement e)
    {
        var c = new Contact();
        var u = e.Obj("user");
        if (u.ValueKind == JsonValueKind.Object)
        {
            c.UserId = u.Long("id");
            c.Name = u.Str("nickname");
            c.Sub = u.Str("phone");
        }
        var r = e.Str("remark");
        // A non-empty remark overrides the nickname, while Sub keeps the phone either way.
        if (!string.IsNullOrEmpty(r)) c.Name = r;
        c.ConvId = e.Long("convId");
        return c;
    }
}
