/*
 * Keeps the login token and the current user's JSON in memory and in a JSON file under the user's
 * application-data folder. Load restores them at startup, Save replaces both and rewrites the
 * file, and Clear empties them and deletes the file. File errors are swallowed, so the in-memory
 * state changes even when the disk write or delete fails.
 */
using System;
using System.IO;
using System.Text.Json;

namespace IxvaLio;

/// 会话持久化：token + 当前用户，保存到 %AppData%\IxvaLio\session.json
internal sealed class Session
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxvaLio");
    private static readonly string FilePath = Path.Combine(Dir, "session.json");

    public string? Token { get; private set; }
    public JsonElement User { get; private set; } // 当前用户 JSON（可能为 undefined）
    public long Uid { get; private set; }
    /// <summary>
    /// Needs both a non-empty token and a positive numeric user id, so a user whose id was stored
    /// as the string "42" gets Uid 0 and counts as logged out.
    /// </summary>
    public bool IsLoggedIn => !string.IsNullOrEmpty(Token) && Uid > 0;

    public static Session Load()
    {
        var s = new Session();
        try
        {
            if (!File.Exists(FilePath)) return s;
            using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
            var root = doc.RootElement;
            s.Token = root.TryGetProperty("token", out var t) ? t.GetString() : null;
            if (root.TryGetProperty("user", out var u))
            {
                // Clone copies the element out of the document, which is disposed when Load
                // returns.
                s.User = u.Clone();
                s.Uid = u.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt64() : 0;
            }
        }
        catch { }
        // Any read or parse error returns the partly filled session, so a malformed file yields a
        // logged-out session instead of an exception.
        return s;
    }

    public void Save(string token, JsonElement user)
    {
        Token = token;
        User = user.Clone();
        Uid = user.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt64() : 0;
        try
        {
            Directory.CreateDirectory(Dir);
            // File.Create truncates an existing file, so each save fully replaces the old
            // contents.
            using var fs = File.Create(FilePath);
            using var w = new Utf8JsonWriter(fs);
            w.WriteStartObject();
            w.WriteString("token", token);
            w.WritePropertyName("user"); user.WriteTo(w);
            w.WriteEndObject();
        }
        catch { }
    }

    public void Clear()
    {
        // A default JsonElement has ValueKind Undefined, which Nickname and Phone treat as no
        // user.
        Token = null; User = default; Uid = 0;
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }

    /// <summary>
    /// Gives "" when there is no user object or no key. GetString returns null for a JSON null and
    /// throws for a non-string value.
    /// </summary>
    public string? Nickname => User.ValueKind == JsonValueKind.Object && User.TryGetProperty("nickname", out var n) ? n.GetString() : "";
    public string? Phone => User.ValueKind == JsonValueKind.Object && User.TryGetProperty("phone", out var p) ? p.GetString() : "";
}
