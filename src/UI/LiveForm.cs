/*
 * Hosts the live page in a WebView2 control that fills the form, and starts setup when the form
 * loads. Setup creates an environment that lets media autoplay without a user gesture and turns
 * off dev tools. It then writes the current token into the page's local storage before any page
 * script runs, and grants permission requests that come from the live site's own origin.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace IxvaLio.UI;

/// <summary>直播窗口：WebView2 内嵌直播页，并注入本机登录态。</summary>
internal sealed class LiveForm : Form
{
    private readonly WebView2 _web = new();

    public LiveForm()
    {
        Text = "微维直播";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1080, 720);
        BackColor = Color.FromArgb(17, 17, 17);

        _web.Dock = DockStyle.Fill;
        Controls.Add(_web);

        Load += async (_, _) => await InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(null, null, new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
            await _web.EnsureCoreWebView2Async(env);
            _web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Single quotes are backslash-escaped because the token is placed inside a
            // single-quoted script string. A null token becomes an empty string.
            var token = (App.Current.Token ?? "").Replace("'", "\\'");
            await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "try{localStorage.setItem('imchat_token','" + token + "');}catch(e){}");
            // 只放行直播页自己来源的权限请求；其他来源保持默认，由浏览器询问用户。
            _web.CoreWebView2.PermissionRequested += (_, e) => { try { if (e.Uri.StartsWith("https://chat.example/", StringComparison.Ordinal)) e.State = CoreWebView2PermissionState.Allow; } catch { } };
            _web.Source = new Uri("https://chat.example/live.html");
        }
        catch (Exception e)
        {
            MessageBox.Show(this, "直播页加载失败：" + e.Message, "微维直播");
        }
    }
}
