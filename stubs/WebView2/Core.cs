// 替身：Edge WebView2 浏览器引擎在这些机器上无法运行（它是渲染器），这里只保留 IxvaLio 调用到的成员。
// 它不加载网页、不执行脚本：控件里依次显示打开的地址和页面"执行"的脚本；脚本和真正的引擎一样在调用返回之后才在 UI 线程上执行，
// 控件释放后不再执行；导航与 location.reload() 在 UI 线程上触发 NavigationCompleted。
// RequestPermission 模拟页面申请权限：触发 PermissionRequested；程序没有处理时，--use-fake-ui-for-media-stream 会放行摄像头和麦克风。
// 在 Windows 上 src/IxvaLio.csproj 引用真正的 Microsoft.Web.WebView2 包，不编译本文件夹。
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) => AdditionalBrowserArguments = additionalBrowserArguments;
    public string AdditionalBrowserArguments { get; }
}

public sealed class CoreWebView2Environment
{
    CoreWebView2Environment(string arguments) => Arguments = arguments;
    internal string Arguments { get; }

    /// <summary>
    /// Both folder arguments are ignored here, unlike WebView2, which looks for the browser runtime
    /// in the first and keeps profile data in the second.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder, CoreWebView2EnvironmentOptions? options)
        => Task.FromResult(new CoreWebView2Environment(options?.AdditionalBrowserArguments ?? ""));
}

public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
}

public enum CoreWebView2PermissionState { Default, Allow, Deny }

public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera }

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
    internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind) { Uri = uri; PermissionKind = kind; }
    public string Uri { get; }
    public CoreWebView2PermissionKind PermissionKind { get; }
    public CoreWebView2PermissionState State { get; set; }
}

public sealed class CoreWebView2
{
    readonly Func<string, bool> _show;
    readonly SynchronizationContext? _ui;
    readonly string _arguments;

    /// <summary>show 把一行记进控件，控件已释放时返回 false。</summary>
    internal CoreWebView2(Func<string, bool> show, SynchronizationContext? ui, string arguments) { _show = show; _ui = ui; _arguments = arguments; }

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
        var done = new TaskCompletionSource<string>();
        Post(() =>
        {
            if (_show(javaScript) && javaScript.Contains("location.reload()")) RaiseNavigationCompleted();
            // The result is always the text null, whatever the script is, unlike WebView2, which
            // runs the script and returns its value as JSON.
            done.SetResult("null");
        });
        return done.Task;
    }

    /// <summary>页面（或其中的框架）从 uri 申请一项权限，返回最后的结果。</summary>
    internal CoreWebView2PermissionState RequestPermission(string uri, CoreWebView2PermissionKind kind)
    {
        var e = new CoreWebView2PermissionRequestedEventArgs(uri, kind);
        PermissionRequested?.Invoke(this, e);
        bool media = kind == CoreWebView2PermissionKind.Camera || kind == CoreWebView2PermissionKind.Microphone;
        return e.State == CoreWebView2PermissionState.Default && media && _arguments.Contains("--use-fake-ui-for-media-stream")
            ? CoreWebView2PermissionState.Allow : e.State;
    }

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        _show(javaScript);
        // Returns an empty id, unlike WebView2, which returns an id that can later remove the
        // script.
        return Task.FromResult("");
    }

    /// <summary>NavigationCompleted 在调用返回之后、在 UI 线程上触发。</summary>
    void RaiseNavigationCompleted() => Post(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true)));

    void Post(Action action)
    {
        if (_ui != null) _ui.Post(_ => action(), null); else Task.Run(action);
    }
}
