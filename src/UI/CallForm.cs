/*
 * Runs an audio or video call with one peer or a group inside a WebView2 page. Load creates a
 * browser environment and navigates to the page. The first successful navigation stores the login
 * token in the page's local storage and reloads, and the next one starts the call through the
 * page's IM.call script. The _tokenInjected and _started flags make each step run once. A user
 * close is held back until a hangup script has run.
 */
using System;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace IxvaLio.UI;

/// 内嵌 H5 的音视频通话窗口（复用 im.chat-service.example 通话实现，含音视频与屏幕共享）。
internal sealed class CallForm : Form
{
    private readonly WebView2 _web = new WebView2();
    private readonly long _convId;
    private readonly bool _group;
    private readonly long _peerId;
    private readonly string _peerName;
    private readonly string _kind; // audio/video
    private bool _tokenInjected;
    private bool _started;
    private bool _hangingUp;

    public CallForm(long convId, bool group, long peerId, string peerName, string kind)
    {
        _convId = convId;
        _group = group;
        _peerId = peerId;
        _peerName = peerName ?? "";
        // Any kind other than "video" becomes audio, so only one of two fixed words is inserted
        // into the start script.
        _kind = kind == "video" ? "video" : "audio";

        Text = "云语通话 · " + _peerName;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(980, 700);
        MinimumSize = new Size(720, 520);
        BackColor = Color.FromArgb(17, 17, 17);
        Icon = (Icon)System.Drawing.SystemIcons.Application.Clone();

        _web.Dock = DockStyle.Fill;
        Controls.Add(_web);

        // The WebView is set up only when the Load event fires, when the form is first shown.
        Load += async (_, _) => await InitAsync();
        FormClosing += async (_, e) =>
        {
            // 窗口关闭前挂断通话，避免残留。用户关窗时先取消这次关闭，挂断脚本执行完再关；
            // 之后的关闭（包括等待期间再点一次）直接放行。
            if (_hangingUp) return;
            if (e.CloseReason == CloseReason.UserClosing) _hangingUp = e.Cancel = true;
            try
            {
                // CoreWebView2 is still null if initialization failed or has not finished, and
                // then no hangup script is sent.
                if (_web.CoreWebView2 != null)
                    await _web.CoreWebView2.ExecuteScriptAsync(
                        "try{if(window.IM&&IM.call&&IM.call.active&&IM.call.active())IM.call.hangup();}catch(e){}");
            }
            catch { }
            // BeginInvoke queues Close to run after this handler returns. Because _hangingUp is
            // now true, that second close passes the early return. For a close that is not a user
            // close, nothing is cancelled, so the form closes at the first await without waiting
            // for the script.
            if (_hangingUp && !IsDisposed) BeginInvoke(new Action(Close));
        };
    }

    private async System.Threading.Tasks.Task InitAsync()
    {
        try
        {
            // Autoplay lets call audio play without a click. Camera and microphone requests are
            // granted without a prompt only to the call page's own origin; any other origin or
            // permission keeps the default, and the browser asks the user.
            var env = await CoreWebView2Environment.CreateAsync(null, null, new CoreWebView2EnvironmentOptions(
                "--autoplay-policy=no-user-gesture-required"));
            await _web.EnsureCoreWebView2Async(env);
            _web.CoreWebView2.PermissionRequested += (_, e) =>
            {
                if (e.Uri.StartsWith("https://im.chat-service.example/", StringComparison.Ordinal)
                    && (e.PermissionKind == CoreWebView2PermissionKind.Camera || e.PermissionKind == CoreWebView2PermissionKind.Microphone))
                    e.State = CoreWebView2PermissionState.Allow;
            };
            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // This is subscribed before Navigate so the first completion is not missed.
            _web.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            _web.CoreWebView2.Navigate("https://im.chat-service.example/");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "内嵌通话引擎初始化失败：" + ex.Message + "\n将改用系统浏览器打开网页版通话。",
                "云语通话", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://im.chat-service.example/#/chat/" + _convId) { UseShellExecute = true }); } catch { }
            Close();
        }
    }

    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // A failed navigation leaves both flags unchanged, so a later successful load still runs
        // the token step and then the start step.
        if (!e.IsSuccess) return;
        try
        {
            if (!_tokenInjected)
            {
                _tokenInjected = true;
                // Backslashes are escaped before quotes so the token fits the single-quoted script
                // string. For example, a\b'c becomes a\\b\'c. A null token is stored as an empty
                // string.
                var token = (App.Current.Token ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                await _web.CoreWebView2.ExecuteScriptAsync(
                    "try{localStorage.setItem('imchat_token','" + token + "');location.reload();}catch(err){}");
                // The reload raises NavigationCompleted again, and that second event reaches the
                // start branch below.
                return;
            }
            // Later navigations, such as a reload inside the page, do not start a second call.
            if (_started) return;
            _started = true;
            // If IM is still not ready after the fixed delay, the guard in the script makes start
            // do nothing, and no error is shown.
            await System.Threading.Tasks.Task.Delay(1600); // 等待 App.init + IM 就绪
            // The JSON is inserted as a script object literal. For example, a group becomes
            // {"conv":5,"g":"group","name":"Team"}, and a direct call becomes
            // {"conv":5,"g":"direct","peer":{"id":9,"name":"Ann"}}.
            var peerJson = _group
                ? JsonSerializer.Serialize(new { conv = _convId, g = "group", name = _peerName })
                : JsonSerializer.Serialize(new { conv = _convId, g = "direct", peer = new { id = _peerId, name = _peerName } });
            await _web.CoreWebView2.ExecuteScriptAsync(
                "(function(){try{if(window.IM&&IM.call){IM.call.start(" + peerJson + ",'" + _kind + "');}}catch(err){}})();");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "启动通话失败：" + ex.Message, "云语通话");
            Close();
        }
    }
}
