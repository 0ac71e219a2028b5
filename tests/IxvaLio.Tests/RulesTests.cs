/*
 * Unit checks that need no window: ApiException texts, Message.From and Conv.From on hand-written
 * JSON, Session save and load, and the dark-mode setting. Json parses a literal and returns its
 * root element for the parsers under test.
 */
using System.Text.Json;
using IxvaLio.UI;

namespace IxvaLio.Tests;

public class RulesTests
{
    static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;

    [Fact]
    public void Api_error_text_comes_from_the_server_else_the_status()
    {
        // A wrong password yields the server's error text; an Api without a token yields the
        // not-logged-in text.
        var wrong = Assert.Throws<ApiException>(() => new Api().LoginAsync(Ui.Me, "wrong-pass1").GetAwaiter().GetResult());
        Assert.Equal("手机号或密码错误", wrong.Message);
        var notJson = Assert.Throws<ApiException>(() => new Api().ConvsAsync().GetAwaiter().GetResult());
        Assert.Equal("未登录或登录已过期", notJson.Message);
    }

    [Fact]
    public void Message_From_reads_fileId_from_extra_and_defaults_type()
    {
        // extra is a JSON string holding JSON: fileId is read from inside it, type falls back to
        // text and FromName comes from from.nickname.
        var m = Message.From(Json("{\"id\":5,\"extra\":\"{\\\"fileId\\\":\\\"f9\\\"}\",\"from\":{\"nickname\":\"李四\"}}"));
        Assert.Equal(("text", "f9", "李四"), (m.Type, m.FileId, m.FromName));
        // Unparsable extra gives an empty FileId instead of an exception.
        Assert.Equal("", Message.From(Json("{\"extra\":\"not json\"}")).FileId);
        Assert.Equal("[转账]", Message.From(Json("{\"type\":\"transfer\",\"body\":\"x\"}")).Display);
    }

    [Fact]
    public void Conv_From_names_direct_chats_after_the_peer_and_previews_the_last_message()
    {
        var c = Conv.From(Json("{\"id\":1,\"type\":\"direct\",\"peer\":{\"id\":2,\"nickname\":\"李四\",\"online\":true},\"lastMsg\":{\"type\":\"image\",\"createdAt\":7}}"));
        Assert.Equal(("李四", "[图片]", 7L, true), (c.Name, c.LastText, c.LastAt, c.PeerOnline));
        // When updatedAt is present, LastAt takes it (9) over lastMsg.createdAt (7).
        Assert.Equal(9L, Conv.From(Json("{\"updatedAt\":9,\"lastMsg\":{\"createdAt\":7}}")).LastAt);
    }

    [Fact]
    public void Session_is_saved_and_loaded_and_a_broken_file_reads_as_logged_out()
    {
        var s = new Session();
        s.Save("tok", Json("{\"id\":3,\"nickname\":\"王五\"}"));
        var back = Session.Load();
        Assert.Equal(("tok", 3L, "王五", true), (back.Token, back.Uid, back.Nickname, back.IsLoggedIn));
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxvaLio", "session.json");
        // A corrupt session file reads as logged out; it is deleted afterwards so other tests
        // start without a session.
        File.WriteAllText(path, "{broken");
        Assert.False(Session.Load().IsLoggedIn);
        File.Delete(path);
    }

    [Fact]
    public void J25_dark_mode_is_read_back_at_the_next_start()
    {
        Theme.SetDark(true);
        Theme.Load();
        Assert.True(Theme.Dark);
        Theme.SetDark(false);
        Theme.Load();
        Assert.False(Theme.Dark);
    }
}
