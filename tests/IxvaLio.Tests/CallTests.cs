/*
 * Checks the call, background call and live windows through the WebView2 stub's list box, which
 * records, in order, each address navigated to and each script received. The call and live tests
 * also ask for camera permission for the window's page and for an outside origin, and compare the
 * answers.
 */
using IxvaLio.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using static IxvaLio.Tests.MainTests;

namespace IxvaLio.Tests;

/// <summary>WebView2 替身不运行网页：它依次记下收到的地址和脚本，测试读的就是这份记录。</summary>
public class CallTests
{
    /// <summary>
    /// The stub adds exactly one ListBox inside the WebView2, so Single finds its record of
    /// addresses and scripts.
    /// </summary>
    static ListBox Log(Form form) => Ui.All(Ui.Field<WebView2>(form, "_web")).OfType<ListBox>().Single();
    static List<string> Page(Form form) => Log(form).Items.Cast<string>().ToList();
    /// <summary>
    /// Calls the stub's permission request for the camera. The answer is whatever the window's
    /// PermissionRequested handler set, except that Default becomes Allow when the environment
    /// arguments carry the fake media flag.
    /// </summary>
    static CoreWebView2PermissionState Ask(Form form, string uri) => Ui.Field<WebView2>(form, "_web").CoreWebView2!.RequestPermission(uri, CoreWebView2PermissionKind.Camera);

    [Fact]
    public void J11_a_video_call_injects_the_token_reloads_then_starts_with_this_conversation() => Ui.Run(async () =>
    {
        using var main = await Main();
        var chat = await Open(main, 101);
        Ui.Call(chat, "OpenCall", "video");
        await Ui.Until(() => Application.OpenForms.OfType<CallForm>().Any(), "通话窗口");
        var call = Application.OpenForms.OfType<CallForm>().Single();
        await Ui.Until(() => Page(call).Count == 3, "IM.call.start");
        var page = Page(call);
        Assert.Equal("https://im.chat-service.example/", page[0]);
        Assert.Contains("localStorage.setItem('imchat_token','" + App.Current.Token + "');location.reload();", page[1]);
        Assert.Contains("IM.call.start({\"conv\":101,\"g\":\"direct\",\"peer\":{\"id\":2,\"name\":" + System.Text.Json.JsonSerializer.Serialize("李四") + "}},'video')", page[2]);
        // The call page's address gets Allow while the outside origin gets Default, so the handler
        // approves only that page and leaves others at Default. Because Default comes back
        // unchanged, the fake media flag must be absent.
        Assert.Equal((CoreWebView2PermissionState.Allow, CoreWebView2PermissionState.Default), (Ask(call, "https://im.chat-service.example/"), Ask(call, "https://ads.example/")));
        // The list box is taken before closing. The stub records a line only while the control is
        // not disposed, so a hangup entry proves the script reached it before disposal.
        var log = Log(call);
        call.Close();
        await Ui.Until(() => call.IsDisposed, "关闭通话窗口");
        Assert.Contains("IM.call.hangup()", log.Items.Cast<string>().Last());
    });

    [Fact]
    public void J12_the_background_call_window_installs_its_watcher_and_the_tray_shows_it() => Ui.Run(async () =>
    {
        using var main = await Main();
        await Ui.Until(() => Ui.Field<CallOnlineForm?>(main, "_callOnline") != null, "后台通话窗口");
        var online = Ui.Field<CallOnlineForm>(main, "_callOnline");
        await Ui.Until(() => Page(online).Any(s => s.Contains("window.__imCallWatch = true")), "来电监听");
        Assert.Contains("localStorage.setItem('imchat_token','" + App.Current.Token + "')", Page(online)[1]);
        Assert.False(online.Visible);
        var open = Ui.Field<NotifyIcon>(main, "_tray").ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == "打开通话窗口");
        open.PerformClick();
        await Ui.Until(() => online.Visible && online.ShowInTaskbar, "打开通话窗口");
        Ui.Click(online, "共享屏幕");
        await Ui.Until(() => Page(online).Last().Contains("IM.call.toggleScreenShare()"), "共享屏幕");
        online.Close();
        await Ui.Until(() => !online.Visible, "关闭即转入后台");
        Assert.False(online.IsDisposed);
        open.PerformClick();
        await Ui.Until(() => online.Visible, "再次打开通话窗口");
    });

    [Fact]
    public void J13_live_sets_the_token_before_live_html_loads() => Ui.Run(async () =>
    {
        await Ui.SignIn();
        using var live = await Ui.Shown(new LiveForm());
        // Here the token script is entry 0, ahead of the page address, so it reached the stub
        // before live.html was loaded.
        await Ui.Until(() => Page(live).Count == 2, "直播页");
        Assert.Equal("try{localStorage.setItem('imchat_token','" + App.Current.Token + "');}catch(e){}", Page(live)[0]);
        Assert.EndsWith("/live.html", Page(live)[1]);
        Assert.Equal((CoreWebView2PermissionState.Allow, CoreWebView2PermissionState.Default), (Ask(live, "https://chat.example/live.html"), Ask(live, "https://ads.example/")));
    });
}
