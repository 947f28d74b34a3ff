using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace WelbeRix;

/// <summary>
/// iList サーバーへのソケット。つながるたびにこの端末の認可を依頼し、返事を AppSettings.ServerAuthStatus に残す。
/// 受付画面を出している間はつなぎ続け、切れたら少し待ってつなぎ直す。
/// </summary>
public sealed class WebSocketClient : IDisposable
{
    /// <summary>切れた・つながらなかったあと、つなぎ直すまでの間。</summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly Uri _url;
    private readonly object _gate = new();
    private CancellationTokenSource? _run;
    private bool _disposed;

    public WebSocketClient(Uri? url = null) => _url = url ?? new Uri(Ilist.WebSocketUrl);

    /// <summary>いまの接続を切り、ID があれば裏でつなぎ直す。すぐ戻り、例外は出さない。</summary>
    public void Reconnect()
    {
        lock (_gate)
        {
            Stop();
            if (_disposed || !AppSettings.Current.HasIlistId) return;
            var run = _run = new CancellationTokenSource();
            _ = Task.Run(() => RunAsync(run.Token));
        }
    }

    /// <summary>切断して、つなぎ直しもやめる。</summary>
    public void Disconnect()
    {
        lock (_gate) Stop();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            Stop();
        }
    }

    /// <summary>止めると、待っている受信や接続が中断され、ソケットは閉じられる。</summary>
    private void Stop()
    {
        _run?.Cancel();
        _run = null;
    }

    private async Task RunAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using var socket = new ClientWebSocket();
                await socket.ConnectAsync(_url, stop);
                await SendAuthAsync(socket, stop);
                while (await ReceiveAsync(socket, stop) is { } message)
                    OnMessage(message);
                Log.Write("サーバーとの接続が切れた");
            }
            catch (Exception e) when (!stop.IsCancellationRequested)
            {
                Log.Write("サーバーにつながらない: " + e.Message);
            }
            catch { return; }
            try { await Task.Delay(RetryDelay, stop); }
            catch (OperationCanceledException) { return; }
        }
    }

    private static Task SendAuthAsync(ClientWebSocket socket, CancellationToken stop)
    {
        var s = AppSettings.Current;
        var json = JsonSerializer.Serialize(new
        {
            type = "auth", ilist_id = s.IlistId, eda = s.Eda, use_type = s.UseType,
            device = DeviceCredential.Device, secret = DeviceCredential.Secret, version = Ilist.AppVersion,
        });
        return socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, stop);
    }

    /// <summary>1 通分の文字列。相手が閉じたら null。</summary>
    private static async Task<string?> ReceiveAsync(ClientWebSocket socket, CancellationToken stop)
    {
        var buffer = new byte[4096];
        using var message = new MemoryStream();
        while (true)
        {
            var part = await socket.ReceiveAsync(buffer, stop);
            if (part.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, part.Count);
            if (part.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
        }
    }

    /// <summary>{"type":"auth","status":"…"} の status を保存する。ほかの通知は読み飛ばす。</summary>
    private static void OnMessage(string message)
    {
        try
        {
            using var doc = JsonDocument.Parse(message);
            if (doc.RootElement.GetProperty("type").GetString() != "auth") return;
            var s = AppSettings.Current;
            s.ServerAuthStatus = doc.RootElement.GetProperty("status").GetString() ?? "";
            s.Save();
            Log.Write("認可の結果: " + s.ServerAuthStatus);
        }
        catch (Exception e) { Log.Write("サーバーの応答が読めない: " + e.Message); }
    }
}
