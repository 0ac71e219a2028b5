// 替身：Edge WebView2 浏览器引擎在这些机器上无法运行（它是渲染器），这里只保留 IxvaLio 调用到的成员。
// 它不加载网页、不执行脚本：控件里依次显示收到的地址和脚本；导航与 location.reload() 在 UI 线程上触发 NavigationCompleted。
// 在 Windows 上 src/IxvaLio.csproj 引用真正的 Microsoft.Web.WebView2 包，不编译本文件夹。
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) => AdditionalBrowserArguments = additionalBrowserArguments;
    public string AdditionalBrowserArguments { get; }
}

public sealed class CoreWebView2Environment
{
    CoreWebView2Environment() { }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder, CoreWebView2EnvironmentOptions? options)
        => Task.FromResult(new CoreWebView2Environment());
}

public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
}

public enum CoreWebView2PermissionState { Default, Allow, Deny }

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
    public bool IsSuccess { get; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    readonly string _message;
    internal CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;
    public string TryGetWebMessageAsString() => _message;
}

public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    public CoreWebView2PermissionState State { get; set; }
}

public sealed class CoreWebView2
{
    readonly Action<string> _show;
    readonly SynchronizationContext? _ui;

    internal CoreWebView2(Action<string> show, SynchronizationContext? ui) { _show = show; _ui = ui; }

    public CoreWebView2Settings Settings { get; } = new();
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;

    public void Navigate(string uri)
    {
        _show(uri);
        RaiseNavigationCompleted();
    }

    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        _show(javaScript);
        if (javaScript.Contains("location.reload()")) RaiseNavigationCompleted();
        return Task.FromResult("null");
    }

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        _show(javaScript);
        return Task.FromResult("");
    }

    /// <summary>NavigationCompleted 在调用返回之后、在 UI 线程上触发。</summary>
    void RaiseNavigationCompleted()
    {
        void Raise(object? _) => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
        if (_ui != null) _ui.Post(Raise, null); else Task.Run(() => Raise(null));
    }
}
