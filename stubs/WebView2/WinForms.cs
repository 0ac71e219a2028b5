// 替身：Edge WebView2 控件（见 Core.cs）。控件里依次列出打开的地址和执行的脚本。
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    readonly ListBox _log = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true, BackColor = Color.White, ForeColor = Color.Black };
    Uri? _source;

    public WebView2()
    {
        Controls.Add(_log);
    }

    public CoreWebView2? CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(line => !IsDisposed && _log.Items.Add(line) >= 0, SynchronizationContext.Current, environment?.Arguments ?? "");
        // The core exists before this returns here, unlike WebView2, which completes only once the
        // browser process has started.
        return Task.CompletedTask;
    }

    public Uri? Source
    {
        get => _source;
        set
        {
            _source = value;
            if (value == null) return;
            EnsureCoreWebView2Async();
            CoreWebView2!.Navigate(value.AbsoluteUri);
        }
    }
}
