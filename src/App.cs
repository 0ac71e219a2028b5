using System.Text.Json;

namespace IxvaLio;

/// <summary>全局会话状态与事件总线。</summary>
static class App
{
    /// <summary>
    /// Field initializers run before the static constructor, so Current is already loaded when its
    /// token is copied into Api.
    /// </summary>
    public static Session Current { get; private set; } = Session.Load();
    public static Api Api { get; private set; } = new();
    public static WsClient Ws { get; private set; } = new();

    /// <summary>所有 IM 事件统一切回 UI 线程派发。</summary>
    public static event Action<JsonElement>? WsEvent;

    /// <summary>UI 线程的 SynchronizationContext，供非 UI 代码回切用。</summary>
    public static SynchronizationContext? Ui { get; set; }

    static App()
    {
        Api.Token = Current.Token ?? "";
        // Post hands each event to the UI thread. Events that arrive while Ui is still null are
        // dropped.
        Ws.OnEvent += e => Ui?.Post(_ => WsEvent?.Invoke(e), null);
    }

    public static bool IsLoggedIn => Current.IsLoggedIn;

    public static void AfterLogin(string token, JsonElement user)
    {
        Current.Save(token, user);
        Api.Token = token;
        // Disconnect comes before Connect, so the socket reconnects with the new token.
        Ws.Disconnect();
        Ws.Connect(token);
    }

    public static void Logout()
    {
        // The server session ends first, so the device leaves 登录设备管理. A failure is ignored.
        try { Api.LogoutAsync().GetAwaiter().GetResult(); } catch { }
        Ws.Disconnect();
        Current.Clear();
        Api.Token = "";
    }

    /// <summary>会话存在但 WS 断开时自动重连，避免一直收不到推送。</summary>
    public static void EnsureConnected()
    {
        // Does nothing when logged out or already connected, so it can be called repeatedly.
        if (Current.IsLoggedIn && !Ws.Connected) Ws.Connect(Current.Token!);
    }

    public static Task SendWsAsync(object payload) => Ws.SendAsync(payload);
}
