/*
 * Keeps a hidden, off-screen WebView2 page signed in so that calls arriving from the server are
 * handled even when no call window is open. After the same token-and-reload step as the call
 * window, it installs a page script that polls the call state and posts "call" when a call begins.
 * The host then raises CallIncoming, and a subscriber can call ShowCallWindow to bring the page on
 * screen. HideToBackground sends it off-screen again without closing it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace IxvaLio.UI;

/// 隐藏的 H5 通话实例：应用启动后始终保持连接 im.chat-service.example，
/// 注册通话 WebSocket 与 WebRTC 通道，关闭窗口后在后台持续响应 PC 来电。
internal sealed class CallOnlineForm : Form
{
    private readonly WebView2 _web = new WebView2();
    /// <summary>
    /// This is set only after a post-reload navigation. It stops the share button and
    /// ShowCallWindow from scripting a page that has not loaded yet, or a CoreWebView2 that does
    /// not exist yet.
    /// </summary>
    private bool _connected;
    private bool _tokenInjected;

    public event Action? CallIncoming;

    public CallOnlineForm()
    {
        Text = "云语通话在线";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        // The far-negative position keeps the window off every screen while it is shown but hidden
        // from the user.
        Location = new Point(-32000, -32000);
        Size = new Size(900, 640);
        BackColor = Color.FromArgb(17, 17, 17);

        _web.Dock = DockStyle.Fill;
        Controls.Add(_web);

        var shareBtn = new Button
        {
            Text = "共享屏幕",
            Dock = DockStyle.Bottom,
            Height = 34,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(32, 32, 32),
            ForeColor = Color.White
        };
        // Toggles screen sharing in the page's current call. Clicks before the page has connected
        // do nothing.
        shareBtn.Click += async (_, _) =>
        {
            try
            {
                if (_connected)
                    await _web.CoreWebView2.ExecuteScriptAsync(
                        "try{IM.call.toggleScreenShare();}catch(e){}");
            }
            catch { }
        };
        Controls.Add(shareBtn);

        Load += async (_, _) => await InitAsync();
        // A user's close only hides it, so the page keeps answering calls. Other closes (exit,
        // logout) still close it.
        FormClosing += (_, e) =>
        {
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            HideToBackground();
        };
    }

    /// <summary>
    /// The window is shown, restored, moved to a visible fixed point, added to the taskbar and
    /// focused before the page is asked to show its call view. Because the method is async void,
    /// every error is caught inside it.
    /// </summary>
    public async void ShowCallWindow()
    {
        try
        {
            if (!Visible) Show();
            WindowState = FormWindowState.Normal;
            Location = new Point(120, 80);
            ShowInTaskbar = true;
            Activate();
            BringToFront();
            if (_connected)
                await _web.CoreWebView2.ExecuteScriptAsync(
                    "try{if(window.IM&&IM.call){IM.call.show&&IM.call.show();}}catch(e){}");
        }
        catch { }
    }

    /// <summary>
    /// Reverses ShowCallWindow. Hide only makes the form invisible and does not dispose it, so the
    /// WebView and its page stay loaded.
    /// </summary>
    public void HideToBackground()
    {
        try
        {
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            Location = new Point(-32000, -32000);
            Hide();
        }
        catch { }
    }

    private async System.Threading.Tasks.Task InitAsync()
    {
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(null, null, new CoreWebView2EnvironmentOptions(
                "--autoplay-policy=no-user-gesture-required"));
            await _web.EnsureCoreWebView2Async(env);
            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _web.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                try
                {
                    // Only the exact string "call" raises the event. A message that is not a
                    // string makes TryGetWebMessageAsString throw, and the catch ignores it.
                    if (e.TryGetWebMessageAsString() == "call")
                        CallIncoming?.Invoke();
                }
                catch { }
            };
            _web.CoreWebView2.NavigationCompleted += async (_, args) =>
            {
                if (!args.IsSuccess) return;
                try
                {
                    if (!_tokenInjected)
                    {
                        _tokenInjected = true;
                        // Uses the same escaping and reload step as the call window. The reload
                        // leads to the branch below.
                        var token = (App.Current.Token ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                        await _web.CoreWebView2.ExecuteScriptAsync(
                            "try{localStorage.setItem('imchat_token','" + token + "');location.reload();}catch(e){}");
                        return;
                    }
                    // Each successful navigation after the first sets the flag and injects the
                    // watcher again. The window.__imCallWatch flag stops a second timer on the
                    // same page, while a full reload clears it so the watcher is installed again.
                    _connected = true;
                    await System.Threading.Tasks.Task.Delay(1200);
                    // Polls every 800 ms and posts only when the state changes from inactive to
                    // active. A call that stays active for three ticks and then ends sends one
                    // message.
                    await _web.CoreWebView2.ExecuteScriptAsync(
                        @"
(function(){
  if (window.__imCallWatch) return;
  window.__imCallWatch = true;
  var was = false;
  setInterval(function(){
    try {
      var active = !!(window.IM && IM.call && IM.call.active && IM.call.active());
      if (active && !was) { window.chrome.webview.postMessage('call'); }
      was = active;
    } catch (e) {}
  }, 800);
})();");
                }
                catch { }
            };
            _web.CoreWebView2.Navigate("https://im.chat-service.example/");
        }
        catch (Exception ex)
        {
            // InitAsync runs only from Load and nothing here retries, so after this failure no
            // incoming calls are handled in this run.
            HideToBackground();
            MessageBox.Show("后台通话引擎初始化失败，将收不到 PC 来电：" + ex.Message, "云语通话", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
