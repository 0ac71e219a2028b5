using System;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IxvaLio;

/// 推送 WebSocket 客户端（进程内常驻）。
/// 协议：wss://im.chat-service.example/ws?token=xxx，服务器推送 JSON 事件，断线后 3 秒重连。
internal sealed class WsClient : IDisposable
{
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cts;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly object _stateLock = new();

    /// 收到推送事件（已解析为 JsonElement）
    public event Action<JsonElement>? OnEvent;

    /// 连接状态变化
    public event Action<bool>? OnConnectionChanged;

    public bool Connected { get; private set; }

    public void Connect(string token)
    {
        // Cancels any earlier loop first, so at most one loop owns _socket. An empty token leaves
        // the client disconnected.
        Disconnect();
        if (string.IsNullOrEmpty(token)) return;
        _cts = new CancellationTokenSource();
        // Runs on the thread pool, and the awaits use ConfigureAwait(false), so OnEvent and
        // OnConnectionChanged fire off the UI thread. UI subscribers must marshal. The token is
        // taken now, so a later Connect cannot hand its own to this loop.
        var ct = _cts.Token;
        _ = Task.Run(() => LoopAsync(token, ct));
    }

    public void Disconnect()
    {
        try
        {
            _cts?.Cancel();
            _socket?.Abort();
            _socket?.Dispose();
        }
        catch { }
        _socket = null;
        Connected = false;
    }

    private async Task LoopAsync(string token, CancellationToken ct)
    {
        // https 变成 wss，http 变成 ws。
        var url = (Api.BaseUrl.StartsWith("https") ? "wss" + Api.BaseUrl.Substring(5) : "ws" + Api.BaseUrl.Substring(4)) + "/ws?token=" + Uri.EscapeDataString(token);
        while (!ct.IsCancellationRequested)
        {
            ClientWebSocket? socket = null;
            try
            {
                socket = new ClientWebSocket();
                socket.Options.Proxy = WebRequest.DefaultWebProxy;
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
                await socket.ConnectAsync(new Uri(url), ct).ConfigureAwait(false);
                lock (_stateLock) { _socket = socket; }
                Connected = true;
                OnConnectionChanged?.Invoke(true);

                // Frames are appended into ms until EndOfMessage, so messages larger than 64 KB
                // still arrive whole.
                var buffer = new byte[64 * 1024];
                while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    using var ms = new System.IO.MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                        // A close frame ends both loops and leads to a reconnect.
                        if (result.MessageType == WebSocketMessageType.Close) break;
                        ms.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close) break;
                    if (ms.Length == 0) continue;
                    try
                    {
                        // Malformed JSON is dropped and the connection stays open.
                        using var doc = JsonDocument.Parse(ms.ToArray());
                        // The clone outlives the disposed document.
                        OnEvent?.Invoke(doc.RootElement.Clone());
                    }
                    catch { }
                }
            }
            catch (Exception) { /* 忽略，走重连 */ }
            finally
            {
                // This runs after every attempt, so listeners also get false after a connect that
                // never reported true. A cancelled loop has been replaced or disconnected, so it
                // leaves the state, and the shared socket field, to the next loop; it disposes only
                // its own socket, also when the connect failed.
                if (!ct.IsCancellationRequested)
                {
                    Connected = false;
                    OnConnectionChanged?.Invoke(false);
                }
                try { socket?.Dispose(); } catch { }
                lock (_stateLock) { if (_socket == socket) _socket = null; }
            }

            if (ct.IsCancellationRequested) break;
            // Retries every 3 s. Cancellation during the wait ends the loop.
            try { await Task.Delay(3000, ct).ConfigureAwait(false); } catch { break; }
        }
    }

    /// 发送消息
    public async Task SendAsync(object payload)
    {
        var json = JsonSerializer.Serialize(payload);
        var bytes = Encoding.UTF8.GetBytes(json);
        // ClientWebSocket allows only one send in flight at a time, so sends are serialized here.
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var s = _socket;
            // When the socket is not open, the payload is dropped rather than queued.
            if (s is { State: WebSocketState.Open })
                await s.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
        }
        catch { }
        finally { _sendLock.Release(); }
    }

    public void Dispose() => Disconnect();
}
